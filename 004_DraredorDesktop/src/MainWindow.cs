/*
 * Backs the main window's device and recovery features: dialogs that show or ask for a backup
 * recovery code, startup recovery and retry of pending USB backup copies, a modeless worklist of
 * pending device tasks, and a modeless equipment-diagnostics window. Task state lives in a
 * PendingDeviceTasks store under server.DataRoot, rebuilt on every DeviceTasks access. Each method
 * reads the store, changes tasks and saves them back. The worklist and diagnostics windows are
 * single-instance through deviceTasksWindow and diagnosticsWindow, which their FormClosed handlers
 * clear. StartDeviceMonitoring resets tasks left mid-operation before deviceTimer starts.
 * RetryUsbTaskAsync uses usbCopying and usbCopyCancellation to allow one copy at a time.
 */
using System.Data;
using Draredor.Desktop.Brand;
using Draredor.Desktop.Diagnostics;
using Draredor.Desktop.Network;
using Draredor.Desktop.Printing;
using Draredor.Desktop.Updates;
using Draredor.Desktop.Usb;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    private readonly WinFormsTimer deviceTimer;
    private readonly ToolStripButton devicePending;
    private bool checkingDevices;
    /// <summary>
    /// Setting this to DateTimeOffset.MinValue, as StartDeviceMonitoring and the worklist's refresh
    /// button do, makes the next network check already due.
    /// </summary>
    private DateTimeOffset nextNetworkCheck;
    private int networkFailures;
    private bool? networkConnected;
    private string? networkMessage;
    /// <summary>
    /// Holds the open worklist window so a second request activates it instead of opening another;
    /// the window's FormClosed handler resets it to null.
    /// </summary>
    private Form? deviceTasksWindow;
    private readonly HashSet<CoreWebView2> deviceBrowsers;
    /// <summary>
    /// Same single-instance rule as deviceTasksWindow, for the diagnostics window.
    /// </summary>
    private Form? diagnosticsWindow;
    private readonly LocalProcess server;
    private MainWindow? trainingWindow;
    private readonly WebView2 browser;
    private readonly ToolStrip toolbar;
    private readonly Panel workspace;
    private readonly Panel toolsHandleBar;
    private readonly Panel appLoading;
    private readonly ProgressBar backgroundSync;
    private readonly Label loadingText;
    private readonly WinFormsTimer syncTimer;
    private readonly Panel syncPause;
    private bool polling;
    private CoreWebView2Environment? webEnvironment;
    private bool receiptPrinting;
    private readonly WinFormsTimer usbTimer;
    private readonly object usbSettingsGate;
    private readonly HashSet<string> usbAnnounced;
    private readonly Dictionary<string, string> usbVolumeRoots;
    private bool usbScanning;
    /// <summary>
    /// True while RetryUsbTaskAsync is running a copy; a second call returns at once while it is
    /// set.
    /// </summary>
    private bool usbCopying;
    /// <summary>
    /// Non-null only while a retry copy runs, so other code can cancel it; it is cleared in the
    /// finally block before the using declaration disposes the source.
    /// </summary>
    private CancellationTokenSource? usbCopyCancellation;
    private Panel? usbNotice;
    private UsbVolume? usbOffered;
    private Form? usbSettingsWindow;

    /// <summary>
    /// Gets the code for the given archive from the server before building any dialog, so a failure
    /// there propagates to the caller and no window appears. The code is shown masked and
    /// read-only, with a copy button and a reveal checkbox from RecoveryDialog, and the text box is
    /// cleared once the modal dialog returns.
    /// </summary>
    private async Task ShowBackupRecoveryCodeAsync(string archive)
    {
        string code = await server.BackupRecoveryCodeAsync(archive);
        using Form dialog = RecoveryDialog("Código de recuperación", out TextBox input, out Label body, out FlowLayoutPanel actions);
        body.Text = $"Este código abre únicamente esta copia en otro equipo: {Path.GetFileName(archive)}. Guárdalo separado del respaldo. Si pierdes el equipo de origen y no guardaste el código, no podrás recuperar esta copia.";
        input.Text = code;
        input.ReadOnly = true;
        Button copy = new() { Text = "Copiar código", AutoSize = true, MinimumSize = new(140, 42), Padding = new(10, 6, 10, 6) };
        Button close = new() { Text = "Listo", AutoSize = true, MinimumSize = new(100, 42), Padding = new(10, 6, 10, 6), DialogResult = DialogResult.OK };
        // A clipboard failure goes to ShowError, so the dialog stays open and the code can still
        // be copied by hand.
        copy.Click += (_, _) => { try { Clipboard.SetText(input.Text); } catch (Exception exception) { ShowError(exception); } };
        actions.Controls.AddRange(new Control[] { copy, close });
        // Enter closes the dialog through "Listo". No CancelButton is set, because this dialog
        // only displays the code.
        dialog.AcceptButton = close;
        dialog.ShowDialog(this);
        input.Clear();
        code = "";
    }
    /// <summary>
    /// Returns null when the dialog closes with anything other than OK: the Cancel button, Escape
    /// through CancelButton, or the close box. Otherwise it returns the trimmed input, which can be
    /// an empty string if the user accepts a blank field, so callers must handle null and empty
    /// separately.
    /// </summary>
    private string? AskBackupRecoveryCode(string message)
    {
        using Form dialog = RecoveryDialog("Autorizar restauración", out TextBox input, out Label body, out FlowLayoutPanel actions);
        body.Text = $"{message} Introduce el código de esta copia, generado en el equipo de origen.";
        Button accept = new() { Text = "Verificar y restaurar", AutoSize = true, MinimumSize = new(170, 42), Padding = new(10, 6, 10, 6), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancelar", AutoSize = true, MinimumSize = new(110, 42), Padding = new(10, 6, 10, 6), DialogResult = DialogResult.Cancel };
        actions.Controls.AddRange(new Control[] { accept, cancel });
        dialog.AcceptButton = accept; dialog.CancelButton = cancel;
        // Focus is requested in Shown because the text box cannot take focus before the form is
        // visible.
        dialog.Shown += (_, _) => input.Focus();
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        string value = input.Text.Trim();
        input.Clear();
        return value;
    }
    /// <summary>
    /// Builds the shared shell for both recovery-code dialogs and returns the controls callers fill
    /// through out parameters: a body label for the message, a masked input of at most 120
    /// characters, and a flow panel for the caller's buttons. The caller owns the returned form;
    /// both callers dispose it with using.
    /// </summary>
    private static Form RecoveryDialog(string title, out TextBox input, out Label body, out FlowLayoutPanel actions)
    {
        Form dialog = new()
        {
            Text = "Draredor · " + title,
            ClientSize = new(800, 360),
            MinimumSize = new(760, 360),
            AutoSize = !OnMono,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new(96F, 96F),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.FromArgb(245, 250, 247),
            Font = new("Segoe UI", 10F),
            Icon = BrandAssets.CreateIcon()
        };
        // Five auto-sized rows, one for each control added below in order: title, body, input,
        // reveal checkbox and actions.
        TableLayoutPanel layout = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Padding = new(24), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 5; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label { Text = title, AutoSize = true, MaximumSize = new(740, 0), Font = new("Segoe UI", 15F, FontStyle.Bold) });
        body = new()
        {
            AutoSize = true,
            MaximumSize = new(740, 0),
            Margin = new(0, 12, 0, 18)
        };
        layout.Controls.Add(body);
        input = new() { Dock = DockStyle.Top, UseSystemPasswordChar = true, MaxLength = 120, Margin = new(0, 0, 0, 4), Font = new("Consolas", 10F) };
        layout.Controls.Add(input);
        // The out parameter is copied to a local because C# does not allow a lambda to capture an
        // out parameter.
        TextBox field = input;
        CheckBox reveal = new() { Text = "Mostrar código", AutoSize = true, Margin = new(0, 10, 0, 15) };
        // Checking the box turns off the password mask; unchecking it masks the code again.
        reveal.CheckedChanged += (_, _) => field.UseSystemPasswordChar = !reveal.Checked;
        layout.Controls.Add(reveal);
        actions = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, WrapContents = true, Margin = new(0, 0, 0, 8) };
        layout.Controls.Add(actions);
        return dialog;
    }
    /// <summary>
    /// Each access constructs a new PendingDeviceTasks over server.DataRoot, so no store instance
    /// is kept between calls in this file.
    /// </summary>
    private PendingDeviceTasks DeviceTasks => new(server.DataRoot);

    /// <summary>
    /// In training mode, device monitoring is switched off entirely. Otherwise, tasks stored as
    /// "sending", "preparing" or "copying" were interrupted when the app last stopped. USB tasks go
    /// back to "waiting" so they retry when the memory returns. Other kinds go to "review" because
    /// their outcome is unknown. For example, a usb task in "copying" becomes "waiting", and a
    /// discount task in "sending" becomes "review".
    /// </summary>
    private void StartDeviceMonitoring()
    {
        if (server.Training)
        {
            deviceTimer.Stop();
            devicePending.Visible = false;
            return;
        }
        try
        {
            // Read runs once, and each reset task is saved on its own, so a failure midway leaves
            // the earlier tasks already updated.
            foreach (PendingDeviceTask stale in DeviceTasks.Read().Where(t => t.State is "sending" or "preparing" or "copying"))
            {
                stale.State = stale.Kind == "usb" ? "waiting" : "review";
                stale.Error = stale.Kind == "usb"
                    ? "La copia se interrumpió. Esperando la memoria autorizada."
                    : "La aplicación se cerró durante la tarea. Comprueba su resultado antes de repetirla.";
                DeviceTasks.Save(stale);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            devicePending.Visible = true;
            devicePending.Text = "Revisar pendientes";
        }
        // The timer starts even if resetting stale tasks failed, and the first network check is
        // due right away.
        nextNetworkCheck = DateTimeOffset.MinValue;
        deviceTimer.Start();
    }

    /// <summary>
    /// Retries one stored USB task on the given volume. It returns immediately if a copy is already
    /// running or this instance is a network client. It marks the task "copying" and counts the
    /// attempt, creates a local backup if none is recorded, and checks the archive path. It then
    /// copies on the thread pool and completes the task. Any failure puts the task back to
    /// "waiting" with an exponential delay.
    /// </summary>
    private async Task RetryUsbTaskAsync(PendingDeviceTask task, UsbVolume volume)
    {
        if (usbCopying || server.IsNetworkClient) return;
        // Set before the first await, so a second call on the UI thread sees it and returns.
        usbCopying = true;
        using CancellationTokenSource cancellation = new();
        usbCopyCancellation = cancellation;
        try
        {
            // If Change returns false, nothing is copied and the method returns without touching
            // the task.
            if (!DeviceTasks.Change(task.Id, current =>
            {
                current.State = "copying";
                current.Attempts++;
                current.Error = "Reanudando copia en la memoria autorizada…";
            })) return;
            // Re-reads the task so this object carries the incremented Attempts and new State that
            // later Save calls and the backoff in the catch block use; Single throws unless
            // exactly one task has this id, and that throw lands in the catch block.
            task = DeviceTasks.Read().Single(current => current.Id == task.Id);
            if (task.LocalArchive is null)
            {
                // The new archive path is saved before copying, so a later retry reuses this
                // backup instead of creating another one.
                task.LocalArchive = await server.BackupAsync(cancellation.Token);
                DeviceTasks.Save(task);
            }
            FileInfo source = new(Path.GetFullPath(task.LocalArchive));
            // The trailing separator keeps a sibling folder from passing the prefix test: for
            // example, DataRoot\BackupsOld\Draredor-1.draredor does not start with
            // "DataRoot\Backups\".
            string backups = Path.GetFullPath(Path.Combine(server.DataRoot, "Backups")) + Path.DirectorySeparatorChar;
            // Copy only an existing archive under DataRoot\Backups named "Draredor-*.draredor".
            // Anything else moves the task to review without copying.
            if (!source.FullName.StartsWith(backups, StringComparison.OrdinalIgnoreCase)
                || !source.Name.StartsWith("Draredor-", StringComparison.Ordinal)
                || !source.Extension.Equals(".draredor", StringComparison.OrdinalIgnoreCase)
                || !source.Exists)
            {
                task.State = "review";
                task.Error = "El respaldo local ya no está disponible. Crea una copia nueva.";
                DeviceTasks.Save(task);
                return;
            }
            // The copy runs on a thread pool thread under the same token. The Progress instance
            // has no handler, so retries report no progress to the UI.
            await Task.Run(() => UsbCopyAsync(volume, source, cancellation.Token, new Progress<(int Percent, string Message)>()), cancellation.Token);
            // The task is completed only after the copy returns without an exception.
            DeviceTasks.Complete(task.Id);
        }
        catch (Exception exception)
        {
            task.State = "waiting";
            // The delay is 10·2^min(Attempts,5) seconds, capped at 300. Attempts 1 gives 20 s, 3
            // gives 80 s, and 5 or more gives 320 s, which the cap reduces to 300.
            task.Next = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 10 * Math.Pow(2, Math.Min(task.Attempts, 5))));
            task.Error = exception is OperationCanceledException ? "Copia interrumpida. Se reintentará al volver a conectar la memoria." : "No se completó la copia. Revisa conexión, permisos y espacio libre de la memoria.";
            // Save failures are ignored here so the copy error does not turn into a second
            // exception; the store then keeps whatever state it last saved.
            try { DeviceTasks.Save(task); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        finally
        {
            // Clearing both fields lets the next retry start, including after a failure.
            usbCopying = false;
            usbCopyCancellation = null;
        }
    }

    // The older worklist of discount notices; the toolbar opens ShowDeviceTasks (MainWindow.DeviceTasks).
    private void ShowDeviceWorklist()
    {
        // Only one worklist window exists at a time; an open one is brought forward instead.
        if (deviceTasksWindow is { IsDisposed: false }) { deviceTasksWindow.Activate(); return; }
        Form dialog = deviceTasksWindow = new()
        {
            Text = "Draredor · Conexiones y pendientes",
            ClientSize = new(880, 510),
            MinimumSize = new(740, 450),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(245, 250, 247),
            Font = new("Segoe UI", 10F), Icon = BrandAssets.CreateIcon()
        };
        // The third row takes all remaining height for the grid; the other rows size to their
        // content.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        dialog.Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Conexiones y tareas pendientes", AutoSize = true, Font = new("Segoe UI", 16F, FontStyle.Bold) });
        Label status = new() { AutoSize = true, MaximumSize = new(810, 0), Margin = new(0, 10, 0, 12) };
        layout.Controls.Add(status);
        DataGridView grid = new()
        {
            Dock = DockStyle.Fill, ReadOnly = true, RowHeadersVisible = false,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None
        };
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        layout.Controls.Add(grid);
        Label detail = new() { AutoSize = true, MaximumSize = new(810, 0), Margin = new(0, 10, 0, 10) };
        layout.Controls.Add(detail);
        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Top };
        Button refresh = new() { Text = "Comprobar conexión", AutoSize = true };
        Button open = new() { Text = "Abrir tarea", AutoSize = true };
        Button resolve = new() { Text = "Marcar como revisada", AutoSize = true };
        Button sync = new() { Text = "Centro de sincronización", AutoSize = true, Enabled = !server.IsNetworkClient };
        actions.Controls.AddRange(new Control[] { refresh, open, resolve, sync });
        layout.Controls.Add(actions);
        // Prevents overlapping refreshes when the 5-second timer and the refresh button fire
        // together.
        bool reading = false;
        // Polls every 5 seconds while the window is open; Shown starts the timer and FormClosed
        // stops it.
        WinFormsTimer timer = new() { Interval = 5000 };
        timer.Tick += async (_, _) => await RefreshWorklistAsync();
        // Maps the selected row back to a task by re-reading the filtered list. This relies on the
        // list being in the same order RefreshWorklistAsync used to build the rows; an index
        // outside the list yields no task and empty details.
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.CurrentRow?.Index is not int index) return;
            IReadOnlyList<PendingDeviceTask> tasks = DeviceTasks.Read().Where(TaskAwaitsAction).ToList();
            PendingDeviceTask? task = index >= 0 && index < tasks.Count ? tasks[index] : null;
            detail.Text = task is null ? "" : task.Detail;
            bool remote = server.IsNetworkClient;
            // "Abrir tarea" appears only for discount tasks on a non-client instance, and "Marcar
            // como revisada" is enabled only for tasks in "review".
            open.Visible = !remote && task?.Kind == "discount";
            resolve.Visible = !remote;
            open.Enabled = task?.Kind == "discount";
            resolve.Enabled = task?.State is "review";
        };
        // Forces an immediate connection check before rebuilding the list, so the status line
        // reflects the new result.
        refresh.Click += async (_, _) =>
        {
            nextNetworkCheck = DateTimeOffset.MinValue;
            await CheckDeviceConnectionsAsync();
            await RefreshWorklistAsync();
        };
        open.Click += (_, _) =>
        {
            if (grid.CurrentRow?.Index is not int index || index < 0) return;
            IReadOnlyList<PendingDeviceTask> tasks = DeviceTasks.Read().Where(TaskAwaitsAction).ToList();
            if (index >= 0 && index < tasks.Count && tasks[index].Kind == "discount") ShowMainWindow();
        };
        // Only tasks in "review" can be resolved. For a discount task with a destination, the
        // receiver is asked first. A null answer (could not verify) needs explicit confirmation.
        // False leaves the task open with a message. True proceeds. Resolving hides the task
        // rather than deleting it.
        resolve.Click += async (_, _) =>
        {
            if (grid.CurrentRow?.Index is not int index || index < 0) return;
            IReadOnlyList<PendingDeviceTask> tasks = DeviceTasks.Read().Where(TaskAwaitsAction).ToList();
            if (index < 0 || index >= tasks.Count || tasks[index].State != "review") return;
            if (tasks[index].Kind == "discount" && !string.IsNullOrWhiteSpace(tasks[index].DestinationId))
            {
                // Task.Run unwraps the async call, so the awaited result is the receiver's bool?
                // answer.
                bool? receiverAccepted = await Task.Run(() => server.ReceiverDiscountExistsAsync(tasks[index].DestinationId!));
                if (receiverAccepted == null)
                {
                    if (MessageBox.Show(dialog, "No se pudo verificar en el computador secundario. Si confirmas este aviso, quedará oculto allí para no repetir el mismo descuento.", "Confirmar descuento en el computador secundario", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                }
                else if (receiverAccepted == false)
                {
                    detail.Text = "Todavía no aparece en el control del computador secundario. No se finalizó la tarea.";
                    return;
                }
            }
            DeviceTasks.Change(tasks[index].Id, t => t.Hidden = true);
        };
        sync.Click += (_, _) => { try { server.OpenDataFolder(); } catch (Exception exception) { ShowError(exception); } };
        // The first refresh runs on Shown instead of waiting for the first 5-second tick.
        dialog.Shown += async (_, _) => { timer.Start(); await RefreshWorklistAsync(); };
        // Clearing the field lets the next ShowDeviceWorklist call build a new window instead of
        // activating a closed one.
        dialog.FormClosed += (_, _) => { timer.Stop(); deviceTasksWindow = null; };
        dialog.Show(this);

        // Rebuilds the grid and status from the store. It skips the refresh if the window is not
        // yet created, is disposed, or another refresh is in progress. Network clients get an
        // HTTP-status summary in place of the task count.
        async Task RefreshWorklistAsync()
        {
            if (!dialog.Created || dialog.IsDisposed || reading) return;
            reading = true;
            try
            {
                // Read-state reconciliation runs only on a primary instance outside training mode.
                if (!server.Training && !server.IsNetworkClient)
                    await server.ReconcileDiscountNoticeReadStateAsync();
                IReadOnlyList<PendingDeviceTask> tasks = DeviceTasks.Read().Where(TaskAwaitsAction).ToList();
                // A new table is built and rebound on each refresh rather than updating rows in
                // place.
                DataTable value = new();
                value.Columns.Add("#", typeof(int));
                value.Columns.Add("Tipo");
                value.Columns.Add("Destino");
                value.Columns.Add("Estado");
                value.Columns.Add("Detalle");
                value.Columns.Add("Registrada");
                for (int index = 0; index < tasks.Count; index++)
                {
                    PendingDeviceTask task = tasks[index];
                    string state = task.State;
                    // Only "waiting", "sending" and "review" get friendly labels, and "waiting"
                    // depends on the kind. Other states such as "copying" appear as stored.
                    if (task.State == "waiting") state = task.Kind == "usb" ? "En espera de USB" : "Esperando computador secundario";
                    else if (task.State == "sending") state = "Enviando";
                    else if (task.State == "review") state = "Revisar";
                    // The "#" column is index+1, so row 1 is tasks[0], which is the index the
                    // selection and button handlers read back.
                    value.Rows.Add(index + 1, task.Kind == "usb" ? "USB" : "Descuento", task.DestinationName, state, task.Error, task.Created.ToLocalTime());
                }
                grid.DataSource = value;
                status.Text = string.IsNullOrWhiteSpace(networkMessage) ? "Estado actualizado ahora mismo." : networkMessage;
                if (server.IsNetworkClient)
                {
                    // Maps the last read status to a message. Any 2xx means up to date. 401 and
                    // 403 mean authentication was rejected. 404, 500 and 503 mean no proper reply.
                    // Anything else, such as 0 or 502, falls to the generic "connecting" text. The
                    // method then returns, so the task count is not shown to clients.
                    int lastReadCode = await server.LastNetworkReadCodeAsync();
                    detail.Text = lastReadCode switch
                    {
                        _ when lastReadCode is >= 200 and < 300 => "Lectura al día. El computador principal responde correctamente.",
                        401 or 403 => "Autenticación rechazada. Acepta la nueva confianza o pide al responsable autorizarla.",
                        404 or 500 or 503 => "El computador principal no respondió correctamente. Reintentaremos automáticamente.",
                        _ => "Conectando con el computador principal. Reintentaremos automáticamente si hay algún problema." };
                    return;
                }
                detail.Text = tasks.Count == 0 ? "No hay tareas pendientes." : $"{tasks.Count} tarea{(tasks.Count == 1 ? " pendiente" : "s pendientes")}.";
            }
            catch (Exception)
            {
                // The worklist is informational; operations continue through their normal error paths.
                if (dialog.Created && !dialog.IsDisposed) detail.Text = "Actualizando…";
            }
            finally
            {
                reading = false;
            }
        }
    }

    /// <summary>
    /// Opens a single-instance modeless diagnostics window with printer, local-network,
    /// per-business sync and last-backup sections. The method only builds controls and wires
    /// buttons; every refresh goes through a DiagnosticsView that holds the controls it updates.
    /// The local helpers Text and Section register wrapping labels and append sections to the
    /// panel, so sections appear in the order they are created.
    /// </summary>
    private void ShowEquipmentDiagnostics()
    {
        if (diagnosticsWindow is { IsDisposed: false })
        {
            diagnosticsWindow.Activate();
            return;
        }

        Form dialog = diagnosticsWindow = new()
        {
            Text = "Draredor · Diagnóstico del equipo",
            ClientSize = new(880, 670),
            MinimumSize = new(720, 570),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(245, 250, 247),
            Font = new("Segoe UI", 10F),
            Icon = BrandAssets.CreateIcon()
        };
        // An auto-sized table docked at the top of an auto-scrolling panel lets long content
        // scroll instead of being clipped.
        Panel scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
        TableLayoutPanel panel = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new(20), ColumnCount = 1 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroll.Controls.Add(panel);
        dialog.Controls.Add(scroll);

        FlowLayoutPanel titleRow = new() { Dock = DockStyle.Top, AutoSize = true, Margin = new(0, 0, 0, 12) };
        titleRow.Controls.Add(new Label { Text = "Diagnóstico del equipo", AutoSize = true, Font = new("Segoe UI", 17F, FontStyle.Bold), Margin = new(0, 0, 20, 0) });
        Button refresh = new() { Text = "Actualizar", AutoSize = true, FlatStyle = FlatStyle.Flat };
        titleRow.Controls.Add(refresh);
        panel.Controls.Add(titleRow);

        // Every label created through Text is collected here so the resize handler can reset its
        // wrap width.
        List<Label> labels = new();
        TableLayoutPanel printerSection = Section("Impresora de este equipo");
        Label printerText = Text("Consultando…");
        printerSection.Controls.Add(printerText);
        FlowLayoutPanel printerActions = new() { Dock = DockStyle.Top, AutoSize = true };
        Button choose = new() { Text = "Elegir impresora", AutoSize = true, FlatStyle = FlatStyle.Flat };
        Button queue = new() { Text = "Abrir cola de Windows", AutoSize = true, FlatStyle = FlatStyle.Flat, Enabled = false };
        printerActions.Controls.AddRange(new Control[] { choose, queue });
        printerSection.Controls.Add(printerActions);

        TableLayoutPanel lanSection = Section("Red local");
        Label networkText = Text("Consultando…");
        lanSection.Controls.Add(networkText);

        TableLayoutPanel syncSection = Section("Sincronización por negocio");
        Label syncText = Text("Consultando…");
        syncSection.Controls.Add(syncText);
        DataGridView grid = new()
        {
            Dock = DockStyle.Top, Height = 155, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
            AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false
        };
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        syncSection.Controls.Add(grid);

        TableLayoutPanel backupSection = Section("Último respaldo");
        Label backupText = Text("Consultando…");
        backupSection.Controls.Add(backupText);
        // Backup recovery is offered only on a primary instance outside training mode.
        Button recovery = new()
        {
            Text = "Ver respaldos y recuperación",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Visible = !server.IsNetworkClient && !server.Training
        };
        backupSection.Controls.Add(recovery);

        // Added after all sections, because Section adds each section to the panel at call time,
        // so this note ends up last.
        Label updated = Text("Actualiza para consultar el estado actual. La revisión no envía impresiones ni crea respaldos.");
        panel.Controls.Add(updated);
        // Above 900 pixels of client width, the panel is centred at a fixed 900: width 1100 gives
        // Left 100 and Width 900. At or below 900, the panel fills the width minus the gap between
        // ClientSize and DisplayRectangle widths, floored at zero. Labels wrap at the panel width
        // minus 42, but never narrower than 560.
        scroll.Resize += (_, _) =>
        {
            bool byControlWidth = scroll.ClientSize.Width > 900;
            int margins = Math.Max(0, scroll.ClientSize.Width - scroll.DisplayRectangle.Width);
            int tableWidth = Math.Max(1, scroll.ClientSize.Width - margins);
            panel.Left = byControlWidth ? Math.Max(0, (scroll.ClientSize.Width - 900) / 2) : 0;
            panel.Width = byControlWidth ? Math.Min(scroll.ClientSize.Width, 900) : tableWidth;
            foreach (Control control in labels) control.MaximumSize = new(Math.Max(560, panel.ClientSize.Width - 42), 0);
        };

        // The view receives the owner, dialog and every control it updates, so the refresh logic
        // lives outside this method.
        DiagnosticsView view = new()
        {
            owner = this, dialog = dialog, labels = labels, panel = panel, scroll = scroll, queue = queue, printerText = printerText,
            networkText = networkText, grid = grid, syncText = syncText, backupText = backupText, updated = updated, refresh = refresh, choose = choose
        };
        // Set only when the user picks a printer here; until then the queue button passes null to
        // OpenPrintQueue.
        string? printerName = null;
        bool loading = false;
        refresh.Click += async (_, _) => await RefreshDiagnosticsAsync();
        // Saves the chosen printer to the loaded settings only when the selector returns OK with a
        // string Tag. ReceiptTest.Checking is evaluated before saving; when it is false, the
        // stored printer setup status is cleared. The refresh is started without awaiting.
        choose.Click += (_, _) =>
        {
            using Form selector = PrinterSelectorDialog.Create(AppSettings.Load(), () => NativeReceiptPrinter.InstalledPrinters());
            if (selector.ShowDialog(dialog) != DialogResult.OK || selector.Tag is not string name) return;
            bool keepReceiptStatus = ReceiptTest.Checking(name);
            AppSettings portable = AppSettings.Load();
            portable.Printer = name;
            portable.Save();
            printerName = name;
            if (!keepReceiptStatus) PrinterSetupStatus.Clear();
            _ = RefreshDiagnosticsAsync();
        };
        queue.Click += (_, _) =>
        {
            try { NativeReceiptPrinter.OpenPrintQueue(printerName); }
            catch (Exception exception) { ShowError(exception); }
        };
        // After the modal recovery window closes, the diagnostics refresh so the backup section
        // reflects any change.
        recovery.Click += (_, _) =>
        {
            using RecoveryDialog recoveryWindow = new(AppSettings.Load(), server);
            recoveryWindow.ShowDialog(dialog);
            _ = RefreshDiagnosticsAsync();
        };
        // Placeholder texts appear right away, because the network lookup can take longer than the
        // other sections.
        dialog.Shown += async (_, _) =>
        {
            printerText.Text = "Actualizando…";
            networkText.Text = "Consultando la red local. Si esta revisión tarda, el resto del diagnóstico ya está disponible.";
            await RefreshDiagnosticsAsync();
        };
        // Clearing the field lets the next call build a new window rather than activate a closed
        // one.
        dialog.FormClosed += (_, _) => diagnosticsWindow = null;
        dialog.Show(this);

        // All refresh paths (button, printer choice, recovery, Shown) go through the same view
        // method.
        Task RefreshDiagnosticsAsync() => view.RefreshAsync();

        // Within this method, calls to Text(...) resolve to this local function rather than the
        // form's Text property; each label is registered for resize wrapping.
        Label Text(string value)
        {
            Label label = new() { Text = value, AutoSize = true, MaximumSize = new(820, 0), Margin = new(0, 4, 0, 8) };
            labels.Add(label);
            return label;
        }

        // Each section is appended to the panel when created, so call order decides display order.
        TableLayoutPanel Section(string title)
        {
            TableLayoutPanel section = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new(0, 0, 0, 18) };
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            section.Controls.Add(new Label { Text = title, AutoSize = true, Font = new("Segoe UI", 12F, FontStyle.Bold) });
            panel.Controls.Add(section);
            return section;
        }
    }

}
