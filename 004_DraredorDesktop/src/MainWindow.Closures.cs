/*
 * Small nested helper classes of MainWindow that carry state for event handlers and lambdas: the
 * pending-tasks, diagnostics and USB settings dialogs, plus Id-based predicates over tasks and USB
 * volumes and a reply object for receipt printing. Each holds fields filled in by its creator and
 * exposes methods with event-handler or predicate shapes. The dialog classes use a loading or
 * reading flag to refuse overlapping refreshes, and they check whether the dialog is disposed
 * after every await, because the user can close it while work runs. Their close handlers clear the
 * owner's window field and dispose the dialog.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Draredor.Desktop.Diagnostics;
using Draredor.Desktop.Network;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    private sealed partial class PendingTasksView
    {
        internal async Task ReadPendingTasksAsync()
        {
            // This is a reentrancy guard. The flag is set before the try so that the finally
            // clears it on every path, including the early return below.
            if (reading || dialog.IsDisposed) return; reading = true;
            try
            {
            // The selected Id is captured before rebinding, because replacing DataSource drops the
            // current selection.
            Guid? selection = SelectedTask()?.Id;
            // ReadTasks runs on the thread pool so the UI thread stays free while tasks are read.
            List<PendingDeviceTask> tasks=await Task.Run(ReadTasks);
            // The dialog may have closed during the await. Returning here still runs the finally
            // that clears reading.
            if(dialog.IsDisposed)return;
            status.Text = $"{outer.networkMessage}\n{tasks.Count} tarea(s) guardada(s). La sincronización con la web mantiene sus propios reintentos en el Centro de sincronización.";
            // The grid rows come from a projection in the same order as tasks, so row i is tagged
            // with tasks[i] and the earlier selection is restored by Id. Dates use a fixed UTC−5
            // offset, so 15:30Z shows as 10:30. Any exception, including one from ReadTasks,
            // produces the generic retry message.
            grid.DataSource=tasks.Select(t=>new{t.Title,Estado=Pending(t.State),t.Attempts,Fecha=t.Created.ToOffset(TimeSpan.FromHours(-5)).ToString("dd/MM HH:mm"),Error=t.Error??"" }).ToList(); for(int i=0;i<grid.Rows.Count;i++){ grid.Rows[i].Tag=tasks[i];if(tasks[i].Id==selection){grid.CurrentCell=grid.Rows[i].Cells[0];grid.Rows[i].Selected=true;}} RefreshDeviceButtons(); } catch{ if(!dialog.IsDisposed)status.Text = "No se pudo consultar la lista de pendientes. Vuelve a intentarlo."; } finally{ reading=false; }
        }
    }

    /// <summary>
    /// Keeps a reference to a WebView2 so that a form-closed handler can dispose it.
    /// </summary>
    private sealed class BrowserScope
    {
        public WebView2 view;

        internal void OnClosed(object sender, FormClosedEventArgs e)
        {
            view.Dispose();
        }
    }

    /// <summary>
    /// Both predicates compare only the Id with the captured task, ignoring every other field.
    /// </summary>
    private sealed class TaskMatch
    {
        public PendingDeviceTask task;

        internal bool IsTask(PendingDeviceTask t) => t.Id == task.Id;

        internal bool IsSameTask(PendingDeviceTask t) => t.Id == task.Id;
    }

    /// <summary>
    /// Holds the state of the diagnostics dialog. The labels list collects every label made by
    /// NewLabel so that ResizeLabels can rewrap them all.
    /// </summary>
    private sealed class DiagnosticsView
    {
        public List<Label> labels;
        public TableLayoutPanel panel;
        public Panel scroll;
        public MainWindow owner;
        public Form dialog;
        public string printerName;
        public Button queue;
        public Label printerText;
        public Label networkText;
        public DataGridView grid;
        public Label syncText;
        public Label backupText;
        public Label updated;
        public bool loading;
        public Button refresh;
        public Button choose;

        internal Label NewLabel(string text = "Consultando…")
        {
            // MaximumSize has a height of 0, which means no height limit, so the width cap makes
            // the AutoSize label wrap long text.
            Label label = new() { Text = text, AutoSize = true, MaximumSize = new Size(780, 0), Margin = new Padding(0, 4, 0, 6), ForeColor = Color.FromArgb(49, 79, 61) };
            labels.Add(label);
            return label;
        }

        /// <summary>
        /// Adds a titled GroupBox to the main panel and returns the single-column table inside it,
        /// where the caller adds rows.
        /// </summary>
        internal TableLayoutPanel Section(string title)
        {
            GroupBox box = new() { Text = title, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 10) };
            TableLayoutPanel content = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            box.Controls.Add(content);
            panel.Controls.Add(box);
            return content;
        }

        internal void ResizeLabels(object sender, EventArgs e)
        {
            // The wrap width follows the scroll area minus 80, with a floor of 260. For example, a
            // client width of 900 gives 820, and a width of 300 gives 260.
            foreach (Label label in labels)
                label.MaximumSize = new Size(Math.Max(260, scroll.ClientSize.Width - 80), 0);
        }

        internal async Task CheckPrinterAsync()
        {
            try
            {
                // A null printer means none has been chosen, and an empty name means the Windows
                // default. The Detail text below distinguishes these two cases from a named
                // printer.
                ReceiptPrinter selected = owner.ReadReceiptPrinter();
                PrinterHealth health = await Task.Run(() =>
                {
                    // A new PrinterSettings starts on the Windows default printer, so only a
                    // non-empty chosen name overrides it.
                    PrinterSettings settings = new();
                    if (!string.IsNullOrEmpty(selected?.Name))
                        settings.PrinterName = selected.Name;
                    return new PrinterHealth(settings.PrinterName, settings.IsValid, selected == null ? "Usará la predeterminada de Windows al configurar la impresión." : selected.Name.Length == 0 ? "Predeterminada de Windows." : "Impresora elegida en Draredor.");
                }).WaitAsync(TimeSpan.FromSeconds(5));
                if (dialog.IsDisposed) return;
                // printerName is kept only for an installed printer, so the queue button always
                // has a valid name to open.
                printerName = health.Installed ? health.Name : null;
                queue.Enabled = health.Installed;
                printerText.ForeColor = health.Installed ? Color.FromArgb(49, 79, 61) : Color.FromArgb(160, 70, 50);
                printerText.Text = health.Installed
                    ? health.Name + " · Registrada en Windows. " + health.Detail + "\nRevisa la cola para comprobar trabajos detenidos, conexión o falta de papel."
                    : "La impresora no está disponible en Windows. Instálala o elige otra impresora.";
            }
            catch
            {
                if (!dialog.IsDisposed)
                {
                    printerName = null;
                    queue.Enabled = false;
                    printerText.Text = "Windows no pudo informar la impresora. Revisa sus controladores y vuelve a actualizar.";
                }
            }
        }

        /// <summary>
        /// Fetches this machine's diagnostics first. On a network client it replaces them with the
        /// primary register's report and marks it "secondary".
        /// </summary>
        internal async Task CheckServerAsync()
        {
            try
            {
                DiagnosticsReport report = await owner.server.DiagnosticsAsync();
                string networkError = null;
                if (owner.server.IsNetworkClient)
                {
                    try
                    {
                        // A missing connection file is turned into an IOException so that it
                        // reaches the same catch and message as a failed request.
                        report = await ReadPrimaryDiagnosticsAsync(NetworkConnection.Load(owner.server.DataRoot) ?? throw new IOException());
                        report.Mode = "secondary";
                    }
                    catch
                    {
                        // On failure the local report is kept, but networkError takes precedence
                        // in every text below.
                        networkError = "No se pudo consultar la caja principal. Revisa que esté abierta, el código de conexión y la red privada.";
                    }
                }
                if (dialog.IsDisposed) return;
                // The cases are tried in order: mode first, then a pending restart, then a
                // disabled LAN, and only then the primary-register summary.
                networkText.Text = networkError ?? report.Mode switch
                {
                    "secondary" => "Caja secundaria · La caja principal respondió por la conexión cifrada. No necesitas internet para vender por esta red.",
                    "training" => "Modo capacitación · Datos separados de la operación real.",
                    _ when report.RestartRequired => "La configuración de red no coincide con la conexión activa. Revisa Red local y reinicia la principal.",
                    _ when !report.LanEnabled => "Trabajo en este equipo · No está habilitado como caja principal de red.",
                    _ => $"Caja principal · Puerto {report.LanPort} activo. {report.AuthorizedDevices} caja(s) autorizada(s). La conexión de cada caja depende de la red y del firewall."
                };
                networkText.ForeColor = networkError != null || report.RestartRequired ? Color.FromArgb(160, 70, 50) : Color.FromArgb(49, 79, 61);
                // When the primary cannot be reached, the grid and the sync and backup texts are
                // cleared and the method returns before the "updated" line is written.
                if (networkError != null)
                {
                    grid.DataSource = null;
                    syncText.Text = "No se pudo consultar la sincronización de la principal.";
                    backupText.Text = "El respaldo se administra en la principal; su estado no está disponible.";
                    return;
                }
                syncText.Text = report.Mode == "training" ? "La capacitación no sincroniza datos reales." : report.Businesses.Count == 0 ? "Todavía no hay negocios configurados." : "Pendientes incluye cambios por confirmar y recibidos por aplicar. + indica cambios locales aún por preparar.";
                // Pendientes adds outgoing and incoming counts and appends " +" for unprepared
                // local changes. For example, Pending 3, Incoming 2 and Unprepared give "5 +".
                grid.DataSource = report.Businesses.Select(b => new { Negocio = b.Name, Estado = b.Label, Pendientes = (b.Pending + b.Incoming).ToString() + (b.Unprepared ? " +" : ""), Conflictos = b.Conflicts, UltimoExito = Time(b.LastSuccess), Error = b.Error ?? "" }).ToList();
                // Rows line up by index with Businesses. The loop is bounded by both counts so
                // that a shorter grid cannot index past its rows.
                for (int i = 0; i < report.Businesses.Count && i < grid.Rows.Count; i++)
                {
                    // Highlights a business that has an error, any conflict, or the "review"
                    // state.
                    if (report.Businesses[i].Error != null || report.Businesses[i].Conflicts > 0 || report.Businesses[i].State == "review")
                        grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 239, 232);
                }
                BackupDiagnostic backup = report.Backup;
                if (report.Mode == "training")
                {
                    backupText.Text = "La capacitación no crea respaldos automáticos de la operación real.";
                }
                else
                {
                    string prefix = report.Mode == "secondary" ? "En la caja principal: " : "";
                    // CreatedUtc is treated as UTC whatever its Kind. Size is bytes divided by
                    // 1048576, so 1572864 bytes shows as 1.5 MB, using the current culture's
                    // decimal separator.
                    string file = backup.CreatedUtc is DateTime created
                        ? Time(new DateTimeOffset(DateTime.SpecifyKind(created, DateTimeKind.Utc)).ToString("O")) + " · " + (backup.Bytes / 1048576.0).ToString("0.#") + " MB · " + backup.Name
                        : "No se encontró ningún archivo de respaldo.";
                    backupText.Text = prefix + file + "\n" + (backup.Automatic ? "Automático: " + backup.Time + " (Colombia). La app debe permanecer abierta." : "Respaldos automáticos desactivados.");
                    // Adds a warning when the newest backup is more than 48 hours old.
                    if (backup.CreatedUtc is DateTime last && DateTime.UtcNow - DateTime.SpecifyKind(last, DateTimeKind.Utc) > TimeSpan.FromDays(2))
                        backupText.Text += "\nEl último archivo tiene más de dos días.";
                    if (!string.IsNullOrEmpty(backup.Error))
                        backupText.Text += "\nAviso: " + backup.Error;
                }
                updated.Text = "Actualizado: " + Time(DateTimeOffset.UtcNow.ToString("O")) + " · Versión " + report.Version + ". La presencia del archivo de respaldo no comprueba su integridad.";
            }
            catch
            {
                if (!dialog.IsDisposed)
                {
                    networkText.Text = "No se pudo consultar el servidor de este equipo. Vuelve a actualizar cuando termine la operación en curso.";
                    syncText.Text = "Estado no disponible.";
                    grid.DataSource = null;
                    backupText.Text = "Estado no disponible.";
                    updated.Text = "No se pudo completar la consulta del servidor.";
                }
            }
        }

        /// <summary>
        /// Disables refresh and choose while both checks run concurrently. Each check catches its
        /// own errors and writes its own failure text. The finally re-enables the buttons only if
        /// the dialog still exists.
        /// </summary>
        internal async Task RefreshAsync()
        {
            if (loading || dialog.IsDisposed) return;
            loading = true;
            refresh.Enabled = choose.Enabled = false;
            updated.Text = "Consultando equipo y negocio…";
            try
            {
                await Task.WhenAll(CheckPrinterAsync(), CheckServerAsync());
            }
            finally
            {
                loading = false;
                if (!dialog.IsDisposed)
                    refresh.Enabled = choose.Enabled = true;
            }
        }

        internal async void OnShown(object sender, EventArgs e)
        {
            await RefreshAsync();
        }

        internal async void OnChooseClick(object sender, EventArgs e)
        {
            // Refreshes only when ChooseReceiptPrinter reports true, so the printer section
            // updates after a choice.
            if (!owner.ChooseReceiptPrinter()) return;
            await RefreshAsync();
        }

        internal void OnQueueClick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(printerName)) return;
            try
            {
                // Opens the Windows queue window for the printer through rundll32 and printui (/o
                // opens the queue, /n names the printer). ArgumentList passes a name that contains
                // spaces as one argument.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rundll32.exe")) { UseShellExecute = true, ArgumentList = { "printui.dll,PrintUIEntry", "/o", "/n", printerName } });
            }
            catch (Exception ex)
            {
                owner.ShowError(ex);
            }
        }

        internal void OnBackupsClick(object sender, EventArgs e)
        {
            // Navigates only when the local server has an address and the WebView core is ready.
            // Otherwise the click does nothing and the dialog stays open.
            if (owner.server.Address != null && owner.browser.CoreWebView2 != null)
            {
                owner.browser.CoreWebView2.Navigate(new Uri(owner.server.Address, "/DesktopBackups").AbsoluteUri);
                dialog.Close();
            }
        }

        internal async void OnRefreshClick(object sender, EventArgs e)
        {
            await RefreshAsync();
        }

        internal void OnClosed(object sender, FormClosedEventArgs e)
        {
            // Clears the owner's reference so that it no longer points at this closed dialog, then
            // disposes the dialog.
            owner.diagnosticsWindow = null;
            dialog.Dispose();
        }
    }

    private sealed class NavigationScope
    {
        public ToolStripButton newProduct;
        public MainWindow owner;

        internal void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Uri source = owner.browser.Source;
            newProduct.Visible = source != null && owner.IsLocal(source.AbsoluteUri) && source.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) && source.AbsolutePath.TrimEnd('/') == "/PuntoVenta";
        }
    }

    /// <summary>
    /// Sends a "receipt-print-result" message back to the page that asked for a print.
    /// </summary>
    private sealed class ReceiptPrintReply
    {
        public Uri source;
        public string request;
        public CoreWebView2 sender;
        public string originalSource;

        internal void Send(bool ok, string message)
        {
            try
            {
                // The reply is posted only when the request has an id and the WebView still shows
                // the page that made it, so a page that has navigated away receives nothing. The
                // two exception types below, which a closed or disposed WebView can raise, are
                // swallowed.
                if (request != null && sender.Source == originalSource)
                    sender.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "receipt-print-result", request, ok, message }));
            }
            catch (InvalidOperationException)
            {
            }
            catch (COMException)
            {
            }
        }
    }

    private sealed class PrintTaskMatch
    {
        public int sale;
        public string scope;
        public ReceiptPrintReply reply;

        /// <summary>
        /// A print task matches only when kind is "print" and the scope, the requesting page's host
        /// and the sale number all agree.
        /// </summary>
        internal bool Matches(PendingDeviceTask t) => t.Kind == "print" && t.Scope == scope && t.Host == reply.source.Host && t.Sale == sale;
    }

    private sealed class UsbAnnouncement
    {
        public UsbBackupSettings settings;
        public MainWindow owner;

        /// <summary>
        /// A volume is new when it is authorized in the settings and its Id has not yet been added
        /// to the owner's announced set.
        /// </summary>
        internal bool IsNew(UsbVolume d) => settings.Devices.Any(a => a.Id == d.Id) && !owner.usbAnnounced.Contains(d.Id);
    }

    private sealed class UsbSelection
    {
        public UsbVolume selected;

        /// <summary>
        /// All three predicates compare only the Id with the selected volume. The last one applies
        /// that comparison to authorized devices.
        /// </summary>
        internal bool IsSelected(UsbVolume d) => d.Id == selected.Id;

        internal bool IsSelectedVolume(UsbVolume d) => d.Id == selected.Id;

        internal bool IsSelectedDevice(AuthorizedUsb d) => d.Id == selected.Id;
    }

    private sealed partial class UsbSettingsView
    {
        public ComboBox connected;
        public Button authorize;
        public bool loading;
        public Button copy;
        public MainWindow owner;
        public Button forget;
        public ListBox allowed;
        public Button refresh;
        public Form dialog;
        public Label status;

        internal void UpdateButtons()
        {
            // Authorize needs a selected volume. Copy also needs no copy in progress and the
            // volume listed in freshly read settings. Forget needs an authorized device selected
            // in the list. Every button stays off while loading.
            UsbVolume selected = connected.SelectedItem as UsbVolume;
            authorize.Enabled = !loading && selected != null;
            copy.Enabled = !loading && !owner.usbCopying && selected != null && owner.ReadUsbSettings().Devices.Any(d => d.Id == selected.Id);
            forget.Enabled = !loading && allowed.SelectedItem is AuthorizedUsb;
        }

        internal async void OnShown(object sender, EventArgs e)
        {
            await LoadAsync();
        }

        internal void OnConnectedChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateButtons();
            }
            catch
            {
                // If UpdateButtons throws, for example while reading the settings, copy is left
                // disabled rather than showing a stale state.
                copy.Enabled = false;
            }
        }

        internal void OnAllowedChanged(object sender, EventArgs e)
        {
            // Only forget depends on the allowed list, so this handler updates just that button.
            forget.Enabled = !loading && allowed.SelectedItem is AuthorizedUsb;
        }

        internal async void OnRefreshClick(object sender, EventArgs e)
        {
            await LoadAsync();
        }

        internal void OnClosed(object sender, FormClosedEventArgs e)
        {
            // Clears the owner's USB window reference so that it no longer points at this closed
            // dialog, then disposes the dialog.
            owner.usbSettingsWindow = null;
            dialog.Dispose();
        }
    }
}
