/*
 * Shows a dialog where the user picks a connected USB volume, adds it to or removes it from the
 * owner's authorized-device settings, or starts a backup onto it. Button clicks and the Shown
 * event lead to async handlers. These change the owner's settings or call its backup routine, then
 * run LoadAsync. LoadAsync reads the connected volumes off the UI thread and binds both lists
 * again. Button states depend on the current selections, the loading flag and the owner's
 * usbCopying flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Puts connected volumes and authorized devices side by side, with a status line and a row of
    /// action buttons below them.
    /// </summary>
    private sealed class BlockedDialog : Form
    {
        /// <summary>
        /// Supplies settings access, USB monitoring, the backup routine, and the usbCopying,
        /// usbOffered and usbNotice state used by the handlers.
        /// </summary>
        private readonly MainWindow owner;
        /// <summary>
        /// DisplayMember names the Display property, so each bound item shows that text.
        /// </summary>
        private readonly ListBox connected = new() { DisplayMember = nameof(UsbVolume.Display), Dock = DockStyle.Fill };
        private readonly ListBox allowed = new() { DisplayMember = nameof(AuthorizedUsb.Display), Dock = DockStyle.Fill };
        private readonly Label status = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(540, 0) };
        private readonly Button refresh = new() { Text = "Buscar memorias", Width = 140 };
        private readonly Button authorize = new() { Text = "Autorizar seleccionada", Width = 170 };
        private readonly Button copy = new() { Text = "Guardar copia ahora", Width = 150 };
        private readonly Button forget = new() { Text = "Retirar autorización", Width = 150 };
        /// <summary>
        /// Stays true while LoadAsync runs, so a second refresh or Shown call made during a scan
        /// returns at once instead of starting another scan.
        /// </summary>
        private bool loading;

        internal BlockedDialog(MainWindow owner)
        {
            this.owner = owner;
            Text = "Guardar en memoria USB";
            StartPosition = FormStartPosition.CenterParent;
            Width = 780;
            Height = 560;
            MinimumSize = new System.Drawing.Size(720, 520);
            Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            Icon = owner.Icon;
            // Controls go into the single column in the order they are added, so the five row
            // styles apply to the title, guide, panes, status and button bar in that order.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(22) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var title = new Label { AutoSize = true, Font = new System.Drawing.Font(Font.FontFamily, 17, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204), Text = "Seleccionar memoria USB autorizada" };
            layout.Controls.Add(title);
            var guide = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(720, 0),
                Margin = new Padding(0, 8, 0, 10),
                Text = "La autorización guarda el nombre/número de serie del volumen. Al conectar de nuevo se reconoce aunque Windows asigne otra letra; cada vez que se vuelve a validar, TorriRex ofrece una copia nueva."
            };
            layout.Controls.Add(guide);
            var panes = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var connectedPane = new GroupBox { Text = "Memorias conectadas", Dock = DockStyle.Fill };
            connectedPane.Controls.Add(connected);
            var allowedPane = new GroupBox { Text = "Memorias autorizadas", Dock = DockStyle.Fill };
            allowedPane.Controls.Add(allowed);
            panes.Controls.Add(connectedPane, 0, 0);
            panes.Controls.Add(allowedPane, 1, 0);
            layout.Controls.Add(panes);
            layout.Controls.Add(status);
            // With right-to-left flow, Cerrar, added first, sits at the right edge and the other
            // buttons follow leftwards in the order they are added.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
            var close = new Button { Text = "Cerrar", Width = 120, DialogResult = DialogResult.OK };
            actions.Controls.Add(close);
            actions.Controls.Add(refresh);
            actions.Controls.Add(copy);
            actions.Controls.Add(forget);
            actions.Controls.Add(authorize);
            layout.Controls.Add(actions);
            Controls.Add(layout);
            // Close is both the accept and the cancel button, so Enter and Escape each close the
            // dialog with DialogResult.OK.
            AcceptButton = close;
            CancelButton = close;

            refresh.Click += async (_, _) => await LoadAsync();
            authorize.Click += async (_, _) => await AuthorizeAsync();
            copy.Click += async (_, _) => await CopyAsync();
            forget.Click += async (_, _) => await ForgetAsync();
            connected.SelectedIndexChanged += (_, _) => UpdateActions();
            allowed.SelectedIndexChanged += (_, _) => UpdateActions();
            // The first scan starts when the dialog is displayed, not while it is being built.
            Shown += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (loading) return;
            loading = true;
            // All four buttons stay off during a scan; the finally block turns refresh back on and
            // leaves the other three to UpdateActions.
            refresh.Enabled = copy.Enabled = forget.Enabled = authorize.Enabled = false;
            try
            {
                // Enumeration runs on a thread-pool thread, and the code after the await continues
                // on the UI thread.
                var volumes = await Task.Run(UsbVolumes.Read);
                // Skips binding if the dialog closed while the scan was running.
                if (IsDisposed) return;
                connected.DataSource = volumes;
                // ToList binds a new list rather than the settings object's own collection.
                allowed.DataSource = owner.ReadUsbSettings().Devices.ToList();
                status.Text = volumes.Count == 0
                    ? "Conecta una memoria desbloqueada y pulsa Buscar memorias. Las unidades sin identificación de volumen no se pueden autorizar."
                    : "La autorización reconoce la memoria aunque cambie su letra. Ofrecemos una copia cada vez que se vuelve a conectar.";
            }
            catch (Exception ex) { if (!IsDisposed) status.Text = "No se pudieron consultar las memorias: " + ex.Message; }
            finally
            {
                loading = false;
                if (!IsDisposed)
                {
                    refresh.Enabled = true;
                    // If UpdateActions throws, the three selection-dependent buttons fall back to
                    // disabled and refresh stays enabled.
                    try { UpdateActions(); }
                    catch { copy.Enabled = forget.Enabled = authorize.Enabled = false; }
                }
            }
        }

        private void UpdateActions()
        {
            authorize.Enabled = connected.SelectedItem is UsbVolume;
            // Copy also requires that the owner is not already copying, so this dialog never
            // starts a second backup while one is running.
            copy.Enabled = connected.SelectedItem is UsbVolume && !owner.usbCopying;
            forget.Enabled = allowed.SelectedItem is AuthorizedUsb;
        }

        private async Task AuthorizeAsync()
        {
            if (connected.SelectedItem is not UsbVolume volume) return;
            try
            {
                owner.ChangeUsbSettings(settings =>
                {
                    // Matching by Id makes authorizing an already listed volume a no-op rather
                    // than adding a duplicate entry.
                    if (!settings.Devices.Any(d => d.Id == volume.Id)) settings.Devices.Add(new AuthorizedUsb { Id = volume.Id, Label = volume.Label });
                });
                owner.StartUsbMonitoring();
                await LoadAsync();
                // Set after LoadAsync, because LoadAsync overwrites status.Text.
                status.Text = "Memoria autorizada. Puedes guardar una copia ahora.";
            }
            catch (Exception ex) { status.Text = "No se pudo guardar la autorización: " + ex.Message; }
        }

        private async Task CopyAsync()
        {
            // Checks usbCopying again because the button may have been enabled before another copy
            // began.
            if (connected.SelectedItem is not UsbVolume volume || owner.usbCopying) return;
            // Copy stays disabled until the reload after the backup recalculates it.
            copy.Enabled = false;
            await owner.SaveBackupToUsbAsync(volume);
            if (!IsDisposed) await LoadAsync();
        }

        private async Task ForgetAsync()
        {
            if (allowed.SelectedItem is not AuthorizedUsb selected) return;
            try
            {
                // RemoveAll drops every entry with this Id. Only the stored settings change.
                owner.ChangeUsbSettings(settings => settings.Devices.RemoveAll(d => d.Id == selected.Id));
                // Hides the notice if the withdrawn device is the one currently offered a copy;
                // when either value is null, nothing happens.
                if (owner.usbOffered?.Id == selected.Id) owner.usbNotice?.Hide();
                await LoadAsync();
                // Written after the reload so the reload's status text does not replace it.
                status.Text = "Autorización retirada. Las copias existentes permanecen en la memoria.";
            }
            catch (Exception ex) { status.Text = "No se pudo retirar la autorización: " + ex.Message; }
        }
    }
}
