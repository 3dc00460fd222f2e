using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Draredor.Desktop;
using Draredor.Desktop.Network;
using Draredor.Desktop.Usb;
using Xunit;

namespace Draredor.Desktop.Tests;

/// <summary>
/// The shell's device jobs under Mono: backups and restore through the server executable, USB
/// copies to a volume the test mounts, device monitoring, diagnostics and the data folder. The
/// windows run on a thread of their own with its message loop, on Xvfb when there is no display.
/// </summary>
[Collection("Shell windows")]
public sealed class ShellDevicesTests : IDisposable
{
    private readonly string data = Path.Combine(Path.GetTempPath(), "pos-shell-" + Guid.NewGuid().ToString("N"));

    public ShellDevicesTests() => Environment.SetEnvironmentVariable("DRAREDOR_LOCAL_DATA", data);

    private static SynchronizationContext? windows;

    /// <summary>
    /// Runs work on the one thread with a Windows Forms message loop that the tests share, as the
    /// shell's window does (Mono's Windows Forms takes a single such thread).
    /// </summary>
    private static Task<T> OnWindowThread<T>(Func<Task<T>> work)
    {
        lock (typeof(ShellDevicesTests))
            if (windows is null)
            {
                if (Environment.GetEnvironmentVariable("DISPLAY") is null)
                {
                    var number = new Random().Next(100, 900);
                    // The display ends with this test process.
                    var test = Process.GetCurrentProcess().Id;
                    Process.Start(new ProcessStartInfo("sh", $"-c \"Xvfb :{number} -nolisten tcp & while kill -0 {test} 2>/dev/null; do sleep 2; done; kill $!\"") { UseShellExecute = false });
                    for (var i = 0; i < 300 && !File.Exists("/tmp/.X11-unix/X" + number); i++) Thread.Sleep(100);
                    Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
                }
                using var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    windows = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(windows);
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
        var result = new TaskCompletionSource<T>();
        windows.Post(async _ =>
        {
            try { result.SetResult(await work()); }
            catch (Exception exception) { result.SetException(exception); }
        }, null);
        return result.Task;
    }

    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static object? Call(object owner, string name, params object?[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(owner, arguments);

    [Fact]
    public async Task A_backup_gives_its_code_and_a_restore_brings_its_data_back_asking_the_code_of_a_copy_from_another_profile()
    {
        using var server = new LocalProcess(false);
        await server.StartAsync();
        var marker = Path.Combine(data, "App_Data", "marcador.txt");
        File.WriteAllText(marker, "antes");
        var archive = await server.BackupAsync();
        var code = await server.BackupRecoveryCodeAsync(archive);
        Assert.Matches("^[0-9A-F]{8}(-[0-9A-F]{8})+$", code);

        File.WriteAllText(marker, "después");
        await server.RestoreAsync(archive, null);
        Assert.Null(server.Address);
        Assert.Equal("antes", File.ReadAllText(marker));
        await server.StartAsync();
        Assert.Equal("local", (await server.DiagnosticsAsync()).Mode);

        // Another profile's key ring cannot open the copy: the shell asks for its code.
        var profile = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(data, "otro-perfil"));
        try
        {
            File.WriteAllText(marker, "después");
            await Assert.ThrowsAsync<BackupVerificationRequiredException>(() => server.RestoreAsync(archive, null));
            await Assert.ThrowsAsync<BackupVerificationRequiredException>(() => server.RestoreAsync(archive, "AAAA-BBBB-CCCC-DDDD"));
            Assert.Equal("después", File.ReadAllText(marker));
            await server.RestoreAsync(archive, code);
            Assert.Equal("antes", File.ReadAllText(marker));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile); }
    }

    /// <summary>An ext2 image loop-mounted under /media, where the desktop mounts removable drives (needs root).</summary>
    private static string MountVolume(string label)
    {
        var image = Path.Combine(Path.GetTempPath(), label + ".img");
        var mount = "/media/" + label;
        Directory.CreateDirectory(mount);
        foreach (var command in new[] { $"truncate -s 48M {image}", $"mkfs.ext2 -q -L {label} {image}", $"mount -o loop {image} {mount}" })
        {
            using var run = Process.Start(new ProcessStartInfo("sh", $"-c \"{command}\"") { UseShellExecute = false })!;
            run.WaitForExit();
            Assert.True(run.ExitCode == 0, command);
        }
        return mount;
    }

    private static void Unmount(string mount)
    {
        using var run = Process.Start(new ProcessStartInfo("umount", mount) { UseShellExecute = false })!;
        run.WaitForExit();
        File.Delete(Path.Combine(Path.GetTempPath(), Path.GetFileName(mount) + ".img"));
        Directory.Delete(mount);
    }

    [Fact]
    public async Task A_due_usb_copy_goes_only_to_an_authorized_memory_and_is_verified_there()
    {
        var label = "DRAREDOR" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        var mount = MountVolume(label);
        try
        {
            var volume = Assert.Single(UsbVolumes.Read(), item => item.Root == mount + "/");
            Assert.Equal(label, volume.Label);
            Assert.Matches("^[0-9A-F]{64}$", volume.Id);
            var copies = Path.Combine(mount, "Draredor", "Respaldos");
            var (refused, copied, badge) = await OnWindowThread(async () =>
            {
                using var window = new MainWindow(false);
                var server = Field<LocalProcess>(window, "server");
                await server.StartAsync();
                var tasks = new PendingDeviceTasks(server.DataRoot);
                var task = new PendingDeviceTask { Kind = "usb", Scope = PendingDeviceTasks.Scope(server.DataRoot), UsbId = volume.Id, Title = "Respaldo USB", Next = DateTimeOffset.UtcNow.AddSeconds(-1) };
                tasks.Save(task);
                // Not authorized: the copy is made, then refused before it takes its name.
                await (Task)Call(window, "CheckDeviceConnectionsAsync")!;
                var waiting = Assert.Single(tasks.Read());
                var refused = (waiting.State, Directory.Exists(copies) ? Directory.GetFiles(copies).Length : 0);
                Call(window, "ChangeUsbSettings", new Action<UsbBackupSettings>(settings => settings.Devices.Add(new AuthorizedUsb { Id = volume.Id, Label = volume.Label })));
                waiting.Next = DateTimeOffset.UtcNow.AddSeconds(-1);
                tasks.Save(waiting);
                await (Task)Call(window, "CheckDeviceConnectionsAsync")!;
                var badge = Field<ToolStripButton>(window, "devicePending");
                return (refused, tasks.Read().Count, (badge.Visible, badge.Text));
            });
            Assert.Equal(("waiting", 0), refused);
            Assert.Equal(0, copied);
            Assert.Equal((false, "Revisar pendientes"), badge);
            var copy = Assert.Single(Directory.GetFiles(copies));
            var local = Path.Combine(data, "Backups", Path.GetFileName(copy));
            using var sha = SHA256.Create();
            Assert.Equal(sha.ComputeHash(File.ReadAllBytes(local)), sha.ComputeHash(File.ReadAllBytes(copy)));
            var authorized = Assert.Single(NetworkFiles.Read<UsbBackupSettings>(Path.Combine(data, "Preferences", "usb-backups.json"))!.Devices);
            Assert.Equal(Path.GetFileName(copy), authorized.LastFile);
        }
        finally { Unmount(mount); }
    }

    [Fact]
    public async Task The_diagnostics_window_shows_the_servers_report()
    {
        var (network, backup, updated) = await OnWindowThread(async () =>
        {
            using var window = new MainWindow(false);
            var server = Field<LocalProcess>(window, "server");
            await server.StartAsync();
            await server.BackupAsync();
            Call(window, "ShowEquipmentDiagnostics");
            var dialog = Field<Form>(window, "diagnosticsWindow");
            var labels = dialog.Controls[0].Controls[0].Controls.OfType<Control>().SelectMany(section => section.Controls.OfType<Label>().Prepend(section as Label)).OfType<Label>().ToList();
            for (var i = 0; i < 300 && !labels.Any(label => label.Text.StartsWith("Actualizado:", StringComparison.Ordinal)); i++) await Task.Delay(100);
            return (labels.Single(label => label.Text.Contains("caja principal") || label.Text.Contains("Trabajo en este equipo")).Text,
                labels.Single(label => label.Text.Contains("Draredor-Manual-")).Text,
                labels.Single(label => label.Text.StartsWith("Actualizado:", StringComparison.Ordinal)).Text);
        });
        Assert.StartsWith("Trabajo en este equipo", network);
        Assert.Contains("MB · Draredor-Manual-", backup);
        Assert.Contains("· Versión ", updated);
    }

    [Fact]
    public async Task The_data_folder_opens_with_the_desktops_opener()
    {
        var bin = Path.Combine(data, "bin");
        Directory.CreateDirectory(bin);
        var opened = Path.Combine(data, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        Process.Start(new ProcessStartInfo("chmod", "+x " + Path.Combine(bin, "xdg-open")) { UseShellExecute = false })!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            typeof(MainWindow).GetMethod("OpenFolder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { data });
            for (var i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(100);
            Assert.Equal(data, File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    public void Dispose()
    {
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
