/*
 * Builds two Linux network namespaces linked by a veth pair, then runs a main desktop server in
 * one and a joined till in the other. LanHosts is a class fixture shared by every fact here. It
 * creates the namespaces with ip when constructed, configures and restarts the main server once in
 * HostingAsync under a semaphore, and deletes everything in Dispose. A till is either a real
 * LocalServer started in the till namespace, or an HttpClient that opens its sockets inside that
 * namespace, pins the main's certificate by its fingerprint and sends the device headers. All
 * facts share one main server, so each invites a till under its own name.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Draredor.Desktop.Network;
using Xunit;

namespace SistemaPos.Tests;

/// <summary>
/// Two network namespaces joined by a veth pair with private addresses (the main till's also holds
/// a public one), made with `ip` (iproute2; the tests run as root). The main server runs in the
/// first, the joined till in the second; no other address is called.
/// </summary>
public sealed class LanHosts : IDisposable
{
    /// <summary>
    /// This address is put only on the main side, as a single-host /32. The invite test checks it
    /// is never offered.
    /// </summary>
    public const string PublicAddress = "203.0.113.7";
    public const string Slug = "tienda-en-red";
    public string Main { get; }
    public string Till { get; }
    public string MainAddress { get; }
    public LocalServer? MainServer { get; private set; }
    private HttpClient? admin;
    private readonly SemaphoreSlim gate = new(1);

    public LanHosts()
    {
        // Eight hex characters of a new GUID keep the namespace names of concurrent runs apart.
        var id = Guid.NewGuid().ToString("N")[..8];
        (Main, Till) = ("pos-main-" + id, "pos-till-" + id);
        // A random 10.x.y.0/24 network, with each middle octet from 1 to 254 because Next's upper
        // bound is exclusive. The main is .1 and the till .2.
        var net = $"10.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}";
        MainAddress = net + ".1";
        // The commands must run in this order. The namespaces must exist before the veth pair is
        // made, and creating the pair puts its till end straight into the till namespace.
        foreach (var command in new[]
        {
            $"netns add {Main}", $"netns add {Till}", $"-n {Main} link set lo up", $"-n {Till} link set lo up",
            $"-n {Main} link add main0 type veth peer name till0 netns {Till}",
            $"-n {Main} addr add {MainAddress}/24 dev main0", $"-n {Main} addr add {PublicAddress}/32 dev main0",
            $"-n {Till} addr add {net}.2/24 dev till0", $"-n {Main} link set main0 up", $"-n {Till} link set till0 up"
        })
            Ip(command);
    }

    private static void Ip(string arguments)
    {
        // Standard error is read to its end before waiting, so a full pipe cannot block ip.
        // Standard output is not redirected.
        using var ip = Process.Start(new ProcessStartInfo("ip", arguments) { RedirectStandardError = true })!;
        var error = ip.StandardError.ReadToEnd();
        ip.WaitForExit();
        // A non-zero exit fails the test with the command and ip's error text.
        Assert.True(ip.ExitCode == 0, $"ip {arguments}: {error}");
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setns(int fd, int nstype);

    /// <summary>Connects from inside a namespace (setns on a thread of its own; the socket stays in it).</summary>
    public static Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> Connect(string netns) => (context, _) =>
    {
        // Set from inside the thread and read after Join, which orders the writes before the
        // reads.
        Socket? socket = null;
        Exception? error = null;
        // A thread of its own is used because setns changes only the calling thread's namespace.
        // The caller and pool threads are never switched, and this thread ends after the connect.
        var thread = new Thread(() =>
        {
            try
            {
                using var handle = File.OpenHandle("/run/netns/" + netns);
                // A non-zero return means the switch failed. The error number from the call goes
                // into the message.
                if (setns((int)handle.DangerousGetHandle(), 0x40000000) != 0) throw new IOException("setns " + Marshal.GetLastPInvokeError());
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The host must be an IP literal, since no name is resolved inside the namespace.
                // A host name throws, and that error is passed on below.
                socket.Connect(IPAddress.Parse(context.DnsEndPoint.Host), context.DnsEndPoint.Port);
            }
            catch (Exception exception) { error = exception; socket?.Dispose(); }
        });
        thread.Start();
        // Join blocks until the connect ends, so the callback returns an already completed task.
        thread.Join();
        // Any failure inside the thread is rethrown as an HttpRequestException, which the HTTP
        // client reports as a request failure.
        if (error is not null) throw new HttpRequestException(error.Message, error);
        // The stream owns the socket, so disposing the connection closes it.
        return ValueTask.FromResult<Stream>(new NetworkStream(socket!, ownsSocket: true));
    };

    /// <summary>
    /// The main server with a business whose admin turned LAN hosting on at /DesktopNetwork, restarted
    /// as the shell restarts it on the page's restart-network-host message; returns the admin's browser.
    /// </summary>
    public async Task<HttpClient> HostingAsync()
    {
        // The semaphore makes concurrent callers wait. The first one builds the hosting, and the
        // rest get the same admin browser.
        await gate.WaitAsync();
        try
        {
            if (admin is not null) return admin;
            // The main server starts inside the main namespace.
            MainServer = new LocalServer(false, netns: Main);
            var store = await new DesktopServerTests(MainServer).BusinessAsync("Tienda En Red", Slug);
            // LAN hosting is saved as enabled on port 8743. The page then says it takes effect
            // only after a restart.
            Assert.Equal("/DesktopNetwork", (await store.PostFormAsync("/DesktopNetwork", new() { ["enabled"] = "true", ["port"] = "8743" }, "/DesktopNetwork?handler=Save")).Location());
            Assert.Contains("Los cambios se aplican al reiniciar la caja principal.", await (await store.GetAsync("/DesktopNetwork")).TextAsync());
            // The server is stopped and started again on the same data folder and profile, so the
            // saved hosting settings are loaded at start.
            MainServer.Stop();
            MainServer = new LocalServer(false, MainServer.Data, MainServer.Profile, Main);
            admin = MainServer.Browser(Slug);
            // Signing in on the restarted server; the earlier session belonged to the stopped one.
            Assert.Equal("/PuntoVenta", (await AccountTests.SignInAsync(admin, "admin", "secreto1")).Location());
            return admin;
        }
        finally { gate.Release(); }
    }

    /// <summary>Invites a till at /DesktopNetwork on the main's private address; returns the code shown.</summary>
    public async Task<string> InviteAsync(string name, string? address = null)
    {
        // The invite defaults to the main's private address; a test may pass another address.
        var page = await (await (await HostingAsync()).PostFormAsync("/DesktopNetwork", new() { ["name"] = name, ["address"] = address ?? MainAddress }, "/DesktopNetwork?handler=Invite")).TextAsync();
        // The code is the textarea content starting with the invite prefix. When no code is shown,
        // the empty group value is returned, and the public-address test expects that.
        return Regex.Match(page, "<textarea[^>]*>(DRAREDOR1:[^<]+)</textarea>").Groups[1].Value;
    }

    /// <summary>A client in the till's namespace that calls the main's LAN port as a joined till does.</summary>
    public HttpClient TillClient(NetworkConnection connection, string? key = null)
    {
        // Redirects are not followed, so tests see the status codes themselves. Every connection
        // is opened from the till's namespace.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectCallback = Connect(Till) };
        // The main's certificate is accepted only when the hex SHA-256 of its raw data equals the
        // invite's fingerprint, ignoring case. A missing certificate is refused.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null &&
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData())).Equals(connection.Fingerprint, StringComparison.OrdinalIgnoreCase);
        var client = new HttpClient(handler) { BaseAddress = new Uri(connection.BaseUrl) };
        // The device id is sent in hyphenated form. The key defaults to the invite's token, and a
        // test may pass a wrong one instead.
        client.DefaultRequestHeaders.Add("X-Draredor-Device", connection.Device.ToString("D"));
        client.DefaultRequestHeaders.Add("X-Draredor-Device-Key", key ?? connection.Token);
        client.DefaultRequestHeaders.Add("X-Draredor-Client-Port", "5000");
        return client;
    }

    public void Dispose()
    {
        // The main server is disposed before the namespaces it runs in are deleted.
        MainServer?.Dispose();
        foreach (var netns in new[] { Main, Till }) Ip("netns del " + netns);
    }
}

/// <summary>
/// As a class fixture, one LanHosts instance and its namespaces serve every fact in this class.
/// </summary>
public sealed class LanHostingTests(LanHosts lan) : IClassFixture<LanHosts>
{
    [Fact]
    public async Task The_main_till_turns_lan_hosting_on_and_invites_a_till_that_it_then_answers()
    {
        await lan.HostingAsync();
        var report = JsonDocument.Parse(await lan.MainServer!.Browser().GetStringAsync("/desktop/api/diagnostics")).RootElement;
        // The main's diagnostics report it as the primary, with LAN hosting on at port 8743.
        Assert.Equal(("primary", true, 8743), (report.GetProperty("mode").GetString(), report.GetProperty("lanEnabled").GetBoolean(), report.GetProperty("lanPort").GetInt32()));

        var connection = NetworkConnection.Parse(await lan.InviteAsync("Caja 2"));
        // The invite code carries the main's private address, the saved port and the business
        // slug.
        Assert.Equal((lan.MainAddress, 8743, LanHosts.Slug), (connection.Host, connection.Port, connection.Slug));
        using var till = lan.TillClient(connection);
        var ready = await till.GetAsync("/desktop/network/ready");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        // The ready endpoint answers the till with protocol 1.
        Assert.Equal(1, JsonDocument.Parse(await ready.Content.ReadAsStringAsync()).RootElement.GetProperty("protocol").GetInt32());
        // The invited till is listed by name on the main's network page.
        Assert.Contains("<strong>Caja 2</strong>", await (await lan.HostingAsync()).GetStringAsync("/DesktopNetwork"));
    }

    [Fact]
    public async Task A_joined_till_signs_in_and_sells_on_the_main_business_and_the_sale_is_in_the_main_database()
    {
        var data = Directory.CreateTempSubdirectory("pos-desktop-").FullName;
        // Saving the invite into the new data folder makes the LocalServer started there run as a
        // joined till.
        NetworkConnection.Parse(await lan.InviteAsync("Caja 3")).Save(data);
        using var second = new LocalServer(false, data, netns: lan.Till);
        var store = second.Browser(LanHosts.Slug);
        Assert.Equal("/PuntoVenta", (await AccountTests.SignInAsync(store, "admin", "secreto1")).Location());
        var sold = await PointOfSaleTests.SellAsync(store, [new { productId = await DesktopServerTests.SampleProductAsync(store), quantity = 1 }], "cash", "10000");
        // The sale id is the number after receiptId= in the redirect.
        var sale = int.Parse(sold.Location().Split("receiptId=")[1]);
        // The main one answers for the till's own address.
        Assert.Contains($"href=\"http://{LanHosts.Slug}.localhost:{second.Address.Port}/\"", await store.GetStringAsync("/Configuracion/Sedes"));

        using (var main = lan.MainServer!.Database())
        using (var read = main.CreateCommand())
        {
            read.CommandText = "SELECT COUNT(*) FROM Sales WHERE Id = @id";
            read.Parameters.AddWithValue("@id", sale);
            // The sale was stored in the main server's database.
            Assert.Equal(1L, read.ExecuteScalar());
        }
        using (var own = second.Database())
        using (var read = own.CreateCommand())
        {
            read.CommandText = "SELECT COUNT(*) FROM Tenants";
            // The till's own database holds no business, since it works on the main's.
            Assert.Equal(0L, read.ExecuteScalar());
        }
        // Each forwarded request left the till's pending tasks when the main one answered.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(data, "DeviceTasks")));
    }

    [Fact]
    public async Task A_revoked_till_is_refused()
    {
        var connection = NetworkConnection.Parse(await lan.InviteAsync("Caja 4"));
        using var till = lan.TillClient(connection);
        Assert.Equal(HttpStatusCode.OK, (await till.GetAsync("/desktop/network/ready")).StatusCode);

        var admin = await lan.HostingAsync();
        // Finds the first revoke form after the entry for this till. The lazy match stops at that
        // entry's own form action.
        var revoke = Regex.Match(await admin.GetStringAsync("/DesktopNetwork"), "Caja 4</strong>[\\s\\S]*?action=\"([^\"]*handler=Revoke[^\"]*)\"").Groups[1].Value;
        // The action is HTML-decoded so encoded ampersands in the query become real ones before
        // posting.
        Assert.Equal("/DesktopNetwork", (await admin.PostFormAsync("/DesktopNetwork", [], WebUtility.HtmlDecode(revoke))).Location());
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync("/desktop/network/ready")).StatusCode);
        // After revoking, both the ready check and ordinary pages answer 403 Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync("/PuntoVenta")).StatusCode);
    }

    [Fact]
    public async Task A_request_with_a_wrong_device_key_is_refused()
    {
        var connection = NetworkConnection.Parse(await lan.InviteAsync("Caja 5"));
        // The token reversed serves as a wrong key for a device the main does know.
        using var wrong = lan.TillClient(connection, new string(connection.Token.Reverse().ToArray()));
        Assert.Equal(HttpStatusCode.Forbidden, (await wrong.GetAsync("/desktop/network/ready")).StatusCode);
        // Even the sign-in page is refused with a wrong key, while the right key below reaches it.
        Assert.Equal(HttpStatusCode.Forbidden, (await wrong.GetAsync("/Account/Login")).StatusCode);
        using var right = lan.TillClient(connection);
        Assert.Equal(HttpStatusCode.OK, (await right.GetAsync("/Account/Login")).StatusCode);
    }

    [Fact]
    public async Task A_till_reaches_only_its_own_business_and_not_the_equipment_pages()
    {
        var connection = NetworkConnection.Parse(await lan.InviteAsync("Caja 6"));
        // A second business is created on the main after the invite. The till must still see only
        // the business it was invited to.
        await new DesktopServerTests(lan.MainServer!).BusinessAsync("Otra Tienda En Red", "otra-tienda-en-red");
        using var till = lan.TillClient(connection);
        var report = JsonDocument.Parse(await till.GetStringAsync("/desktop/network/diagnostics")).RootElement;
        Assert.Equal(new[] { "Tienda En Red" }, report.GetProperty("businesses").EnumerateArray().Select(b => b.GetProperty("name").GetString()!));
        // Pages about the equipment itself, and the main's diagnostics, are refused to a till.
        foreach (var page in new[] { "/DesktopNetwork", "/DesktopBackups", "/Desktop", "/desktop/api/diagnostics" })
            Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync(page)).StatusCode);
    }

    [Fact]
    public async Task An_invite_for_a_public_address_is_refused()
    {
        var admin = await lan.HostingAsync();
        var page = await admin.GetStringAsync("/DesktopNetwork");
        // The invite form offers the main's private address as an option, and never the public
        // one.
        Assert.Contains($"<option value=\"{lan.MainAddress}\">", page);
        Assert.DoesNotContain(LanHosts.PublicAddress, page);
        // Inviting on the public address shows no code, so the extracted code is empty.
        Assert.Equal("", await lan.InviteAsync("Caja Publica", LanHosts.PublicAddress));
        page = await (await admin.GetAsync("/DesktopNetwork")).TextAsync();
        Assert.Contains("Escribe un nombre y selecciona una dirección de este equipo.", page);
        // The refused invite adds no till under that name.
        Assert.DoesNotContain("Caja Publica", page);
    }
}
