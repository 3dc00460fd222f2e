namespace Draredor.Desktop;

// Members that the parts call and that come with the shell devices issue: the device and sync
// checks that the timers run do nothing until then. The rest here completes the older worklist
// (ShowDeviceWorklist) and the halves of two closure classes of MainWindow.7, which nothing opens.
internal sealed partial class MainWindow : Form
{
    private Task CheckDeviceConnectionsAsync() => Task.CompletedTask;

    private Task RefreshSyncAsync() => Task.CompletedTask;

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
