/*
 * Drives the shell's device jobs end to end: backup and restore through LocalProcess, a USB copy
 * to a loop-mounted ext2 volume, the recovery-code and diagnostics windows, the folder opener,
 * receipt printing, and joining a main till that runs in a separate network namespace. Window
 * tests go through OnWindowThread, which starts one shared STA thread with an Application loop
 * (and an Xvfb display when DISPLAY is unset) and posts each test's work onto it. Private members
 * of MainWindow are reached by reflection through Field and Call. SendAsync plays a page's
 * requests and ClickAsync a user's clicks on a dialog.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Draredor.Desktop;
using Draredor.Desktop.Network;
using Draredor.Desktop.Usb;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Draredor.Desktop.Tests;

/// <summary>
/// The shell's device jobs under Mono: backups and restore through the server executable, USB
/// copies to a volume the test mounts, device monitoring, diagnostics and the data folder. The
/// windows run on a thread of their own with its message loop, on Xvfb when there is no display.
/// </summary>
[Collection("DRAREDOR_LOCAL_DATA")]
public sealed class ShellDevicesTests : IDisposable
{
    /// <summary>
    /// A new random folder per test instance, deleted in Dispose.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), "pos-shell-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Set in the constructor so every LocalProcess or MainWindow a test builds works in this
    /// instance's folder.
    /// </summary>
    public ShellDevicesTests() => Environment.SetEnvironmentVariable("DRAREDOR_LOCAL_DATA", data);

    /// <summary>
    /// The shared window thread's context; static so all tests post to the same thread, and set
    /// only once, under the lock in OnWindowThread.
    /// </summary>
    private static SynchronizationContext? windows;

    /// <summary>
    /// Runs work on the one thread with a Windows Forms message loop that the tests share, as the
    /// shell's window does (Mono's Windows Forms takes a single such thread).
    /// </summary>
    private static Task<T> OnWindowThread<T>(Func<Task<T>> work)
    {
        // Locking on the type lets only the first caller start the display and the thread; later
        // callers find windows set and go straight to posting.
        lock (typeof(ShellDevicesTests))
            if (windows is null)
            {
                if (Environment.GetEnvironmentVariable("DISPLAY") is null)
                {
                    // A display number from 100 to 899 is drawn at random for the new Xvfb server.
                    var number = new Random().Next(100, 900);
                    // The display ends with this test process.
                    var test = Process.GetCurrentProcess().Id;
                    // The shell loop checks with kill -0 every two seconds that this test process
                    // is alive and then kills the Xvfb job ($!), so the display ends with the run.
                    Process.Start(new ProcessStartInfo("sh", $"-c \"Xvfb :{number} -nolisten tcp & while kill -0 {test} 2>/dev/null; do sleep 2; done; kill $!\"") { UseShellExecute = false });
                    // Waits up to 300 × 100 ms = 30 s for the display's socket file; DISPLAY is
                    // set afterwards either way.
                    for (var i = 0; i < 300 && !File.Exists("/tmp/.X11-unix/X" + number); i++) Thread.Sleep(100);
                    Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
                }
                using var ready = new ManualResetEventSlim();
                // The context is made and published on the new thread before ready is set, so once
                // ready.Wait returns, windows is non-null for every caller.
                var thread = new Thread(() =>
                {
                    windows = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(windows);
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                // Windows Forms needs a single-threaded apartment; IsBackground lets the test host
                // exit while Application.Run still loops with no form.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
        var result = new TaskCompletionSource<T>();
        // The async lambda starts on the window thread and its awaits resume there through the
        // context; the TaskCompletionSource carries the result or the exception back to a caller
        // on any thread.
        windows.Post(async _ =>
        {
            try { result.SetResult(await work()); }
            catch (Exception exception) { result.SetException(exception); }
        }, null);
        return result.Task;
    }

    /// <summary>
    /// Reads a private instance field by name; a misspelt name gives a null from GetField and so a
    /// NullReferenceException.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Invokes a private instance or static method by name; an exception thrown inside arrives
    /// wrapped in TargetInvocationException, while an async method returns its task for the caller
    /// to cast and await.
    /// </summary>
    private static object? Call(object owner, string name, params object?[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(owner, arguments);

    [Fact]
    public async Task A_backup_gives_its_code_and_a_restore_brings_its_data_back_asking_the_code_of_a_copy_from_another_profile()
    {
        using var server = new LocalProcess(false);
        await server.StartAsync();
        // The marker lives in the non-training App_Data, so a backup and restore of that folder
        // show in its text.
        var marker = Path.Combine(data, "App_Data", "marcador.txt");
        File.WriteAllText(marker, "antes");
        var archive = await server.BackupAsync();
        var code = await server.BackupRecoveryCodeAsync(archive);
        // The recovery code is uppercase hex in groups of eight joined by hyphens, at least two
        // groups.
        Assert.Matches("^[0-9A-F]{8}(-[0-9A-F]{8})+$", code);

        File.WriteAllText(marker, "después");
        // In the same profile the copy restores without a code; the restore leaves the server
        // stopped, so it is started again before diagnostics.
        await server.RestoreAsync(archive, null);
        Assert.Null(server.Address);
        Assert.Equal("antes", File.ReadAllText(marker));
        await server.StartAsync();
        Assert.Equal("local", (await server.DiagnosticsAsync()).Mode);

        // Another profile's key ring cannot open the copy: the shell asks for its code.
        var profile = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A fresh XDG_DATA_HOME inside the test folder makes an empty profile; both a missing and
        // a wrong code must be refused with the marker unchanged, and only the copy's own code
        // brings back "antes".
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

    [Fact]
    public async Task The_recovery_code_window_shows_the_copys_code_at_its_size()
    {
        var (code, shown) = await OnWindowThread(async () =>
        {
            using var window = new MainWindow(false);
            var server = Field<LocalProcess>(window, "server");
            await server.StartAsync();
            var archive = await server.BackupAsync();
            // Polls up to 30 s for the visible recovery window, reads its width, minimum width and
            // the single text box's text, then clicks Listo, which lets the awaited show call
            // finish.
            async Task<(int Width, int Minimum, string Code)> ReadAsync()
            {
                Form? dialog = null;
                for (var i = 0; i < 300 && (dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(form => form.Text == "Draredor · Código de recuperación" && form.Visible)) is null; i++)
                    await Task.Delay(100);
                var shown = (dialog!.Width, dialog.MinimumSize.Width, dialog.Controls[0].Controls.OfType<TextBox>().Single().Text);
                await ClickAsync(dialog.Text, "Listo");
                return shown;
            }
            // Started before the show call, since that call awaits until the window closes and
            // would otherwise never return.
            var reading = ReadAsync();
            await (Task)Call(window, "ShowBackupRecoveryCodeAsync", archive)!;
            // The code asked for again after the window closed must match the shown text.
            return (await server.BackupRecoveryCodeAsync(archive), await reading);
        });
        Assert.Equal(code, shown.Code);
        // The window must not be narrower than its minimum size, so the code is not cut.
        Assert.True(shown.Width >= shown.Minimum, $"{shown.Width} px wide, at least {shown.Minimum}");
    }

    /// <summary>An ext2 image loop-mounted under /media, where the desktop mounts removable drives (needs root).</summary>
    private static string MountVolume(string label)
    {
        // A 48 MB image file, formatted ext2 with the label and loop-mounted under /media; each
        // command must exit 0, and a failure names the command.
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
        // Unmounted first so the image can be deleted and the mount point, left empty, can be
        // removed without recursion.
        using var run = Process.Start(new ProcessStartInfo("umount", mount) { UseShellExecute = false })!;
        run.WaitForExit();
        File.Delete(Path.Combine(Path.GetTempPath(), Path.GetFileName(mount) + ".img"));
        Directory.Delete(mount);
    }

    [Fact]
    public async Task A_due_usb_copy_goes_only_to_an_authorized_memory_and_is_verified_there()
    {
        // A random six-digit hex suffix keeps the label, image file and mount point unique per
        // run.
        var label = "DRAREDOR" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        var mount = MountVolume(label);
        try
        {
            // Exactly one volume must have this mount as its root, with a trailing slash, and its
            // id is 64 uppercase hex digits.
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
                // Next is one second in the past so the task is due at the first check.
                var task = new PendingDeviceTask { Kind = "usb", Scope = PendingDeviceTasks.Scope(server.DataRoot), UsbId = volume.Id, Title = "Respaldo USB", Next = DateTimeOffset.UtcNow.AddSeconds(-1) };
                tasks.Save(task);
                // Not authorized: the copy is made, then refused before it takes its name.
                await (Task)Call(window, "CheckDeviceConnectionsAsync")!;
                var waiting = Assert.Single(tasks.Read());
                // Records the task's state and how many files reached the copies folder, counting
                // 0 when the folder was never made.
                var refused = (waiting.State, Directory.Exists(copies) ? Directory.GetFiles(copies).Length : 0);
                // Adds the volume to the authorized devices through the window's own settings
                // change, taking a callback that edits the settings.
                Call(window, "ChangeUsbSettings", new Action<UsbBackupSettings>(settings => settings.Devices.Add(new AuthorizedUsb { Id = volume.Id, Label = volume.Label })));
                // Made due again so the second check runs the copy now that the device is
                // authorized.
                waiting.Next = DateTimeOffset.UtcNow.AddSeconds(-1);
                tasks.Save(waiting);
                await (Task)Call(window, "CheckDeviceConnectionsAsync")!;
                var badge = Field<ToolStripButton>(window, "devicePending");
                // The task list count after the second check; 0 means the finished task was
                // removed, and the badge must be hidden with its default text.
                return (refused, tasks.Read().Count, (badge.Visible, badge.Text));
            });
            Assert.Equal(("waiting", 0), refused);
            Assert.Equal(0, copied);
            Assert.Equal((false, "Revisar pendientes"), badge);
            // One file on the memory, byte-identical by SHA-256 to the same-named file in
            // data/Backups, and recorded as the authorized device's LastFile in usb-backups.json.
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
            // Gathers every section control under the first panel with the labels inside it;
            // Prepend adds the section itself, and OfType<Label> drops the null when it is not a
            // label.
            var labels = dialog.Controls[0].Controls[0].Controls.OfType<Control>().SelectMany(section => section.Controls.OfType<Label>().Prepend(section as Label)).OfType<Label>().ToList();
            // The report fills in after the window shows, so this polls up to 30 s for the
            // "Actualizado:" line.
            for (var i = 0; i < 300 && !labels.Any(label => label.Text.StartsWith("Actualizado:", StringComparison.Ordinal)); i++) await Task.Delay(100);
            // The network line is found by either of its two phrasings, then the test requires the
            // one for a till working on its own.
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
        // A fake xdg-open writes its first argument to opened.txt; put first in PATH, it is found
        // before any system opener.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        Process.Start(new ProcessStartInfo("chmod", "+x " + Path.Combine(bin, "xdg-open")) { UseShellExecute = false })!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // OpenFolder is a private static method, so it is invoked with no instance.
            typeof(MainWindow).GetMethod("OpenFolder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { data });
            // The opener runs as a separate process, so this polls up to 10 s for its file; Trim
            // removes echo's newline.
            for (var i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(100);
            Assert.Equal(data, File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>
    /// Redirects are not followed, so a response's Location can be read, and cookies are kept by
    /// the CookieContainer that each SendAsync call passes in.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false });

    /// <summary>
    /// A request as a page in a view sends it: to 127.0.0.1 on the given port with the page's host,
    /// the shell's token and the view's cookies; a form posts (to its handler) with the token of the
    /// page's own form.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(CookieContainer cookies, string token, Uri page, int port, Dictionary<string, string>? form = null, string? handler = null)
    {
        // A form first GETs its page through this same method to scrape the hidden antiforgery
        // token; that GET also stores the page's cookies, which the POST then sends.
        if (form is not null)
            form["__RequestVerificationToken"] = Regex.Match(await (await SendAsync(cookies, token, page, port)).Content.ReadAsStringAsync(),
                "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var request = new HttpRequestMessage(form is null ? HttpMethod.Get : HttpMethod.Post,
            $"http://127.0.0.1:{port}{page.PathAndQuery}{(handler is null ? "" : "?handler=" + handler)}");
        if (form is not null) request.Content = new FormUrlEncodedContent(form);
        // The Host header carries the page's host and port, so the server sees the business host,
        // for example tienda-recibos.localhost, though the connection is to loopback.
        request.Headers.Host = page.Authority;
        request.Headers.Add("X-Draredor-Desktop", token);
        var sent = cookies.GetCookieHeader(page);
        if (sent.Length > 0) request.Headers.Add("Cookie", sent);
        var response = await Http.SendAsync(request);
        // Set-Cookie values are stored under the page's URI, so later requests to that host send
        // them.
        if (response.Headers.TryGetValues("Set-Cookie", out var set))
            foreach (var cookie in set) cookies.SetCookies(page, cookie);
        return response;
    }

    /// <summary>
    /// Works a dialog of the shell once it shows, as its user does: picks a value in its list or
    /// types it in its text box, and clicks a button. A dialog still open a minute later is closed,
    /// and its texts returned.
    /// </summary>
    private static async Task<string> ClickAsync(string title, string button, string? value = null)
    {
        Form? dialog = null;
        // Waits up to 30 s for a form with exactly this title.
        for (var i = 0; i < 300 && (dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(form => form.Text == title)) is null; i++)
            await Task.Delay(100);
        // Collects the first panel's controls and their direct children, one level down.
        var controls = dialog!.Controls[0].Controls.OfType<Control>().SelectMany(control => control.Controls.OfType<Control>().Prepend(control)).ToList();
        // A value goes into the first combo box when there is one, otherwise into the single text
        // box.
        if (value is not null && controls.OfType<ComboBox>().FirstOrDefault() is { } list) list.SelectedItem = value;
        else if (value is not null) controls.OfType<TextBox>().Single().Text = value;
        controls.OfType<Button>().Single(control => control.Text == button).PerformClick();
        // Waits up to 60 s for the dialog to hide; "" means the click closed it, otherwise it is
        // closed here and its label texts, joined with " | ", are returned.
        for (var i = 0; i < 600 && dialog.Visible; i++) await Task.Delay(100);
        if (!dialog.Visible) return "";
        dialog.Close();
        return string.Join(" | ", controls.OfType<Label>().Select(label => label.Text));
    }

    [Fact]
    public async Task A_receipt_printed_from_the_pos_goes_to_the_chosen_cups_queue_and_waits_there_as_the_stand_in_prints_nothing()
    {
        var (sale, tasks, replies) = await OnWindowThread(async () =>
        {
            using var window = new MainWindow(false);
            // InitializeAsync starts the server and the view that the test then drives.
            await (Task)Call(window, "InitializeAsync")!;
            var server = Field<LocalProcess>(window, "server");
            var view = Field<WebView2>(window, "browser").CoreWebView2!;
            // Sends with the view's own cookie jar, so a sign-in made here holds when the view
            // opens the page.
            Task<HttpResponseMessage> Send(Uri page, Dictionary<string, string>? form = null) => SendAsync(view.Environment.Cookies, server.Token, page, page.Port, form);
            // A business made at /DesktopSetup, its admin signed in in the view, and a cash sale.
            await Send(new Uri(server.Address!, "/DesktopSetup"), new()
            {
                ["Name"] = "Tienda Recibos", ["BusinessType"] = "Tienda", ["Username"] = "admin", ["Password"] = "secreto1", ["Confirmation"] = "secreto1"
            });
            var pos = new Uri($"http://tienda-recibos.localhost:{server.Address!.Port}/PuntoVenta");
            await Send(new Uri(pos, "/Account/Login"), new() { ["Username"] = "admin", ["Password"] = "secreto1" });
            // The first product id on the sale page, used for a one-unit cart.
            var product = Regex.Match(await (await Send(pos)).Content.ReadAsStringAsync(), "data-product-id=\"(\\d+)\"").Groups[1].Value;
            var sold = await Send(pos, new()
            {
                ["CartJson"] = "[{\"productId\":" + product + ",\"quantity\":1}]", ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = Guid.Empty.ToString(),
                ["PaymentMethod"] = "cash", ["Received"] = "10000", ["PaymentPartsJson"] = "[]"
            });
            // The sale id is what follows the '=' in the redirect's Location; a Location ending in
            // "=42" gives 42.
            var sale = int.Parse(sold.Headers.Location!.ToString().Split('=')[1]);
            view.Navigate(pos.AbsoluteUri);
            for (var i = 0; i < 300 && view.Source != pos.AbsoluteUri; i++) await Task.Delay(100);
            // The page's print link (desktop-printing.js) asks for the receipt; the first time the
            // shell asks for the printer. A reprint goes to the same printer and the same task.
            _ = ClickAsync("Impresión de comprobantes", "Guardar impresora", "PDF");
            foreach (var request in new[] { "primera", "reimpresion" })
            {
                // Stands in for the page's print link; the request text tells the two replies
                // apart.
                view.PostFromPage("{\"action\":\"print-receipt\",\"request\":\"" + request + "\",\"sale\":" + sale + "}");
                // Waits up to 60 s for a page message that names this request.
                for (var i = 0; i < 600 && !view.PageMessages.Any(message => message.Contains(request)); i++) await Task.Delay(100);
            }
            return (sale, new PendingDeviceTasks(server.DataRoot).Read(), view.PageMessages.Select(message => JsonDocument.Parse(message).RootElement).ToList());
        });
        var task = Assert.Single(tasks);
        // Both prints share one pending task, attempted twice, still waiting, on the PDF printer
        // chosen at the first print.
        Assert.Equal(("print", sale, "tienda-recibos.localhost", "waiting", "PDF", 2), (task.Kind, task.Sale, task.Host, task.State, task.Printer, task.Attempts));
        Assert.Equal("La impresora no está disponible. Revisa su conexión y la cola de Windows.", task.Error);
        Assert.Equal(2, replies.Count);
        foreach (var reply in replies)
        {
            Assert.False(reply.GetProperty("ok").GetBoolean());
            // Every reply is a failure whose message is the task's error plus a note on where it
            // waits.
            Assert.Equal(task.Error + " Quedó pendiente en Conexiones y pendientes.", reply.GetProperty("message").GetString());
        }
    }

    /// <summary>
    /// Runs the ip commands in order; a non-zero exit fails the assertion and stops the rest.
    /// </summary>
    private static void Ip(params string[] commands)
    {
        foreach (var command in commands)
        {
            using var ip = Process.Start(new ProcessStartInfo("ip", command) { UseShellExecute = false })!;
            ip.WaitForExit();
            Assert.True(ip.ExitCode == 0, "ip " + command);
        }
    }

    /// <summary>
    /// Declared from libc with SetLastError so the error number is kept when the call fails.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setns(int fd, int nstype);

    /// <summary>
    /// A port on 127.0.0.1 here that leads to 127.0.0.1:port in a network namespace: each
    /// connection's far socket is made on a thread that entered the namespace (setns).
    /// </summary>
    private static TcpListener Forward(string netns, int port)
    {
        // Port 0 lets the system choose a free port, read back through LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var near = (await listener.AcceptTcpClientAsync()).GetStream();
                Socket? far = null;
                // setns changes only the calling thread, so a short-lived thread enters the
                // namespace, opens and connects the socket there, and ends; the socket stays in
                // that namespace's network.
                var inside = new Thread(() =>
                {
                    using var handle = File.OpenRead("/run/netns/" + netns);
                    if (setns(handle.SafeFileHandle.DangerousGetHandle().ToInt32(), 0x40000000) != 0) return;
                    far = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    far.Connect(IPAddress.Loopback, port);
                });
                inside.Start();
                inside.Join();
                // The stream owns the far socket; the two copies, not awaited, pump each direction
                // of the connection.
                var stream = new NetworkStream(far!, true);
                _ = near.CopyToAsync(stream);
                _ = stream.CopyToAsync(near);
            }
        });
        return listener;
    }

    /// <summary>The built server started in a network namespace (ip netns exec) as the shell starts it; returns its port there.</summary>
    private static (Process Server, int Port) StartInside(string netns, string root, string token)
    {
        // The built server from the test output's server folder is run through ip netns exec, so
        // it binds inside the namespace.
        var start = new ProcessStartInfo("ip", $"netns exec {netns} {Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server", "Draredor.LocalServer")}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The same variables the shell passes: data root, token, parent process id and training
        // off.
        start.Environment["DRAREDOR_LOCAL_DATA"] = root;
        start.Environment["DRAREDOR_LOCAL_TOKEN"] = token;
        start.Environment["DRAREDOR_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString();
        start.Environment["DRAREDOR_TRAINING"] = "false";
        var server = Process.Start(start)!;
        // Reads standard output until the DRAREDOR_READY= line; the rest of that line is the
        // server's URL, whose port is returned.
        var line = server.StandardOutput.ReadLine();
        while (line is not null && !line.StartsWith("DRAREDOR_READY=", StringComparison.Ordinal)) line = server.StandardOutput.ReadLine();
        // The remaining output and errors are read in the background so the child never waits on a
        // full pipe.
        _ = server.StandardOutput.ReadToEndAsync();
        _ = server.StandardError.ReadToEndAsync();
        return (server, new Uri(line!.Substring("DRAREDOR_READY=".Length)).Port);
    }

    [Fact]
    public async Task A_till_joined_with_a_code_from_a_main_till_in_another_namespace_shows_its_pages_and_leaving_brings_back_its_own()
    {
        // The main till in a network namespace of its own, joined to this one by a veth pair.
        var id = Guid.NewGuid().ToString("N").Substring(0, 6);
        var netns = "pos-main-" + id;
        // A random 10.x.y network; the host end of the veth pair gets .2 and the namespace end .1,
        // and loopback is brought up inside so the server can listen on 127.0.0.1.
        var net = $"10.{new Random().Next(1, 255)}.{new Random().Next(1, 255)}";
        Ip($"netns add {netns}", $"-n {netns} link set lo up", $"link add pt{id} type veth peer name pm{id} netns {netns}",
            $"addr add {net}.2/24 dev pt{id}", $"link set pt{id} up", $"-n {netns} addr add {net}.1/24 dev pm{id}", $"-n {netns} link set pm{id} up");
        var root = Path.Combine(data, "CajaPrincipal");
        // Two GUIDs without hyphens give a 64-character token.
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var admin = new CookieContainer();
        var (main, port) = StartInside(netns, root, token);
        var forward = Forward(netns, port);
        try
        {
            // Its admin turns LAN hosting on at /DesktopNetwork, the main till restarts, and a code is made for this till.
            Task<HttpResponseMessage> Send(string page, Dictionary<string, string>? form = null, string? handler = null) =>
                SendAsync(admin, token, new Uri($"http://{(page == "/DesktopSetup" ? "127.0.0.1" : "tienda-principal.localhost")}:{port}{page}"),
                    ((IPEndPoint)forward.LocalEndpoint).Port, form, handler);
            await Send("/DesktopSetup", new() { ["Name"] = "Tienda Principal", ["BusinessType"] = "Tienda", ["Username"] = "admin", ["Password"] = "secreto1", ["Confirmation"] = "secreto1" });
            await Send("/Account/Login", new() { ["Username"] = "admin", ["Password"] = "secreto1" });
            await Send("/DesktopNetwork", new() { ["enabled"] = "true", ["port"] = "8743" }, "Save");
            // The process is killed and started again on the same root and token; the port may
            // change, so a new forwarder is made and the admin signs in again.
            main.Kill();
            main.WaitForExit();
            forward.Stop();
            (main, port) = StartInside(netns, root, token);
            forward = Forward(netns, port);
            await Send("/Account/Login", new() { ["Username"] = "admin", ["Password"] = "secreto1" });
            // The invite names the namespace end of the veth pair as the main till's address.
            var invited = await (await Send("/DesktopNetwork", new() { ["name"] = "Caja 2", ["address"] = net + ".1" }, "Invite")).Content.ReadAsStringAsync();
            // The code is taken from the page's textarea, starting with DRAREDOR1:, and
            // HTML-decoded before it is pasted.
            var code = WebUtility.HtmlDecode(Regex.Match(invited, "<textarea[^>]*>(DRAREDOR1:[^<]+)</textarea>").Groups[1].Value);

            var (joined, left) = await OnWindowThread(async () =>
            {
                using var window = new MainWindow(false);
                await (Task)Call(window, "InitializeAsync")!;
                var server = Field<LocalProcess>(window, "server");
                var view = Field<WebView2>(window, "browser").CoreWebView2!;
                await SendAsync(view.Environment.Cookies, server.Token, new Uri(server.Address!, "/DesktopSetup"), server.Address!.Port, new()
                {
                    ["Name"] = "Tienda Local", ["BusinessType"] = "Tienda", ["Username"] = "admin", ["Password"] = "secreto1", ["Confirmation"] = "secreto1"
                });
                // Equipo → Conectar a una caja principal…: the code pasted, then Conectar; later the
                // same dialog's "Usar mis negocios de este equipo". The view then opens its home.
                async Task<(string Dialog, bool Client, string Page)> ConnectAsync(string button, string? value, string host, string home)
                {
                    // Started first, since ConfigureNetworkClientAsync opens the dialog and awaits
                    // until it closes.
                    var clicking = ClickAsync("Conectar una caja por red local", button, value);
                    await (Task)Call(window, "ConfigureNetworkClientAsync")!;
                    // The expected page uses the local server's port for either host.
                    var target = $"http://{host}:{server.Address!.Port}{home}";
                    for (var i = 0; i < 300 && view.Source != target; i++) await Task.Delay(100);
                    return (await clicking, server.IsNetworkClient, WebUtility.HtmlDecode(view.Page));
                }
                return (await ConnectAsync("Conectar", code, "tienda-principal.localhost", "/Account/Login?ReturnUrl=%2FPuntoVenta"),
                    await ConnectAsync("Usar mis negocios de este equipo", null, "127.0.0.1", "/Desktop"));
            });
            // Joining closes the dialog cleanly, turns network-client mode on and shows the main
            // till's sign-in; leaving turns it off and shows only this till's own business.
            Assert.Equal(("", true), (joined.Dialog, joined.Client));
            Assert.Contains("Ingresa tus credenciales para administrar Tienda Principal.", joined.Page);
            Assert.Equal(("", false), (left.Dialog, left.Client));
            Assert.Contains("Tienda Local", left.Page);
            Assert.DoesNotContain("Tienda Principal", left.Page);
        }
        finally
        {
            // The forwarder is stopped, the main till killed if still running, and the namespace
            // deleted, which also removes its end of the veth pair.
            forward.Stop();
            if (!main.HasExited) main.Kill();
            Ip("netns del " + netns);
        }
    }

    public void Dispose()
    {
        // An IOException is swallowed so a folder still in use does not fail the run.
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
