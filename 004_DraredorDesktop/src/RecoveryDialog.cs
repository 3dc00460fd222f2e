using Draredor.Desktop.Brand;
using Draredor.Desktop.Printing;

namespace Draredor.Desktop;

/// <summary>
/// The backups and recovery window of the diagnostics window: the protected copies of this
/// equipment (Backups/Draredor-*.draredor, newest first) and the recovery code of the chosen one.
/// </summary>
internal sealed class RecoveryDialog : Form
{
    public RecoveryDialog(AppSettings settings, LocalProcess server)
    {
        Text = "Draredor · Respaldos y recuperación";
        ClientSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(245, 250, 247);
        Icon = BrandAssets.CreateIcon();
        var backups = new DirectoryInfo(Path.Combine(server.DataRoot, "Backups"));
        var list = new ListBox { Dock = DockStyle.Fill };
        if (backups.Exists)
            list.Items.AddRange(backups.GetFiles("Draredor-*.draredor").OrderByDescending(file => file.LastWriteTimeUtc).Select(file => file.Name).Cast<object>().ToArray());
        var code = new TextBox { Dock = DockStyle.Bottom, ReadOnly = true, UseSystemPasswordChar = true, Font = new Font("Consolas", 10F) };
        var reveal = new CheckBox { Text = "Mostrar código", Dock = DockStyle.Bottom };
        reveal.CheckedChanged += (_, _) => code.UseSystemPasswordChar = !reveal.Checked;
        var show = new Button { Text = "Ver el código de recuperación", Dock = DockStyle.Bottom, Height = 40 };
        var status = new Label { Dock = DockStyle.Bottom, Height = 44, Text = list.Items.Count == 0 ? "Todavía no hay respaldos en este equipo." : "Elige una copia para ver su código. Guárdalo separado del respaldo." };
        show.Click += async (_, _) =>
        {
            if (list.SelectedItem is not string name) return;
            show.Enabled = false;
            try { code.Text = await server.BackupRecoveryCodeAsync(Path.Combine(backups.FullName, name)); }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { show.Enabled = true; }
        };
        // The code is not left in the control once the window closes.
        FormClosed += (_, _) => code.Clear();
        Controls.Add(list);
        Controls.Add(status);
        Controls.Add(show);
        Controls.Add(reveal);
        Controls.Add(code);
    }
}
