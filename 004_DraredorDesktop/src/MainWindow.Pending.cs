using System.Text.Json;

namespace Draredor.Desktop;

// Members that the parts call and that no part holds: the device and sync checks that the timers
// run, the rest of the older worklist (ShowDeviceWorklist) and the halves of two closure classes of
// MainWindow.Closures, which nothing opens.
internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// The device timer's check: a joined till asks its main one (after a failure, again in
    /// 5 s·2^n, at most 5 minutes), USB copies that are due are retried on their authorized
    /// memory when it is connected, and the toolbar badge shows what is pending.
    /// </summary>
    private async Task CheckDeviceConnectionsAsync()
    {
        if (checkingDevices || IsDisposed || server.Training || server.Address is null) return;
        checkingDevices = true;
        try
        {
            if (server.IsNetworkClient && DateTimeOffset.UtcNow >= nextNetworkCheck)
            {
                try
                {
                    await ReadPrimaryDiagnosticsAsync(NetworkConnection.Load(server.DataRoot) ?? throw new IOException());
                    networkConnected = true;
                    networkFailures = 0;
                    networkMessage = "La caja principal responde.";
                    nextNetworkCheck = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                catch (Exception)
                {
                    networkConnected = false;
                    networkFailures++;
                    networkMessage = "No se pudo conectar con la caja principal. Reintentaremos automáticamente.";
                    nextNetworkCheck = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(networkFailures, 6))));
                }
            }
            else if (!server.IsNetworkClient) { networkConnected = null; networkMessage = null; }
            var scope = PendingDeviceTasks.Scope(server.DataRoot);
            var due = DeviceTasks.Read().Where(task => task.Kind == "usb" && task.State == "waiting" && task.Scope == scope && task.Next <= DateTimeOffset.UtcNow).ToList();
            if (due.Count > 0 && !server.IsNetworkClient)
            {
                var volumes = await Task.Run(UsbVolumes.Read);
                foreach (var task in due)
                    if (volumes.FirstOrDefault(volume => volume.Id == task.UsbId) is { } volume) await RetryUsbTaskAsync(task, volume);
            }
            if (IsDisposed) return;
            var pending = DeviceTasks.Read().Count;
            devicePending.Visible = pending > 0 || networkConnected == false;
            devicePending.Text = pending > 0 ? $"Pendientes ({pending})" : "Revisar pendientes";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            devicePending.Visible = true;
            devicePending.Text = "Revisar pendientes";
        }
        finally { checkingDevices = false; }
    }

    /// <summary>
    /// The sync timer's poll of /desktop/api/sync-status: while the server pauses local work
    /// (operation), the page waits behind the pause panel, whose button cancels the sync.
    /// </summary>
    private async Task RefreshSyncAsync()
    {
        if (polling || IsDisposed || server.Address is null) return;
        polling = true;
        try
        {
            var status = await server.SyncStatusAsync();
            if (IsDisposed) return;
            var operation = status.TryGetProperty("operation", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            syncPause.Visible = operation is not null;
            if (operation is not null) syncPause.BringToFront();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException) { }
        finally { polling = false; }
    }

    /// <summary>A task marked as reviewed is hidden from the worklist.</summary>
    private static bool TaskAwaitsAction(PendingDeviceTask task) => !task.Hidden;

    private void ShowMainWindow()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private sealed partial class PendingTasksView
    {
        public bool reading;
        public Form dialog;
        public Label status;
        public DataGridView grid;
        public MainWindow outer;

        private PendingDeviceTask? SelectedTask() => grid.CurrentRow?.Tag as PendingDeviceTask;
        private List<PendingDeviceTask> ReadTasks() => outer.DeviceTasks.Read();
        private static string Pending(string state) => Label(state);
        private void RefreshDeviceButtons() { }
    }

    private sealed partial class UsbSettingsView
    {
        internal async Task LoadAsync()
        {
            loading = true;
            try
            {
                connected.DataSource = await Task.Run(UsbVolumes.Read);
                allowed.DataSource = owner.ReadUsbSettings().Devices.ToList();
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { loading = false; }
            if (!dialog.IsDisposed) OnConnectedChanged(this, EventArgs.Empty);
        }
    }
}
