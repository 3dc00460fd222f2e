/*
 * Lets this machine join a primary register over the local network, lets the user pick and store a
 * receipt printer and paper format, and prints sale receipts when the embedded point-of-sale page
 * asks for them. Joining parses a pasted code, rejects codes that point at this machine, probes
 * the primary over HTTPS with a certificate check done by the connection, saves the connection,
 * and then restarts the local server. Printing reads the stored printer preferences, keeps a
 * pending device task on disk before and during the print, renders the receipt in a hidden
 * WebView2 restyled for the paper width, and reports the outcome back to the page. The
 * receiptPrinting field refuses a new print request while another is still running.
 */
using System.Globalization;
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Draredor.Desktop.Brand;
using Draredor.Desktop.Network;
using Microsoft.Web.WebView2.Core;

namespace Draredor.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        private async Task ConfigureNetworkClientAsync()
        {
            // Training mode never offers network connection, so the dialog is not shown at all.
            if (server.Training) return;
            try
            {
                // AutoSize is turned off when OnMono is true, leaving the fixed ClientSize in
                // charge of the layout.
                using var dialog = new Form
                {
                    Text = "Conectar una caja por red local",
                    ClientSize = new System.Drawing.Size(560, 420),
                    MinimumSize = new System.Drawing.Size(520, 400),
                    AutoSize = !OnMono,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    StartPosition = FormStartPosition.CenterParent,
                    Font = new System.Drawing.Font("Segoe UI", 10F),
                    BackColor = System.Drawing.Color.FromArgb(245, 250, 247),
                    Icon = BrandAssets.CreateIcon()
                };
                var root = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    Padding = new Padding(24),
                    ColumnCount = 1,
                    RowCount = 5
                };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Adds one auto-sized row style for each of the five rows: heading, instructions,
                // code box, status and buttons.
                for (var i = 0; i < 5; i++) root.RowStyles.Add(new RowStyle());
                dialog.Controls.Add(root);

                root.Controls.Add(new Label
                {
                    Text = "Trabaja con el negocio de la caja principal",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(490, 0),
                    Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold)
                });
                root.Controls.Add(new Label
                {
                    Text = "En la principal: abre el negocio → Red local → Administrar caja principal. Genera un código para esta caja y pégalo aquí. Guarda tu trabajo antes de cambiar la conexión.",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(490, 0),
                    Margin = new Padding(0, 14, 0, 12)
                });
                var code = new TextBox
                {
                    Multiline = true,
                    Height = 110,
                    Dock = DockStyle.Top,
                    ScrollBars = ScrollBars.Vertical,
                    MaxLength = 5000
                };
                root.Controls.Add(code);
                var status = new Label
                {
                    Text = server.IsNetworkClient ? "Este equipo está conectado a una caja principal." : "Los negocios guardados en este equipo se conservarán al conectarte.",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(490, 0),
                    Margin = new Padding(0, 12, 0, 12)
                };
                root.Controls.Add(status);
                var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
                var connect = new Button { Text = "Conectar", AutoSize = true, Padding = new Padding(10, 6, 10, 6) };
                // Going back to local businesses only makes sense when a connection already
                // exists, so the button starts enabled only for a network client.
                var disconnect = new Button { Text = "Usar mis negocios de este equipo", AutoSize = true, Padding = new Padding(10, 6, 10, 6), Enabled = server.IsNetworkClient };
                buttons.Controls.AddRange([connect, disconnect]);
                root.Controls.Add(buttons);
                // Set only after a successful connect or a disconnect, so the restart below never
                // runs when the dialog was merely closed.
                var changed = false;

                connect.Click += async (_, _) =>
                {
                    // Both buttons stay disabled during the probe so a second click cannot start a
                    // parallel check or a disconnect halfway through.
                    connect.Enabled = disconnect.Enabled = false;
                    try
                    {
                        status.Text = "Comprobando conexión con la caja principal…";
                        var connection = NetworkConnection.Parse(code.Text);
                        // Compares the code's host as a string with every unicast address of every
                        // interface, so it only catches codes whose host is written exactly as one
                        // of this machine's addresses.
                        var local = NetworkInterface.GetAllNetworkInterfaces()
                            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                            .Any(ex => ex.Address.ToString() == connection.Host);
                        // The catch below shows InvalidOperationException messages as they are, so
                        // this text reaches the user while other failures get the generic hint.
                        if (local) throw new InvalidOperationException("Este código corresponde a este mismo equipo. Pégalo en otra caja.");
                        // Redirects and proxies are disabled, and the callback's result alone
                        // decides whether the server certificate is accepted, since the
                        // policy-error argument is discarded.
                        using var handler = new HttpClientHandler
                        {
                            AllowAutoRedirect = false,
                            UseProxy = false,
                            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => connection.Pins(certificate)
                        };
                        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
                        // These headers go on every request this client makes; the device id uses
                        // the hyphenated "D" GUID format.
                        client.DefaultRequestHeaders.Add("X-Draredor-Device", connection.Device.ToString("D"));
                        client.DefaultRequestHeaders.Add("X-Draredor-Device-Key", connection.Token);
                        client.DefaultRequestHeaders.Add("X-Draredor-Client-Port", "5000");
                        // With the 10 second timeout above, a silent primary ends in an exception
                        // here and falls to the generic message.
                        using var response = await client.GetAsync($"https://{connection.Host}:{connection.Port}/desktop/network/ready");
                        response.EnsureSuccessStatusCode();
                        // The body must be JSON with an integer "protocol" equal to 1; a missing
                        // property or another value also ends in the catch.
                        using var proof = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                        if (proof.RootElement.GetProperty("protocol").GetInt32() != 1)
                            throw new InvalidDataException("La caja principal usa otra versión de conexión.");
                        // The connection is persisted only after the probe succeeds, so a failed
                        // check leaves the current saved state untouched.
                        connection.Save(server.DataRoot);
                        changed = true;
                        dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error)
                    {
                        // On failure the dialog stays open, connect is re-enabled and disconnect
                        // goes back to matching the current connection state.
                        status.Text = error is InvalidOperationException ? error.Message : "No se pudo conectar. Revisa el código, que la principal esté abierta y que Windows permita el puerto en la red privada.";
                        connect.Enabled = true;
                        disconnect.Enabled = server.IsNetworkClient;
                    }
                };
                disconnect.Click += (_, _) =>
                {
                    // Removing the saved connection file is what makes the restart below come back
                    // on this machine's own businesses.
                    File.Delete(NetworkConnection.FileName(server.DataRoot));
                    changed = true;
                    dialog.DialogResult = DialogResult.OK;
                };
                if (dialog.ShowDialog(this) == DialogResult.OK && changed)
                {
                    // The server is restarted before IsNetworkClient is read again, and that fresh
                    // value sets the title and the toolbar state.
                    await RestartLocalServerAsync();
                    Text = server.IsNetworkClient ? "Draredor · Caja en red local" : "Draredor";
                    // Toolbar items are found by their visible text, so renaming one of these
                    // captions silently stops it being toggled.
                    toolbar.Items.OfType<ToolStripItem>()
                        .Where(item => item.Text is "Online" or "Sincronización" or "Respaldos")
                        .ToList()
                        .ForEach(item => item.Enabled = !server.IsNetworkClient);
                    // Only the first level of drop-down children is searched, again by exact
                    // caption.
                    foreach (var parent in toolbar.Items.OfType<ToolStripDropDownItem>())
                        foreach (var item in parent.DropDownItems.OfType<ToolStripItem>()
                            .Where(item => item.Text is "Restaurar negocios" or "Productos de prueba" or "Administrar caja principal"))
                            item.Enabled = !server.IsNetworkClient;
                }
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }
        private string PrinterFile => Path.Combine(server.DataRoot, "Preferences", "printing.json");
        private ReceiptPrinter? ReadReceiptPrinter()
        {
            // A missing file, an IOException or malformed JSON all give null, which callers treat
            // as no printer chosen yet; other exceptions, such as UnauthorizedAccessException, are
            // not caught here.
            try { return File.Exists(PrinterFile) ? JsonSerializer.Deserialize<ReceiptPrinter>(File.ReadAllText(PrinterFile)) : null; }
            catch (IOException) { return null; }
            catch (JsonException) { return null; }
        }
        /// <summary>
        /// Returns true only when the user saved a choice that passed the printer check; any error
        /// while building or showing the dialog is reported and gives false.
        /// </summary>
        private bool ChooseReceiptPrinter()
        {
            try
            {
                var current = ReadReceiptPrinter() ?? new();
                using var dialog = new Form
                {
                    Text = "Impresión de comprobantes",
                    ClientSize = new System.Drawing.Size(550, 420),
                    MinimumSize = new System.Drawing.Size(520, 420),
                    AutoSize = !OnMono,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    AutoScaleMode = AutoScaleMode.Dpi,
                    AutoScaleDimensions = new SizeF(96F, 96F),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    BackColor = System.Drawing.Color.FromArgb(245, 250, 247),
                    Font = new System.Drawing.Font("Segoe UI", 10F),
                    Icon = BrandAssets.CreateIcon()
                };
                var root = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(24),
                    ColumnCount = 1,
                    RowCount = 7
                };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (var i = 0; i < 7; i++) root.RowStyles.Add(new RowStyle());
                dialog.Controls.Add(root);
                root.Controls.Add(new Label
                {
                    Text = "Tus comprobantes, listos para entregar",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(490, 0),
                    Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold)
                });
                root.Controls.Add(new Label { Text = "Impresora para este equipo", AutoSize = true, Margin = new Padding(0, 15, 0, 5) });
                var printers = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                // Index 0 stands for the Windows default printer and is stored as an empty name.
                printers.Items.Add("Predeterminada de Windows");
                foreach (string name in PrinterSettings.InstalledPrinters) printers.Items.Add(name);
                printers.SelectedIndex = 0;
                // A saved name found at index 1 or later is selected; otherwise it is appended and
                // selected, so a printer that was since removed, say "Caja-1", still shows and
                // then fails the check on saving.
                if (current.Name.Length > 0)
                {
                    int i = printers.FindStringExact(current.Name);
                    if (i >= 1)
                        printers.SelectedIndex = i;
                    else
                    {
                        printers.Items.Add(current.Name);
                        printers.SelectedIndex = printers.Items.Count - 1;
                    }
                }
                root.Controls.Add(printers);
                root.Controls.Add(new Label { Text = "Formato del comprobante", AutoSize = true, Margin = new Padding(0, 12, 0, 5) });
                var paper = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                paper.Items.AddRange(["Tirilla de 80 mm", "Tirilla de 58 mm", "Papel de la impresora"]);
                // Paper "58" maps to index 1, "driver" to index 2, and any other value, including
                // empty, to the 80 mm entry.
                paper.SelectedIndex = current.Paper == "58" ? 1 : current.Paper == "driver" ? 2 : 0;
                root.Controls.Add(paper);
                root.Controls.Add(new Label
                {
                    Text = "Se enviará una copia por clic. Esta elección solo afecta a Draredor.",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(490, 0),
                    ForeColor = System.Drawing.Color.FromArgb(80, 110, 95),
                    Margin = new Padding(0, 12, 0, 16)
                });
                var save = new Button
                {
                    Text = "Guardar impresora",
                    AutoSize = true,
                    MinimumSize = new System.Drawing.Size(0, 42),
                    Padding = new Padding(12, 8, 12, 8),
                    Dock = DockStyle.Top,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(37, 100, 71),
                    ForeColor = System.Drawing.Color.White
                };
                root.Controls.Add(save);
                dialog.AcceptButton = save;
                save.Click += (_, _) =>
                {
                    try
                    {
                        // The reverse mapping of the combo boxes; choosing the default entry
                        // stores an empty name, so the default printer is looked up again at print
                        // time rather than fixed now.
                        var preferences = new ReceiptPrinter
                        {
                            Name = printers.SelectedIndex == 0 ? "" : printers.SelectedItem?.ToString() ?? "",
                            Paper = paper.SelectedIndex == 1 ? "58" : paper.SelectedIndex == 2 ? "driver" : "80"
                        };
                        // An empty name is checked against the current Windows default printer, so
                        // saving fails when no valid default exists.
                        var selected = new PrinterSettings
                        {
                            PrinterName = preferences.Name.Length == 0 ? new PrinterSettings().PrinterName : preferences.Name
                        };
                        if (!selected.IsValid)
                            throw new InvalidOperationException("No se encontró esta impresora. Instálala o elige otra.");
                        // Writing to a .tmp file and then moving it over printing.json with
                        // overwrite replaces the file in one step instead of rewriting it in
                        // place.
                        Directory.CreateDirectory(Path.GetDirectoryName(PrinterFile)!);
                        var temp = PrinterFile + ".tmp";
                        File.WriteAllText(temp, JsonSerializer.Serialize(preferences));
                        File.Move(temp, PrinterFile, true);
                        dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error)
                    {
                        // Errors keep the dialog open so the user can pick another printer or
                        // paper format.
                        MessageBox.Show(dialog, error.Message, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                };
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
            catch (Exception error)
            {
                ShowError(error);
                return false;
            }
        }
        /// <summary>
        /// Handles web messages from the point-of-sale page; messages that fail the origin checks
        /// or are not print requests are dropped without any reply.
        /// </summary>
        private async Task HandleReceiptPrintAsync(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            var originalSource = args.Source;
            // The message source must pass IsLocal and equal the view's current source, so a
            // message from a page the view has since left is ignored.
            if (!IsLocal(originalSource) || originalSource != sender.Source) return;
            var source = new Uri(originalSource);
            if (!source.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return;
            // Only the exact path /PuntoVenta, compared case-sensitively, or any path starting
            // with /Ventas, compared ignoring case, may request printing.
            if (source.AbsolutePath != "/PuntoVenta" && !source.AbsolutePath.StartsWith("/Ventas", StringComparison.OrdinalIgnoreCase)) return;
            var reply = new ReceiptPrintReply { source = source, sender = sender, originalSource = originalSource };
            string? request = null;
            PendingDeviceTask? pending = null;
            var pendingStored = false;
            try
            {
                using var document = JsonDocument.Parse(args.WebMessageAsJson);
                var message = document.RootElement;
                // Returning inside the try skips the catch, so messages with another action get no
                // reply at all.
                if (!message.TryGetProperty("action", out var action) || action.GetString() != "print-receipt") return;
                request = message.GetProperty("request").GetString();
                reply.request = request;
                // A null request id or one longer than 64 characters is ignored without a reply.
                if (request is null || request.Length > 64) return;
                if (server.Training)
                {
                    reply.Send(false, "");
                    return;
                }
                // A missing "sale" property throws and is answered with the error text by the
                // outer catch; a non-integer or non-positive sale is ignored.
                if (!message.GetProperty("sale").TryGetInt32(out var sale) || sale <= 0) return;
                // A request arriving while another print is in progress is refused at once instead
                // of waiting.
                if (receiptPrinting)
                {
                    reply.Send(false, "");
                    return;
                }
                receiptPrinting = true;
                string? scope = null;
                try
                {
                    // With no stored preferences the chooser opens; cancelling it answers with a
                    // failure, and the file is read again because the chooser is what wrote it.
                    if (ReadReceiptPrinter() is null && !ChooseReceiptPrinter())
                    {
                        reply.Send(false, "");
                        return;
                    }
                    var preferences = ReadReceiptPrinter() ?? throw new IOException("No se pudo leer la impresora elegida.");
                    scope = PendingDeviceTasks.Scope(server.DataRoot);
                    // An existing task of kind "print" with the same scope, host and sale is
                    // reused, so repeated attempts for one receipt share a single record and its
                    // Attempts count.
                    pending = DeviceTasks.Read().FirstOrDefault(item =>
                        item.Kind == "print" && item.Scope == scope && item.Host == source.Host && item.Sale == sale)
                        ?? new PendingDeviceTask { Kind = "print", Scope = scope, Host = source.Host, Sale = sale, Title = "Comprobante #" + sale };
                    // A previous attempt whose result was never confirmed needs an explicit yes,
                    // because repeating it blindly could print a duplicate.
                    if (pending.Uncertain &&
                        MessageBox.Show(this, "Esta impresión quedó sin confirmación. Revisa la cola de Windows antes de repetirla. ¿Deseas reimprimir igualmente?",
                            "Revisar impresión", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        pending = null;
                        reply.Send(false, "");
                        return;
                    }
                    // The task is saved as "preparing" before any printing work, and pendingStored
                    // records that a copy is on disk, which controls the extra hint in a failure
                    // reply.
                    pending.State = "preparing";
                    pending.Printer = preferences.Name;
                    pending.Uncertain = false;
                    pending.Error = null;
                    pending.Attempts++;
                    DeviceTasks.Save(pending);
                    pendingStored = true;
                    // A fresh PrinterSettings starts on the Windows default, which is kept when
                    // the stored name is empty.
                    var printer = new PrinterSettings();
                    if (preferences.Name.Length > 0)
                        printer.PrinterName = preferences.Name;
                    if (!printer.IsValid)
                        throw new InvalidOperationException("La impresora elegida no está disponible. Revisa Impresión → Elegir impresora.");
                    // The hidden view is added to the form's controls only for this print and
                    // removed in the finally below, before the using disposes it.
                    using var view = new Microsoft.Web.WebView2.WinForms.WebView2 { Width = 800, Height = 600, Visible = false };
                    Controls.Add(view);
                    try
                    {
                        await view.EnsureCoreWebView2Async(webEnvironment);
                        var core = view.CoreWebView2;
                        ConfigureBrowser(core);
                        // RunContinuationsAsynchronously keeps the awaiting code from running
                        // inside the event handler, and TrySetResult ignores later navigations.
                        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                        var target = new Uri(source, "/Ventas/Imprimir/" + sale);
                        core.Navigate(target.AbsoluteUri);
                        // WaitAsync throws TimeoutException after 30 seconds, which the outer
                        // catch turns into its own message; a failed navigation throws IOException
                        // instead.
                        if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30)))
                            throw new IOException("No se pudo cargar el comprobante.");
                        // ExecuteScriptAsync returns JSON text, so a found receipt element comes
                        // back as the literal "true"; a redirect or a page without the element
                        // counts as failure.
                        var failed = core.Source != target.AbsoluteUri ||
                            await core.ExecuteScriptAsync("!!document.querySelector('.production-receipt')") != "true";
                        if (failed)
                        {
                            // The "review" state set here survives the catch, which keeps review
                            // whenever the state already is review.
                            pending.State = "review";
                            throw new InvalidOperationException("Abre el negocio e inicia sesión para imprimir este comprobante.");
                        }
                        // Only "58" gives 58 mm; "driver" styles the receipt at 78 mm but skips
                        // the custom page size below.
                        var width = preferences.Paper == "58" ? 58 : 80;
                        var style = "@page{margin:0}html,body{margin:0!important;padding:0!important;background:white!important}" +
                            ".production-receipt{box-sizing:border-box;width:" + (preferences.Paper == "driver" ? "78mm" : width + "mm") +
                            "!important;max-width:100%;padding:3mm!important;margin:0!important;font-size:12px}" +
                            "table{width:100%;border-collapse:collapse;table-layout:fixed}th,td{overflow-wrap:anywhere;text-align:left;" +
                            "vertical-align:top;padding:3px 1px}th:first-child{width:55%}h1{overflow-wrap:anywhere}";
                        // The CSS is serialized as a JSON string so it becomes a correctly escaped
                        // JavaScript string literal.
                        await core.ExecuteScriptAsync("(()=>{const style=document.createElement('style');style.textContent=" +
                            JsonSerializer.Serialize(style) + ";document.head.append(style);})()");
                        var settings = core.Environment.CreatePrintSettings();
                        settings.PrinterName = printer.PrinterName;
                        settings.Copies = 1;
                        settings.ShouldPrintHeaderAndFooter = false;
                        settings.ShouldPrintBackgrounds = false;
                        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
                        if (preferences.Paper != "driver")
                        {
                            // The view is resized to the paper width so the receipt reflows before
                            // its height is measured: 80 mm gives 80 / 25.4 × 96 = 302.4, rounded
                            // up to 303 pixels, and 58 mm gives 220.
                            view.Width = (int)Math.Ceiling(width / 25.4 * 96);
                            if (!double.TryParse(await core.ExecuteScriptAsync(
                                "Math.ceil(document.querySelector('.production-receipt').getBoundingClientRect().height)"),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
                                throw new IOException("No se pudo preparar el formato de impresión.");
                            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
                            // Page sizes are in inches: 80 mm gives 3.15. A measured height of 600
                            // px gives (600 + 12) / 96 = 6.375 inches, while 100 px gives 1.17 and
                            // is raised to the 2 inch minimum; the maximum is 200.
                            settings.PageWidth = width / 25.4;
                            settings.PageHeight = Math.Max(2, Math.Min(200, (height + 12) / 96));
                        }
                        pending.Printer = printer.PrinterName;
                        pending.State = "sending";
                        // Uncertain is saved as true before PrintAsync, so a crash or an unclear
                        // result during printing leaves the task marked for review instead of
                        // looking safe to repeat.
                        pending.Uncertain = true;
                        DeviceTasks.Save(pending);
                        var status = await core.PrintAsync(settings);
                        // PrinterUnavailable means nothing was sent, so the task drops the
                        // uncertain flag and the catch marks it "waiting" rather than "review".
                        if (status == CoreWebView2PrintStatus.PrinterUnavailable) pending.Uncertain = false;
                        switch (status)
                        {
                            case CoreWebView2PrintStatus.Succeeded:
                                // A confirmed print completes the task and clears pending, so the
                                // catch and later code never save it again.
                                DeviceTasks.Complete(pending.Id);
                                pending = null;
                                reply.Send(true, "Comprobante #" + sale + " enviado a " + printer.PrinterName + ".");
                                return;
                            case CoreWebView2PrintStatus.PrinterUnavailable:
                                throw new IOException("La impresora no está disponible. Revisa su conexión y la cola de Windows.");
                            default:
                                // Any other status keeps Uncertain set, so the catch files the
                                // task for review.
                                throw new IOException("Windows no confirmó el envío. Revisa la cola antes de reimprimir para evitar copias duplicadas.");
                        }
                    }
                    finally
                    {
                        Controls.Remove(view);
                    }
                }
                finally
                {
                    // The guard is cleared on every path, including the early returns after a
                    // cancelled chooser or a declined reprint.
                    receiptPrinting = false;
                }
            }
            catch (Exception error)
            {
                if (pending is not null)
                {
                    // Tasks whose outcome is unclear, or that need a login, go to "review"; the
                    // rest go to "waiting". Save failures are swallowed so the reply is still
                    // sent, and pendingStored then keeps its earlier value.
                    pending.State = pending.Uncertain || pending.State == "review" ? "review" : "waiting";
                    pending.Error = error.Message;
                    try { DeviceTasks.Save(pending); pendingStored = true; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // A timeout gets its own message stating that nothing was sent; otherwise the
                // exception text is used, plus a pointer to the pending list when a task record is
                // on disk.
                reply.Send(false, (error is TimeoutException ? "Se agotó el tiempo para cargar el comprobante. No se envió a imprimir." : error.Message) +
                    (pending is not null && pendingStored ? " Quedó pendiente en Conexiones y pendientes." : ""));
            }
        }
        /// <summary>
        /// Path of the USB backup preferences file, kept in the same Preferences folder as
        /// printing.json.
        /// </summary>
        private string UsbSettingsFile => Path.Combine(server.DataRoot, "Preferences", "usb-backups.json");
    }
}
