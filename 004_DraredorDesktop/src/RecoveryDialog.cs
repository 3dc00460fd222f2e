using Draredor.Desktop.Printing;

namespace Draredor.Desktop;

// The backups and recovery window of the diagnostics window; it comes with the shell devices
// issue.
internal sealed class RecoveryDialog : Form
{
    public RecoveryDialog(AppSettings settings, LocalProcess server) => Text = "Draredor · Respaldos y recuperación";
}

/// <summary>A backup that asks for its recovery code before it is restored (LocalProcess.RestoreAsync).</summary>
internal sealed class BackupVerificationRequiredException(string message) : Exception(message);
