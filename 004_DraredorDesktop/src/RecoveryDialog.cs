using Draredor.Desktop.Printing;

namespace Draredor.Desktop;

// The backups and recovery window of the diagnostics window; it comes with the shell devices
// issue.
internal sealed class RecoveryDialog : Form
{
    public RecoveryDialog(AppSettings settings, LocalProcess server) => Text = "Draredor · Respaldos y recuperación";
}
