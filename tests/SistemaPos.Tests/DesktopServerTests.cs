/*
 * Starts the built desktop server as a child process and gives tests ways to reach it. The
 * constructor blocks on ReadyLine and takes the server's address from the ready line. Browser then
 * builds clients that send the token header and, when given a slug, a business host name. Run
 * launches the same executable once for a task and waits for its exit code, while Stop and Dispose
 * end the process and delete its folders. DesktopServerTests shares one LocalServer across its
 * tests, so each test makes a business with its own name and slug.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace SistemaPos.Tests;

/// <summary>
/// The built desktop server (Draredor.LocalServer), started as the shell starts it: a child
/// process with its environment, read until its DRAREDOR_READY line, called with the token header.
/// </summary>
public sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Token has 35 characters. A_short_token_stops_the_start shows that a 31-character token stops
    /// the server from starting.
    /// </summary>
    public const string Token = "desktop-token-0123456789abcdef-0123";
    public string Data { get; }
    /// <summary>The user profile (XDG_DATA_HOME), where the key that opens this profile's backups lives.</summary>
    public string Profile { get; }
    public Uri Address { get; }
    /// <summary>The network namespace the server runs in (LanHostingTests), or null for this machine's.</summary>
    public string? Namespace { get; }
    /// <summary>
    /// The child process must be stopped before Dispose deletes its folders.
    /// </summary>
    private readonly Process process;

    public LocalServer() : this(false) { }

    /// <summary>A server on a new data folder and profile, or on those of an earlier server.</summary>
    internal LocalServer(bool training, string? data = null, string? profile = null, string? netns = null, CloudStandIn? cloud = null)
    {
        // A new temporary data folder and profile are made unless earlier ones are passed in,
        // which lets a second server reopen the first server's data.
        Data = data ?? Directory.CreateTempSubdirectory("pos-desktop-").FullName;
        Profile = profile ?? Directory.CreateTempSubdirectory("pos-profile-").FullName;
        Namespace = netns;
        var start = StartInfo(Data, Token, training, Profile);
        // The cloud stand-in's address, and its certificate as the one this run trusts.
        if (cloud is not null) (start.Environment["DRAREDOR_SYNC_ENDPOINT"], start.Environment["SSL_CERT_FILE"]) = (cloud.Endpoint, cloud.Certificate);
        if (netns is not null)
        {
            // Runs "ip netns exec <namespace> <server>" ahead of the server's own arguments, so
            // the process starts inside that network namespace.
            string[] prefix = ["netns", "exec", netns, start.FileName];
            for (var i = 0; i < prefix.Length; i++) start.ArgumentList.Insert(i, prefix[i]);
            start.FileName = "ip";
        }
        process = Process.Start(start)!;
        // ReadyLine returns null when output ends without a ready line, and the exception then
        // carries the server's error output.
        var ready = ReadyLine(process) ?? throw new InvalidOperationException("The server did not start: " + process.StandardError.ReadToEnd());
        // The text after "DRAREDOR_READY=" is the base address that every Browser client uses.
        Address = new Uri(ready["DRAREDOR_READY=".Length..]);
    }

    internal static Process Start(string data, string token, bool training = false, string? profile = null) =>
        Process.Start(StartInfo(data, token, training, profile))!;

    private static ProcessStartInfo StartInfo(string data, string token, bool training, string? profile, params string[] arguments)
    {
        // The tests' own output folder is bin/<configuration>/net10.0; the server's lies beside it.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "SistemaPos.sln"))) root = root.Parent!;
        var server = Path.Combine(root.FullName, "001_DraredorDesktopServer", "src", "bin", output.Parent!.Name, output.Name,
            "Draredor.LocalServer" + (OperatingSystem.IsWindows() ? ".exe" : ""));
        // Output is redirected so ReadyLine and Run can read it, which needs UseShellExecute off.
        var start = new ProcessStartInfo(server, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        if (profile is not null) start.Environment["XDG_DATA_HOME"] = profile;
        start.Environment["DRAREDOR_LOCAL_TOKEN"] = token;
        start.Environment["DRAREDOR_LOCAL_DATA"] = data;
        // The server receives this test process's id as its parent.
        start.Environment["DRAREDOR_PARENT_PID"] = Environment.ProcessId.ToString();
        start.Environment["DRAREDOR_TRAINING"] = training ? "true" : "false";
        return start;
    }

    internal static string? ReadyLine(Process process)
    {
        // Reads line by line and skips everything before the ready line.
        for (var line = process.StandardOutput.ReadLine(); line is not null; line = process.StandardOutput.ReadLine())
        {
            if (!line.StartsWith("DRAREDOR_READY=", StringComparison.Ordinal)) continue;
            // Keep draining the output so the server never blocks on a full pipe.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            return line;
        }
        return null;
    }

    /// <summary>A WebView on 127.0.0.1 (null) or on a business's address, with the shell's token.</summary>
    public HttpClient Browser(string? slug = null, string? token = Token)
    {
        // Redirects are not followed so tests can read Location. Inside a namespace, connections
        // are opened through LanHosts.Connect.
        HttpMessageHandler handler = Namespace is null ? new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new() }
            : new SocketsHttpHandler { AllowAutoRedirect = false, CookieContainer = new(), ConnectCallback = LanHosts.Connect(Namespace) };
        var client = new HttpClient(handler) { BaseAddress = Address };
        // The Host header picks the business: with slug "tienda" and port 5000 it is
        // "tienda.localhost:5000".
        if (slug is not null) client.DefaultRequestHeaders.Host = $"{slug}.localhost:{Address.Port}";
        if (token is not null) client.DefaultRequestHeaders.Add("X-Draredor-Desktop", token);
        return client;
    }

    public SqliteConnection Database()
    {
        // Pooling is off, so disposing the connection closes the database file instead of keeping
        // it open in a pool.
        var connection = new SqliteConnection($"Data Source={Path.Combine(Data, "App_Data", "pos.db")};Pooling=False");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs the server executable for one task (--backup-before-update, --restore, ...) on a data
    /// folder and profile, as the installer and the shell do; returns its exit code and output.
    /// </summary>
    internal static (int Exit, string Output, string Error) Run(string data, string profile, string? recoveryCode, params string[] arguments)
    {
        // Tasks get an empty token, since they are run once and not called over HTTP.
        var start = StartInfo(data, "", false, profile, arguments);
        if (recoveryCode is not null) start.Environment["DRAREDOR_RECOVERY_CODE"] = recoveryCode;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end. This way
        // neither pipe can fill up and block the process before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result.Trim(), error.Trim());
    }

    /// <summary>Stops the server as the shell does, keeping its data folder.</summary>
    public void Stop()
    {
        // Kill(true) ends the whole process tree. Stop does nothing if the process has already
        // exited, so Dispose can call it again after a test's own Stop.
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
    }

    public void Dispose()
    {
        Stop();
        process.Dispose();
        // Deleting a folder that a second server already removed throws an IOException, which is
        // ignored.
        foreach (var folder in new[] { Data, Profile })
            try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}

/// <summary>
/// IClassFixture gives every test in this class one shared server, which is why each business has
/// its own name and slug.
/// </summary>
public sealed class DesktopServerTests(LocalServer server) : IClassFixture<LocalServer>
{
    /// <summary>Creates a business at /DesktopSetup and signs its admin in on its own address.</summary>
    internal async Task<HttpClient> BusinessAsync(string name, string slug)
    {
        var created = await server.Browser().PostFormAsync("/DesktopSetup", new()
        {
            ["Name"] = name, ["BusinessType"] = "Tienda", ["Username"] = "admin", ["Password"] = "secreto1", ["Confirmation"] = "secreto1"
        });
        // Creating a business redirects to the login page on that business's own host and port.
        Assert.Equal($"http://{slug}.localhost:{server.Address.Port}/Account/Login", created.Location());
        var store = server.Browser(slug);
        Assert.Equal("/PuntoVenta", (await AccountTests.SignInAsync(store, "admin", "secreto1")).Location());
        return store;
    }

    /// <summary>
    /// Takes the first product id rendered on the point-of-sale page.
    /// </summary>
    internal static async Task<int> SampleProductAsync(HttpClient store) =>
        int.Parse(Regex.Match(await store.GetStringAsync("/PuntoVenta"), "data-product-id=\"(\\d+)\"").Groups[1].Value);

    [Fact]
    public async Task The_server_answers_only_with_the_token_on_a_local_host()
    {
        var health = await server.Browser().GetAsync("/desktop/api/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Contains("\"ready\":true", await health.Content.ReadAsStringAsync());
        // A missing token is forbidden, and so is one that differs only in its last character.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Browser(token: null).GetAsync("/desktop/api/health")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Browser(token: LocalServer.Token[..^1] + "x").GetAsync("/desktop/api/health")).StatusCode);
        var other = server.Browser();
        other.DefaultRequestHeaders.Host = "example.com";
        // A host that is not local is refused with 400 even when the token is right.
        Assert.Equal(HttpStatusCode.BadRequest, (await other.GetAsync("/desktop/api/health")).StatusCode);
    }

    [Fact]
    public void A_short_token_stops_the_start()
    {
        var data = Directory.CreateTempSubdirectory("pos-desktop-").FullName;
        using var process = LocalServer.Start(data, new string('x', 31));
        // The server never prints a ready line, exits with a non-zero code, and leaves its data
        // folder empty.
        Assert.Null(LocalServer.ReadyLine(process));
        Assert.True(process.WaitForExit(30_000));
        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("Inicia el servidor desde Draredor Local.", process.StandardError.ReadToEnd());
        Assert.Empty(Directory.EnumerateFileSystemEntries(data));
        Directory.Delete(data);
    }

    [Fact]
    public async Task The_first_run_creates_a_business_with_sample_products_whose_admin_sells_at_the_pos()
    {
        var picker = await server.Browser().GetAsync("/");
        Assert.Equal("/Desktop", picker.Location());
        Assert.Contains("href=\"/DesktopSetup\"", await server.Browser().GetStringAsync("/Desktop"));

        var store = await BusinessAsync("Tienda Primer Uso", "tienda-primer-uso");
        var samples = await (await store.GetAsync("/DesktopSamples")).TextAsync();
        Assert.Contains("Arroz 500 g · Prueba", samples);
        Assert.Contains("PRUEBA-004", samples);
        var sold = await PointOfSaleTests.SellAsync(store, [new { productId = await SampleProductAsync(store), quantity = 1 }], "cash", "10000");
        Assert.StartsWith("/PuntoVenta?receiptId=", sold.Location());
        // The preorder pages are built in, but the desktop keeps answering them with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await store.GetAsync("/Preventas/Jornadas")).StatusCode);
        Assert.Contains("Tienda Primer Uso", await server.Browser().GetStringAsync("/Desktop"));
        // The layout's notifications: the desktop keeps its own empty answer.
        Assert.Equal("{\"eventos\":[],\"noLeidos\":0}", await store.GetStringAsync("/api/notificaciones"));
    }

    [Fact]
    public async Task A_hidden_business_leaves_the_picker()
    {
        await BusinessAsync("Tienda Oculta", "tienda-oculta");
        var action = Regex.Match(await server.Browser().GetStringAsync("/Desktop"), "Tienda Oculta</strong>[\\s\\S]*?action=\"([^\"]*handler=Hide)\"").Groups[1].Value;
        var picker = server.Browser();
        var hidden = await picker.PostFormAsync("/Desktop", [], WebUtility.HtmlDecode(action));
        Assert.Equal("/Desktop", hidden.Location());
        var page = await picker.GetStringAsync("/Desktop");
        Assert.DoesNotContain("Tienda Oculta", page);
        // The picker counts the hidden business in its restore link.
        Assert.Contains("Restaurar negocios (1)", page);
    }

    [Fact]
    public async Task The_pin_lock_locks_and_unlocks_and_five_wrong_pins_lock_it_for_five_minutes()
    {
        // Its own server: the unlock posts draw on the server's 15-a-minute sign-in budget.
        using var own = new LocalServer();
        var store = await new DesktopServerTests(own).BusinessAsync("Tienda Con Pin", "tienda-con-pin");
        Assert.Contains("PIN y bloqueo guardados", await (await store.PostFormAsync("/DesktopAccess",
            new() { ["password"] = "secreto1", ["pin"] = "2468", ["confirm"] = "2468", ["minutes"] = "5" }, "/DesktopAccess?handler=Save")).TextAsync());

        await store.PostFormAsync("/DesktopAccess", [], "/DesktopAccess?handler=Lock");
        // While locked, the point of sale redirects to the lock page.
        Assert.Equal("/DesktopAccess", (await store.GetAsync("/PuntoVenta")).Location());
        // Takes the first cashier offered on the lock page.
        var cashier = Regex.Match(await store.GetStringAsync("/DesktopAccess"), "<option value=\"(\\d+)\"").Groups[1].Value;
        var unlock = (string pin) => store.PostFormAsync("/DesktopAccess", new() { ["cashier"] = cashier, ["pin"] = pin }, "/DesktopAccess?handler=Unlock");
        Assert.Contains("\"ok\":true", await (await unlock("2468")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync("/PuntoVenta")).StatusCode);

        await store.PostFormAsync("/DesktopAccess", [], "/DesktopAccess?handler=Lock");
        for (var i = 0; i < 5; i++) Assert.Contains("\"ok\":false", await (await unlock("1111")).Content.ReadAsStringAsync());
        // After five wrong PINs even the correct one is refused, and the point of sale stays
        // locked.
        Assert.Contains("\"ok\":false", await (await unlock("2468")).Content.ReadAsStringAsync());
        Assert.Equal("/DesktopAccess", (await store.GetAsync("/PuntoVenta")).Location());
    }

    [Fact]
    public async Task Closing_a_shift_with_a_cash_count_writes_the_count_and_a_count_that_does_not_add_up_is_refused()
    {
        var store = await BusinessAsync("Tienda Con Arqueo", "tienda-con-arqueo");
        await PointOfSaleTests.SellAsync(store, [new { productId = await SampleProductAsync(store), quantity = 1 }], "cash", "10000");
        // The shift's id, version and expected cash cents are read from the JSON that /Turnos
        // embeds in the page.
        var context = JsonDocument.Parse(Regex.Match(await store.GetStringAsync("/Turnos"), "<script id=\"desktop-cash-context\" type=\"application/json\">([^<]+)</script>").Groups[1].Value).RootElement;
        var (shift, expected) = (context.GetProperty("id").GetString()!, context.GetProperty("expectedCashCents").GetInt64());
        // Every close sends the expected total as ClosingAmount in pesos, so only the pieces vary
        // between the two attempts.
        var close = (string pieces) => store.PostFormAsync("/Turnos", new()
        {
            ["ShiftId"] = shift, ["ClosingAmount"] = (expected / 100m).ToString(System.Globalization.CultureInfo.InvariantCulture), ["Note"] = "",
            ["DesktopCashClose"] = "true", ["DesktopExpected"] = expected.ToString(), ["DesktopShiftVersion"] = context.GetProperty("version").GetString()!,
            ["DesktopCountMode"] = "denominations", ["DesktopPieces"] = pieces, ["DesktopCountConfirmed"] = "true"
        }, "/Turnos?handler=Close");

        // A single piece whose value differs from the declared total is refused.
        Assert.Contains("El total no coincide con el conteo de billetes y monedas.", await (await close("{\"B100000\":1}")).TextAsync());
        // The expected cash in bills and coins, largest first.
        var (left, pieces) = (expected, new Dictionary<string, long>());
        // Splits the expected cents greedily from the largest piece down. For example, 1_250_000
        // cents gives one B10000 with 250_000 left, two B1000 with 50_000 left, then one M500 with
        // 0 left.
        foreach (var (key, cents) in new[] { ("B50000", 5_000_000L), ("B10000", 1_000_000L), ("B1000", 100_000L), ("M500", 50_000L), ("M100", 10_000L), ("M50", 5_000L) })
            if (left / cents > 0) (pieces[key], left) = (left / cents, left % cents);
        // The split must come out exact, or the count could not match the total.
        Assert.Equal(0, left);
        Assert.Equal("/Turnos", (await close(JsonSerializer.Serialize(pieces))).Location());
        using var db = server.Database();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT Document FROM DraredorCashCounts WHERE Shift = @s";
        read.Parameters.AddWithValue("@s", shift);
        // The stored count document records the counted cents, a difference of 0, and the
        // denominations mode.
        var count = JsonDocument.Parse((string)read.ExecuteScalar()!).RootElement;
        Assert.Equal((expected, 0, "denominations"), (count.GetProperty("counted").GetInt64(), count.GetProperty("difference").GetInt64(), count.GetProperty("mode").GetString()));
    }

    [Fact]
    public async Task The_diagnostics_report_lists_the_businesses_of_this_machine()
    {
        await BusinessAsync("Tienda Diagnostico", "tienda-diagnostico");
        var report = JsonDocument.Parse(await server.Browser().GetStringAsync("/desktop/api/diagnostics")).RootElement;
        Assert.Equal("local", report.GetProperty("mode").GetString());
        // A business made on this server is labelled as existing only on this machine.
        Assert.Contains(report.GetProperty("businesses").EnumerateArray(), b => b.GetProperty("name").GetString() == "Tienda Diagnostico" && b.GetProperty("label").GetString() == "Solo en este equipo");
    }

    [Fact]
    public async Task Training_signs_in_once_through_its_link_and_refuses_the_blocked_pages()
    {
        using var training = new LocalServer(training: true);
        // The training entry URL carries a token for the "capacitacion" host's import login page.
        var entry = JsonDocument.Parse(await training.Browser().GetStringAsync("/desktop/api/training-entry")).RootElement.GetProperty("url").GetString()!;
        Assert.StartsWith($"http://capacitacion.localhost:{training.Address.Port}/DesktopImportLogin?token=", entry);
        var link = new Uri(entry).PathAndQuery;
        var store = training.Browser("capacitacion");
        Assert.Equal("/PuntoVenta", (await store.GetAsync(link)).Location());
        Assert.Contains("CAPACITACIÓN", await (await store.GetAsync("/PuntoVenta")).TextAsync());
        // A second client using the same link is sent to the login page, so the link signs in only
        // once.
        Assert.Equal("/Account/Login", (await training.Browser("capacitacion").GetAsync(link)).Location());

        foreach (var page in new[] { "/DesktopImport", "/DesktopSync", "/DesktopOnline", "/DesktopNetwork", "/DesktopBackups", "/DesktopRestore" })
            Assert.Equal(HttpStatusCode.Forbidden, (await store.GetAsync(page)).StatusCode);
        Assert.Equal("training", JsonDocument.Parse(await training.Browser().GetStringAsync("/desktop/api/diagnostics")).RootElement.GetProperty("mode").GetString());
    }
}
