/*
 * Event handlers for the main window's menu, timers and lifetime, plus a "pending tasks" window
 * listing the device tasks stored by DeviceTasks (print, operation and USB copy jobs). Most
 * navigation handlers act only when the embedded browser shows a page whose host ends in
 * ".localhost", and build the target by replacing the path of the current address. ShowDeviceTasks
 * keeps one tasks window at a time in deviceTasksWindow and refreshes it every three seconds
 * through a local LoadTasksAsync. Its buttons change tasks through DeviceTasks, call
 * CheckDeviceConnectionsAsync, and then reload the list so the grid shows the new states.
 */
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;
using Draredor.Desktop.Network;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    private void GoHome(object? sender, EventArgs e)
    {
        var current = browser.Source;
        if (current is not null && IsLocal(current.AbsoluteUri) &&
            current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            browser.CoreWebView2.Navigate(new Uri(current, "/DesktopAccess").AbsoluteUri);
        }
    }

    private async void Logout(object? sender, EventArgs e) => await LogoutAsync();

    private void ChoosePrinter(object? sender, EventArgs e) => ChooseReceiptPrinter();

    /// <summary>
    /// The script uses optional chaining, so a page without window.DraredorPrinting runs it as a
    /// no-op instead of raising a script error.
    /// </summary>
    private async void Reprint(object? sender, EventArgs e)
    {
        var core = browser.CoreWebView2;
        if (core is not null && IsLocal(core.Source) &&
            new Uri(core.Source).Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            await core.ExecuteScriptAsync("window.DraredorPrinting?.reprint();");
        }
    }

    private void Sales(object? sender, EventArgs e)
    {
        var current = browser.Source;
        if (current is not null && IsLocal(current.AbsoluteUri) &&
            current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            browser.CoreWebView2.Navigate(new Uri(current, "/Ventas").AbsoluteUri);
        }
    }

    private void NetworkShare(object? sender, EventArgs e)
    {
        // La pantalla de red solo está disponible dentro de un negocio; el panel
        // Cuenta de Windows no tiene un "negocio actual".
        var current = browser.Source;
        if (current is not null && IsLocal(current.AbsoluteUri) &&
            current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            browser.CoreWebView2.Navigate(new Uri(current, "/DesktopNetwork").AbsoluteUri);
            return;
        }
        MessageBox.Show(this, "Abre el negocio que deseas compartir y entra como administrador.",
            "Red local");
    }

    private async void Client(object? sender, EventArgs e) => await ConfigureNetworkClientAsync();

    private void OpenDeviceTasks(object? sender, EventArgs e) => ShowDeviceTasks();

    private void ExitApp(object? sender, EventArgs e) => Close();

    /// <summary>
    /// This async void handler catches its own failure and reports it through ShowError rather than
    /// letting it escape to the message loop.
    /// </summary>
    private async void Cancel(object? sender, EventArgs e)
    {
        try { await server.CancelSyncAsync(); }
        catch (Exception exception) { ShowError(exception); }
    }

    private async void Refresh(object? sender, EventArgs e) => await RefreshSyncAsync();

    private async void Usb(object? sender, EventArgs e) => await UsbCheckAsync();

    private async void DeviceTimerTick(object? sender, EventArgs e) => await CheckDeviceConnectionsAsync();

    private void WindowResized(object? sender, EventArgs e) => LayoutToolsHandle();

    private void FormDpiChanged(object? sender, DpiChangedEventArgs e) => LayoutToolsHandle();

    private async void Loaded(object? sender, EventArgs e) => await InitializeAsync();

    /// <summary>
    /// Closing only signals the USB copy token; the timers, browser and server are disposed
    /// afterwards in WindowClosed.
    /// </summary>
    private void WindowClosing(object? sender, FormClosingEventArgs e) => usbCopyCancellation?.Cancel();

    private void WindowClosed(object? sender, FormClosedEventArgs e)
    {
        deviceTimer.Dispose();
        usbTimer.Dispose();
        syncTimer.Dispose();
        browser.Dispose();
        server.Dispose();
    }

    /// <summary>
    /// Requires usbOffered to be set; the null-forgiving operator means a null field throws
    /// NullReferenceException here.
    /// </summary>
    private bool FirstUsb(AuthorizedUsb d) => d.Id == usbOffered!.Id;

    /// <summary>
    /// A new PrinterSettings starts on the default printer, and naming a printer that is not
    /// installed makes IsValid false; an empty Printer checks the default, and any exception counts
    /// as not ready.
    /// </summary>
    private bool PrinterReady(PendingDeviceTask task)
    {
        try
        {
            var settings = new global::System.Drawing.Printing.PrinterSettings();
            if (!string.IsNullOrEmpty(task.Printer)) settings.PrinterName = task.Printer;
            return settings.IsValid;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only one tasks window exists at a time: an open one is brought to the front instead of
    /// building a second.
    /// </summary>
    private void ShowDeviceTasks()
    {
        if (deviceTasksWindow is not null && !deviceTasksWindow.IsDisposed)
        {
            deviceTasksWindow.Activate();
            return;
        }
        var window = new Form
        {
            Text = "Draredor · Tareas pendientes",
            Width = 900,
            Height = 520,
            MinimumSize = new Size(760, 420),
            StartPosition = FormStartPosition.CenterParent,
            Icon = Draredor.Desktop.Brand.BrandAssets.CreateIcon()
        };
        deviceTasksWindow = window;
        var banner = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 12, 0),
            BackColor = Color.FromArgb(240, 249, 248),
            ForeColor = Color.FromArgb(24, 48, 46)
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            BackgroundColor = Color.White
        };
        foreach (var column in new[]
        {
            "Tarea", "Estado", "Intentos", "Creada", "Detalle"
        })
            grid.Columns.Add(column, column);
        grid.Columns["Detalle"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // Before the first listing, any "operation" task still "sending" more than six minutes
        // after creation is saved as "attention" with an explanatory error, e.g. one created 7
        // minutes ago changes, one created 5 minutes ago stays.
        foreach (var task in DeviceTasks.Read().Where(task =>
            task.Kind == "operation" && task.State == "sending" &&
            DateTimeOffset.UtcNow - task.Created > TimeSpan.FromMinutes(6)).ToArray())
        {
            task.State = "attention";
            task.Error = "No hubo confirmación del otro equipo. Revisa el negocio y Windows antes de repetir la operación.";
            DeviceTasks.Save(task);
        }
        foreach (var task in DeviceTasks.Read())
        {
            // Creation times are shown at a fixed UTC-5 offset, so 15:30 UTC appears as 10:30
            // whatever the machine's time zone is.
            grid.Rows.Add(task.Title, Label(task.State), task.Attempts,
                task.Created.ToOffset(TimeSpan.FromHours(-5)).ToString("dd/MM HH:mm"),
                task.Error ?? "");
            // The task object rides on the row's Tag so the selection and button handlers can read
            // it back from CurrentRow.
            grid.Rows[^1].Tag = task;
        }
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            Padding = new Padding(10),
            FlowDirection = FlowDirection.LeftToRight
        };
        var detail = new Label
        {
            Text = "Las copias USB se reintentan automáticamente. Revisa las ventas y la cola de Windows antes de repetir una operación sin confirmación.",
            Dock = DockStyle.Bottom,
            Height = 54,
            Padding = new Padding(10, 8, 10, 8),
            BorderStyle = BorderStyle.FixedSingle
        };
        var status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(10, 0, 10, 0) };
        // The timer ticks and the button clicks all run on the UI thread, so this plain flag is
        // enough to skip a reload while another is still awaiting Task.Run.
        var reading = false;
        async Task LoadTasksAsync()
        {
            if (reading) return;
            reading = true;
            status.Text = "Actualizando pendientes…";
            try
            {
                var tasks = await Task.Run(() => DeviceTasks.Read());
                // The read runs on a worker thread and the window may close meanwhile, so the grid
                // is touched only if it still exists.
                if (window.IsDisposed) return;
                grid.Rows.Clear();
                // Active states sort first, then "offline", then "conflict", then everything else;
                // OrderBy is stable, so tasks in the same group keep the order Read returned.
                foreach (var task in tasks.OrderBy(task =>
                    task.State is "waiting" or "preparing" or "sending" or "copying" ? 0 :
                    task.State == "offline" ? 1 : task.State == "conflict" ? 2 : 3))
                {
                    grid.Rows.Add(task.Title, Label(task.State), task.Attempts,
                        task.Created.ToOffset(TimeSpan.FromHours(-5)).ToString("dd/MM HH:mm"),
                        task.Error ?? "");
                    grid.Rows[^1].Tag = task;
                }
                var pendingCount = tasks.Count(task =>
                    task.State is "waiting" or "preparing" or "sending" or "copying" or "offline");
                var conflictCount = tasks.Count(task =>
                    task.State is "conflict" or "attention");
                // For example, 2 pending and 1 in conflict gives "2 tareas necesitan atención. 1
                // en conflicto."; the conflict count is appended only when at least one task is
                // pending.
                banner.Text = pendingCount == 0 ? "No hay tareas pendientes."
                    : pendingCount + (pendingCount == 1 ? " tarea necesita atención." : " tareas necesitan atención.")
                        + (conflictCount > 0 ? " " + conflictCount + " en conflicto." : "");
                status.Text = "Última actualización: "
                    + DateTimeOffset.Now.ToString("HH:mm:ss");
            }
            catch (Exception exception)
            {
                if (!window.IsDisposed) status.Text = "No se pudo actualizar la lista: " + exception.Message;
            }
            finally
            {
                reading = false;
            }
        }
        Draredor.Desktop.Brand.BrandAssets.StyleGrid(grid);
        var open = new Button { Text = "Abrir comprobante / negocio", Width = 210, Height = 34 };
        var resolve = new Button { Text = "Marcar revisado", Width = 170, Height = 34 };
        var retry = new Button { Text = "Reintentar ahora", Width = 150, Height = 34 };
        var center = new Button { Text = "Centro de sincronización", Width = 190, Height = 34 };
        var later = new Button { Text = "Más tarde", Width = 120, Height = 34 };
        resolve.Enabled = false;
        open.Enabled = false;
        // Both buttons stay disabled while the selected task is preparing, sending or copying;
        // open also needs the task's Scope to match the current DataRoot and a kind it can act on.
        grid.SelectionChanged += (_, _) =>
        {
            var task = grid.CurrentRow?.Tag as PendingDeviceTask;
            detail.Text = task?.Error ??
                "Las copias USB se reintentan automáticamente. Revisa las ventas y la cola de Windows antes de repetir una operación sin confirmación.";
            var working = task?.State is "preparing" or "sending" or "copying";
            open.Enabled = task is not null && !working &&
                task.Scope == PendingDeviceTasks.Scope(server.DataRoot) &&
                task.Kind is "print" or "operation" or "usb";
            open.Text = task?.Kind == "usb" ? "Reintentar copia" : "Abrir comprobante / negocio";
            resolve.Enabled = task is not null && !working;
        };
        open.Click += async (_, _) =>
        {
            var task = grid.CurrentRow?.Tag as PendingDeviceTask;
            // The checks are repeated here because the row's task object may have been replaced or
            // changed since the button was enabled.
            if (task is null || task.Scope != PendingDeviceTasks.Scope(server.DataRoot) ||
                task.State is "copying" or "preparing" or "sending")
                return;
            try
            {
            if (task.Kind == "usb")
            {
                // A USB task is retried by marking it "waiting" with Next set to now, then running
                // the device check at once.
                task.State = "waiting";
                task.Next = DateTimeOffset.UtcNow;
                DeviceTasks.Save(task);
                await CheckDeviceConnectionsAsync();
                await LoadTasksAsync();
                return;
            }
            // The host must be one lowercase label of 3 to 63 letters, digits or hyphens, not
            // starting or ending with a hyphen, under .localhost; "caja-1.localhost" passes,
            // "ab.localhost" and "Caja.localhost" do not.
            if (server.Address is null ||
                !Regex.IsMatch(task.Host, @"^[a-z0-9][a-z0-9-]{1,61}[a-z0-9]\.localhost$"))
            {
                await LoadTasksAsync();
                return;
            }
            // Print tasks open the sale detail; other tasks pick a section from the start of
            // Reference and fall back to /Ventas.
            var route = task.Kind == "print" ? "/Ventas/Detalle"
                : task.Reference?.StartsWith("/Productos", StringComparison.OrdinalIgnoreCase) == true ? "/Productos"
                : task.Reference?.StartsWith("/Inventario", StringComparison.OrdinalIgnoreCase) == true ? "/Inventario"
                : task.Reference?.StartsWith("/Turnos", StringComparison.OrdinalIgnoreCase) == true ? "/Turnos"
                : "/Ventas";
            var target = new UriBuilder("http", task.Host, server.Address.Port, route)
            {
                Query = task.Kind == "print" ? "id=" + task.Sale : ""
            };
            var viewForm = new Form { Text = "Draredor · Revisar tarea", Width = 1000, Height = 800,
                StartPosition = FormStartPosition.CenterParent, Icon = Draredor.Desktop.Brand.BrandAssets.CreateIcon() };
            var view = new WebView2 { Dock = DockStyle.Fill };
            viewForm.Controls.Add(view);
            viewForm.FormClosed += (_, _) => view.Dispose();
            try
            {
                await view.EnsureCoreWebView2Async(webEnvironment);
                ConfigureBrowser(view.CoreWebView2);
                view.CoreWebView2.Navigate(target.Uri.AbsoluteUri);
                viewForm.Show(this);
            }
            catch
            {
                viewForm.Dispose();
                throw;
            }
            await LoadTasksAsync();
            }
            catch (Exception exception) { ShowError(exception); }
        };
        resolve.Click += async (_, _) =>
        {
            var task = grid.CurrentRow?.Tag as PendingDeviceTask;
            if (task is null) return;
            try
            {
                // The state is read from storage before and after the confirmation dialog, because
                // the timer and background checks can start work on the task while the dialog is
                // open.
                if (DeviceTasks.Read().FirstOrDefault(item => item.Id == task.Id)?.State
                    is "copying" or "preparing" or "sending") return;
                if (MessageBox.Show(window,
                    "Confirma que revisaste el resultado. Se retirará este pendiente; una copia USB pendiente dejará de reintentarse.",
                    "Resolver pendiente", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (DeviceTasks.Read().FirstOrDefault(item => item.Id == task.Id)?.State
                    is "copying" or "preparing" or "sending")
                {
                    await LoadTasksAsync();
                    return;
                }
                DeviceTasks.Complete(task.Id);
                await LoadTasksAsync();
            }
            catch (Exception exception) { ShowError(exception); }
        };
        retry.Click += async (_, _) =>
        {
            // Sets the next-check time to its earliest value before running the connection check
            // immediately.
            nextNetworkCheck = DateTimeOffset.MinValue;
            await CheckDeviceConnectionsAsync();
            await LoadTasksAsync();
        };
        // Does nothing until the server has an address and the main browser is initialized;
        // otherwise it opens the sync center in the main window and closes this one.
        center.Click += (_, _) =>
        {
            if (server.Address is not null && browser.CoreWebView2 is not null)
            {
                browser.CoreWebView2.Navigate(new Uri(server.Address, "/DesktopSyncCenter").AbsoluteUri);
                window.Close();
            }
        };
        later.Click += (_, _) => window.Close();
        actions.Controls.AddRange(new Control[] { open, resolve, retry, center, later });
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += async (_, _) => await LoadTasksAsync();
        // Clearing deviceTasksWindow lets the next ShowDeviceTasks call build a fresh window, and
        // the timer is disposed so it stops reloading a closed grid.
        window.FormClosed += (_, _) =>
        {
            timer.Dispose();
            deviceTasksWindow = null;
            window.Dispose();
        };
        // Refreshing starts only once the window is shown, so LoadTasksAsync never fills a window
        // that has not appeared yet.
        window.Shown += async (_, _) =>
        {
            timer.Start();
            await LoadTasksAsync();
        };
        // The Fill grid is added first so it takes only the space left by the top and bottom
        // docked panels and labels.
        window.Controls.Add(grid);
        window.Controls.Add(actions);
        window.Controls.Add(detail);
        window.Controls.Add(status);
        window.Controls.Add(banner);
        window.FormBorderStyle = FormBorderStyle.Sizable;
        window.Show(this);
    }

    /// <summary>
    /// Immutable pairing of a printer name, whether it is installed, and a detail text.
    /// </summary>
    private sealed record PrinterHealth(string Name, bool Installed, string Detail);

    /// <summary>
    /// Mutable receipt printer choice, starting with an empty name and Paper "80".
    /// </summary>
    private sealed class ReceiptPrinter
    {
        public string Name { get; set; } = "";
        public string Paper { get; set; } = "80";
    }
}
