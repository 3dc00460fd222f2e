using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Draredor.Sync;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SistemaPos.Web.Tenancy;
using Xunit;

namespace SistemaPos.Tests;

/// <summary>The cloud stand-in (stubs/DraredorCloud) as a child process on its own data folder.</summary>
public sealed class CloudStandIn : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary folder. The child process receives it through an
    /// environment variable, and Dispose deletes it.
    /// </summary>
    private readonly string data = Directory.CreateTempSubdirectory("pos-cloud-").FullName;
    private readonly Process process;
    public string Endpoint { get; }
    public string Certificate => Path.Combine(data, "cloud.pem");

    /// <param name="delay">Milliseconds each sync waits before answering (a slow network).</param>
    public CloudStandIn(int delay = 0)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "SistemaPos.sln"))) root = root.Parent!;
        var start = new ProcessStartInfo(Path.Combine(root.FullName, "stubs", "DraredorCloud", "bin", output.Parent!.Name, output.Name,
            "Draredor.Cloud" + (OperatingSystem.IsWindows() ? ".exe" : ""))) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.Environment["DRAREDOR_CLOUD_DATA"] = data;
        start.Environment["DRAREDOR_CLOUD_DELAY"] = delay.ToString();
        process = Process.Start(start)!;
        // Blocks until the child writes its first line. If standard output closes first, the child
        // has exited, and its standard error becomes the exception message.
        var ready = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The cloud did not start: " + process.StandardError.ReadToEnd());
        // Standard error is drained in the background and discarded, so a full redirected pipe
        // cannot stall the child.
        _ = process.StandardError.ReadToEndAsync();
        // Everything after the ready prefix on the first line is taken as the endpoint.
        Endpoint = ready["DRAREDOR_CLOUD_READY=".Length..];
    }

    /// <summary>The rows the cloud holds for a business, by entity.</summary>
    public List<SyncRow> Rows(string entity)
    {
        // Pooling=False keeps no pooled handle on the database file once the connection is
        // disposed, so Dispose can delete the folder.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(data, "cloud.db")};Pooling=False");
        connection.Open();
        using var read = connection.CreateCommand();
        // Reads every stored state document, one per business. Rows from all businesses are
        // merged, then filtered by entity.
        read.CommandText = "SELECT Document FROM DraredorSyncState";
        using var reader = read.ExecuteReader();
        var rows = new List<SyncRow>();
        while (reader.Read()) rows.AddRange(SyncJson.Read<ReplicaState>(reader.GetString(0)).Maps.Values.Select(map => map.Baseline!).Where(row => row.Entity == entity));
        return rows;
    }

    /// <summary>
    /// Number of receipt rows in the cloud. Tests compare it before and after an action to see
    /// whether a batch was accepted.
    /// </summary>
    public int Receipts()
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(data, "cloud.db")};Pooling=False");
        connection.Open();
        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM DraredorSyncReceipts";
        return Convert.ToInt32(count.ExecuteScalar());
    }

    /// <summary>
    /// Searches the photo folder and all its subfolders for a file with exactly this name.
    /// Enumeration throws if the photo folder does not exist yet.
    /// </summary>
    public bool HasPhoto(string name) => Directory.EnumerateFiles(Path.Combine(data, "sync-photos"), name, SearchOption.AllDirectories).Any();

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. Waiting for exit releases the child's open files
        // before the folder is deleted.
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
        process.Dispose();
        // If files are still locked, the IOException is swallowed and the folder is left behind.
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}

public sealed class DesktopSyncTests
{
    // A 1×1 PNG.
    private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D49444154789C6360F8CF000000030101005C1D5C2E0000000049454E44AE426082");

    /// <summary>Polls until the check holds (the desktop syncs on its own schedule).</summary>
    private static async Task Until(Func<Task<bool>> check, string what)
    {
        // The check runs at once and then every 500 ms until a 90-second deadline. That allows
        // about 180 tries.
        for (var stop = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < stop; await Task.Delay(500))
            if (await check()) return;
        // Assert.Fail throws, so reaching this line ends the test with the description of what
        // never happened.
        Assert.Fail("Timed out waiting for " + what);
    }

    /// <summary>
    /// Parses the whole response body and returns its root element.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpClient browser, string path) =>
        JsonDocument.Parse(await browser.GetStringAsync(path)).RootElement;

    /// <summary>
    /// Reads the stock straight from the server's database rather than through a page. If no
    /// product has the code, ExecuteScalar gives null, which Convert.ToInt32 turns into 0.
    /// </summary>
    private static int Stock(LocalServer server, string code)
    {
        using var db = server.Database();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT Stock FROM Products WHERE Code = @c";
        read.Parameters.AddWithValue("@c", code);
        return Convert.ToInt32(read.ExecuteScalar());
    }

    /// <summary>Edits a product on its page (name, and a photo when given), as the owner does.</summary>
    private static async Task<HttpResponseMessage> EditProductAsync(HttpClient store, int id, string name, byte[]? photo = null)
    {
        // The edit page is fetched first so the post carries the Version, Code and Price the page
        // currently shows.
        var page = await store.GetStringAsync($"/Productos/Editar?id={id}");
        // Matches an input whose name attribute comes either before or after its value attribute,
        // and takes whichever group matched. For example, name="Input.Code" followed by
        // value="PRUEBA-001" yields PRUEBA-001 through group 1.
        string Field(string field) => WebUtility.HtmlDecode(Regex.Match(page, $"name=\"Input.{field}\"[^>]*value=\"([^\"]*)\"|value=\"([^\"]*)\"[^>]*name=\"Input.{field}\"") is var m && m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        // The category is the first option marked selected. If none is marked, an empty value is
        // posted.
        var category = Regex.Match(page, "<option value=\"(\\d+)\" selected=\"selected\"").Groups[1].Value;
        // TrackStock and Active are always posted as true, and AddStock as 0, so the edit leaves
        // stock as it was. The file part is added only when a photo is given.
        return await store.PostMultipartAsync($"/Productos/Editar?id={id}", new()
        {
            ["Input.Id"] = id.ToString(), ["Input.Version"] = Field("Version"), ["Input.Code"] = Field("Code"), ["Input.Name"] = name,
            ["Input.CategoryId"] = category, ["Input.Price"] = Field("Price"), ["Input.TrackStock"] = "true", ["Input.Active"] = "true", ["Input.AddStock"] = "0"
        }, photo is null ? [] : [("Photo", "foto.png", photo)]);
    }

    /// <summary>A business on the first desktop with a photo on its first sample product, taken online.</summary>
    private static async Task<HttpClient> OnlineBusinessAsync(LocalServer server, CloudStandIn cloud, string name, string slug)
    {
        // Creates the business on the desktop through the shared helper. The helper signs in the
        // owner with the password secreto1 that the imports below use.
        var store = await new DesktopServerTests(server).BusinessAsync(name, slug);
        // A redirect to /Inventario shows the edit was saved. Product 1 is renamed and given the
        // PNG.
        Assert.Equal("/Inventario", (await EditProductAsync(store, 1, "Arroz 500 g · Prueba", Png)).Location());
        // Turning online on redirects back to the page; the change of state itself is awaited
        // below.
        Assert.Equal("/DesktopOnline", (await store.PostFormAsync("/DesktopOnline", [], "/DesktopOnline?handler=Enable")).Location());
        // The status handler reports state "online" only once the business is linked. This wait
        // makes the cloud's rows and photo available to the callers.
        await Until(async () => (await JsonAsync(store, "/DesktopOnline?handler=Status")).GetProperty("state").GetString() == "online", "the business to be online");
        return store;
    }

    /// <summary>The second desktop imports the business and its owner signs in through the import's link.</summary>
    private static async Task<HttpClient> ImportAsync(LocalServer server, string slug, string password)
    {
        // The picker browser is not bound to a business, because the import page is reached before
        // the business exists on this server.
        var picker = server.Browser();
        Assert.Equal("/DesktopImport", (await picker.PostFormAsync("/DesktopImport", new()
        { ["Slug"] = slug, ["Username"] = "admin", ["Password"] = password, ["Synchronize"] = "true" })).Location());
        JsonElement status = default;
        // The assignment inside the check keeps the last status read, so its fields can be used
        // once progress turns false.
        await Until(async () => !(status = await JsonAsync(picker, "/DesktopImport?handler=Status")).GetProperty("progress").GetBoolean(), "the import");
        // A failed import surfaces its message as an exception. The wrong-password test asserts on
        // that text.
        if (!status.GetProperty("completed").GetBoolean()) throw new InvalidOperationException(status.GetProperty("message").GetString());
        var store = server.Browser(slug);
        // openUrl is absolute, so only its path and query are requested on the business's own
        // browser. The redirect to /PuntoVenta shows the owner is signed in.
        Assert.Equal("/PuntoVenta", (await store.GetAsync(new Uri(status.GetProperty("openUrl").GetString()!).PathAndQuery)).Location());
        return store;
    }

    /// <summary>
    /// Sells the given quantity of product 2 for cash, with a fresh RequestId on each call. The
    /// received amount of 100000 covers the sale.
    /// </summary>
    private static async Task<HttpResponseMessage> SellAsync(HttpClient store, int quantity)
    {
        // An imported business has its tax settings' version: the till posts the one it shows.
        var version = Regex.Match(await store.GetStringAsync("/PuntoVenta"), "name=\"SettingsVersion\" value=\"([^\"]+)\"").Groups[1].Value;
        return await store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(new[] { new { productId = 2, quantity } }), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = version, ["PaymentMethod"] = "cash", ["Received"] = "100000", ["PaymentPartsJson"] = "[]"
        });
    }

    [Fact]
    public async Task A_business_taken_online_sends_its_rows_and_product_photo_to_the_cloud_and_goes_back_to_local()
    {
        using var cloud = new CloudStandIn();
        using var server = new LocalServer(false, cloud: cloud);
        var store = await OnlineBusinessAsync(server, cloud, "Tienda En Linea", "tienda-en-linea");

        // The tenant row carries the business name given at creation.
        Assert.Contains(cloud.Rows("Tenant"), row => row.Values["Name"].GetString() == "Tienda En Linea");
        // Single requires exactly one cloud product row with this code, the product renamed with a
        // photo.
        var rice = cloud.Rows("Product").Single(row => row.Values["Code"].GetString() == "PRUEBA-001");
        // The row's PhotoFileName must match a file the cloud stored among its sync photos.
        Assert.True(cloud.HasPhoto(rice.Values["PhotoFileName"].GetString()!));
        Assert.Contains("Online", await (await store.GetAsync("/DesktopOnline")).TextAsync());

        // After turning online off, the status state must read "local" straight away, without
        // polling.
        Assert.Equal("/DesktopOnline", (await store.PostFormAsync("/DesktopOnline", [], "/DesktopOnline?handler=Disable")).Location());
        Assert.Equal("local", (await JsonAsync(store, "/DesktopOnline?handler=Status")).GetProperty("state").GetString());
    }

    [Fact]
    public async Task Another_desktop_imports_the_business_with_its_products_and_photo_only_with_the_owners_password()
    {
        using var cloud = new CloudStandIn();
        using var first = new LocalServer(false, cloud: cloud);
        using var second = new LocalServer(false, cloud: cloud);
        await OnlineBusinessAsync(first, cloud, "Tienda Importada", "tienda-importada");

        // A wrong password makes ImportAsync throw with the import's own message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ImportAsync(second, "tienda-importada", "otraclave"));
        Assert.Equal("Revisa el negocio, tu usuario y contraseña. Necesitas un administrador activo.", refused.Message);
        // The refused import must leave no trace of the business on the second desktop's home
        // page.
        Assert.DoesNotContain("Tienda Importada", await second.Browser().GetStringAsync("/Desktop"));

        var store = await ImportAsync(second, "tienda-importada", "secreto1");
        var inventory = await (await store.GetAsync("/Inventario")).TextAsync();
        // All four sample products, including the one renamed online, must be in the imported
        // inventory.
        foreach (var product in new[] { "Arroz 500 g · Prueba", "Leche 1 litro · Prueba", "Agua mineral · Prueba", "Galletas · Prueba" })
            Assert.Contains(product, inventory);
        var photo = await store.GetAsync("/Productos/Foto?id=1");
        // The photo served by the second desktop must equal the uploaded bytes exactly.
        Assert.Equal(Png, await photo.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_sale_on_each_desktop_reaches_the_other_with_the_stock_of_both()
    {
        using var cloud = new CloudStandIn();
        using var first = new LocalServer(false, cloud: cloud);
        using var second = new LocalServer(false, cloud: cloud);
        var one = await OnlineBusinessAsync(first, cloud, "Tienda Compartida", "tienda-compartida");
        var two = await ImportAsync(second, "tienda-compartida", "secreto1");
        // The second desktop is also taken online, so it syncs on its own without being asked.
        Assert.Equal("/DesktopOnline", (await two.PostFormAsync("/DesktopOnline", [], "/DesktopOnline?handler=Enable")).Location());

        // Selling 3 on the first desktop takes product 2 to 17 on both. Selling 2 on the second
        // then takes it to 15 on both.
        Assert.StartsWith("/PuntoVenta?receiptId=", (await SellAsync(one, 3)).Location());
        await Until(() => Task.FromResult(Stock(second, "PRUEBA-002") == 17), "the first sale on the second desktop");
        Assert.StartsWith("/PuntoVenta?receiptId=", (await SellAsync(two, 2)).Location());
        await Until(() => Task.FromResult(Stock(first, "PRUEBA-002") == 15), "the second sale on the first desktop");
        Assert.Equal(15, Stock(second, "PRUEBA-002"));
        foreach (var store in new[] { one, two })
            Assert.Equal(2, Regex.Matches(await store.GetStringAsync("/Ventas"), "/Ventas/Detalle\\?id=\\d+").Select(m => m.Value).Distinct().Count());
    }

    [Fact]
    public async Task A_sale_on_each_desktop_before_either_syncs_keeps_both_sales_and_their_stock()
    {
        using var cloud = new CloudStandIn();
        using var first = new LocalServer(false, cloud: cloud);
        using var second = new LocalServer(false, cloud: cloud);
        var one = await OnlineBusinessAsync(first, cloud, "Tienda Paralela", "tienda-paralela");
        var two = await ImportAsync(second, "tienda-paralela", "secreto1");
        // The second desktop syncs only when asked, so each sells before either has the other's sale.
        Assert.Equal("/DesktopSync", (await two.PostFormAsync("/DesktopSync", new()
        {
            ["Settings.Enabled"] = "true", ["Settings.CloudSlug"] = "tienda-paralela", ["Settings.Mode"] = "manual", ["Settings.IntervalSeconds"] = "3600",
            ["Settings.DailyTime"] = "22:00", ["Settings.Pause"] = "background", ["Settings.LargeMegabytes"] = "10"
        }, "/DesktopSync?handler=Save")).Location());
        // Both sales are made before the second desktop's first sync, so each desktop starts from
        // a stock that lacks the other's sale.
        Assert.StartsWith("/PuntoVenta?receiptId=", (await SellAsync(two, 2)).Location());
        Assert.StartsWith("/PuntoVenta?receiptId=", (await SellAsync(one, 3)).Location());
        // The first desktop syncs on its schedule. Once its sale is in the cloud, the second
        // desktop's sync must merge against it.
        await Until(() => Task.FromResult(cloud.Rows("Sale").Count == 1), "the first sale in the cloud");

        // The manual sync is started explicitly, because the saved settings never start one on
        // their own.
        await two.PostFormAsync("/DesktopSync", [], "/DesktopSync?handler=Now");
        // The wait also ends if a conflict is reported. In that case the next check fails on the
        // page's message instead of waiting out the timeout.
        await Until(async () => Stock(second, "PRUEBA-002") == 15 || (await JsonAsync(two, "/DesktopSync?handler=Status")).GetProperty("conflict").GetBoolean(), "the second desktop's sync");
        Assert.DoesNotContain("El registro nuevo ya existe con otros datos.", await (await two.GetAsync("/DesktopSync")).TextAsync());
        await Until(() => Task.FromResult(Stock(first, "PRUEBA-002") == 15), "the second sale on the first desktop");
        Assert.Equal(15, Stock(second, "PRUEBA-002"));
        // The cloud must hold both sales and both sale lines, none of them marked deleted.
        Assert.Equal((2, 2), (cloud.Rows("Sale").Count(row => !row.Deleted), cloud.Rows("SaleLine").Count(row => !row.Deleted)));
        foreach (var server in new[] { first, second })
        {
            using var db = server.Database();
            using var count = db.CreateCommand();
            // Both counts come back in one row as 64-bit integers, which is why the expected
            // values are longs.
            count.CommandText = "SELECT (SELECT COUNT(*) FROM Sales), (SELECT COUNT(*) FROM SaleLine)";
            using var read = count.ExecuteReader();
            Assert.True(read.Read());
            Assert.Equal((2L, 2L), (read.GetInt64(0), read.GetInt64(1)));
        }
    }

    [Fact]
    public async Task A_name_changed_on_both_desktops_is_a_conflict_that_the_sync_page_resolves()
    {
        using var cloud = new CloudStandIn();
        using var first = new LocalServer(false, cloud: cloud);
        using var second = new LocalServer(false, cloud: cloud);
        var one = await OnlineBusinessAsync(first, cloud, "Tienda En Conflicto", "tienda-en-conflicto");
        var two = await ImportAsync(second, "tienda-en-conflicto", "secreto1");
        // The second desktop syncs only when asked, so both names are written before either meets the other.
        Assert.Equal("/DesktopSync", (await two.PostFormAsync("/DesktopSync", new()
        {
            ["Settings.Enabled"] = "true", ["Settings.CloudSlug"] = "tienda-en-conflicto", ["Settings.Mode"] = "manual", ["Settings.IntervalSeconds"] = "3600",
            ["Settings.DailyTime"] = "22:00", ["Settings.Pause"] = "background", ["Settings.LargeMegabytes"] = "10"
        }, "/DesktopSync?handler=Save")).Location());

        // The second desktop's rename stays local, since that desktop syncs only when asked.
        await EditProductAsync(two, 4, "Galletas de avena");
        await EditProductAsync(one, 4, "Galletas de coco");
        // The first desktop's rename reaches the cloud on its own schedule, before the second
        // desktop syncs.
        await Until(() => Task.FromResult(cloud.Rows("Product").Any(row => row.Values["Name"].GetString() == "Galletas de coco")), "the first name in the cloud");
        await two.PostFormAsync("/DesktopSync", [], "/DesktopSync?handler=Now");
        // The second desktop's sync now meets two different names for the same product and reports
        // a conflict.
        await Until(async () => (await JsonAsync(two, "/DesktopSync?handler=Status")).GetProperty("conflict").GetBoolean(), "the conflict");
        var page = await (await two.GetAsync("/DesktopSync")).TextAsync();
        Assert.Contains("Ambos lados cambiaron Name.", page);

        // Resolving with preference "current" keeps the second desktop's name. The waits below
        // check that name reaches the cloud and the first desktop.
        Assert.Equal("/DesktopSync", (await two.PostFormAsync("/DesktopSync", new() { ["preference"] = "current" }, "/DesktopSync?handler=Resolve")).Location());
        await Until(() => Task.FromResult(cloud.Rows("Product").Any(row => row.Values["Name"].GetString() == "Galletas de avena")), "the kept name in the cloud");
        await Until(async () => (await one.GetStringAsync("/Inventario")).Contains("Galletas de avena"), "the kept name on the first desktop");
        // After resolving, the conflict flag must be cleared.
        Assert.False((await JsonAsync(two, "/DesktopSync?handler=Status")).GetProperty("conflict").GetBoolean());
    }

    [Fact]
    public async Task The_sync_centre_lists_each_business_and_retries_only_a_linked_one()
    {
        using var cloud = new CloudStandIn();
        using var server = new LocalServer(false, cloud: cloud);
        await OnlineBusinessAsync(server, cloud, "Tienda Centro", "tienda-centro");
        await new DesktopServerTests(server).BusinessAsync("Tienda Aislada", "tienda-aislada");
        var center = server.Browser();
        // Businesses are keyed by name. Two businesses with the same name would make ToDictionary
        // throw.
        var businesses = (await JsonAsync(center, "/DesktopSyncCenter?handler=Status")).EnumerateArray().ToDictionary(b => b.GetProperty("name").GetString()!);
        // A business never linked to the cloud is labelled as local only, and cannot be retried.
        Assert.Equal(("Solo en este equipo", false), (businesses["Tienda Aislada"].GetProperty("label").GetString(), businesses["Tienda Aislada"].GetProperty("canRetry").GetBoolean()));
        var linked = businesses["Tienda Centro"];
        Assert.Equal("Online", linked.GetProperty("mode").GetString());
        // The receipt count before the retry, so a later increase shows a new batch was accepted.
        var before = cloud.Receipts();

        // The retry is addressed by the business id the status list reports.
        var retried = await center.PostFormAsync("/DesktopSyncCenter", [], $"/DesktopSyncCenter?handler=Retry&id={linked.GetProperty("id").GetString()}");
        Assert.Contains("Sincronización solicitada.", await (await center.GetAsync(retried.Location())).TextAsync());
        // A retried batch reaching the cloud adds at least one receipt.
        await Until(() => Task.FromResult(cloud.Receipts() > before), "the retried batch");
        // Retrying the unlinked business is refused with a message asking to set up its sync
        // first.
        var refused = await center.PostFormAsync("/DesktopSyncCenter", [], $"/DesktopSyncCenter?handler=Retry&id={businesses["Tienda Aislada"].GetProperty("id").GetString()}");
        Assert.Contains("Configura primero la sincronización de este negocio.", await (await center.GetAsync(refused.Location())).TextAsync());
    }

    [Fact]
    public async Task Cancel_stops_a_running_sync_and_keeps_its_batch()
    {
        using var cloud = new CloudStandIn(delay: 60_000);
        using var server = new LocalServer(false, cloud: cloud);
        var store = await new DesktopServerTests(server).BusinessAsync("Tienda Lenta", "tienda-lenta");
        // Saves manual sync settings for this business, which was never taken online, so a sync
        // runs only when started below.
        await store.PostFormAsync("/DesktopSync", new()
        {
            ["Settings.Enabled"] = "true", ["Settings.CloudSlug"] = "tienda-lenta", ["Settings.Mode"] = "manual", ["Settings.IntervalSeconds"] = "3600",
            ["Settings.DailyTime"] = "22:00", ["Settings.Pause"] = "background", ["Settings.LargeMegabytes"] = "10"
        }, "/DesktopSync?handler=Save");
        await store.PostFormAsync("/DesktopSync", [], "/DesktopSync?handler=Now");
        // While a batch is out, the pages wait for it; the status and cancel addresses do not.
        await Until(async () => (await server.Browser().GetStringAsync("/desktop/api/sync-status")).Contains("\"uploading\""), "the batch to be sent");
        // The cancel address answers 204 No Content right away, even while the batch is out.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Browser().PostAsync("/desktop/api/sync-cancel", null)).StatusCode);
        await Until(async () => (await server.Browser().GetStringAsync("/desktop/api/sync-status")).Contains("\"ready\""), "the sync to stop");
        var status = await JsonAsync(store, "/DesktopSync?handler=Status");
        // A cancelled sync is not running and leaves no last-success time, seen as a JSON null.
        Assert.Equal((false, JsonValueKind.Null), (status.GetProperty("running").GetBoolean(), status.GetProperty("lastSuccess").ValueKind));
        // The cancelled attempt ends as an interrupted one, with its retry time saved.
        Assert.Equal("Sincronización interrumpida; el lote sigue guardado.", status.GetProperty("error").GetString());
        // The cloud accepted nothing, because the delayed answer never came back.
        Assert.Equal(0, cloud.Receipts());
        using var db = server.Database();
        using var read = db.CreateCommand();
        // ExecuteScalar reads only the first document. This server holds just one business.
        read.CommandText = "SELECT Document FROM DraredorSyncState";
        // The batch stays saved, to be sent again unchanged on the next attempt.
        Assert.True(SyncJson.Read<ReplicaState>((string)read.ExecuteScalar()!).Meta.ContainsKey("pending"));
    }

    [Fact]
    public async Task The_replica_codec_captures_a_business_and_applies_an_edit_and_a_deletion_back()
    {
        // WebStart is used here in place of a desktop server, and the codec is built directly on
        // its database context.
        using var web = new WebStart();
        // Builds a store with two products, one with code CAF and one with code PAN, then sells 2
        // of the CAF product.
        var (store, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, "replica-ida-vuelta");
        await PointOfSaleTests.SellAsync(store, [new { productId = coffee, quantity = 2 }], "cash", "15000");
        await using var scope = web.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<SistemaPos.Web.Data.PosDbContext>();
        var tenant = await db.Tenants.IgnoreQueryFilters().SingleAsync(t => t.Slug == "replica-ida-vuelta");
        // The tenant is resolved on the scope first, so the context's queries see this business's
        // rows.
        scope.ServiceProvider.GetRequiredService<TenantContext>().Resolve(tenant);
        var codec = new ReplicaCodec(db);
        // The replica state names only the tenant and its organization, so capture starts with no
        // earlier maps.
        var state = new ReplicaState { Tenant = tenant.Id, Organization = tenant.OrganizationId };
        var captured = await codec.CaptureAsync(state);
        SyncRow Product(ReplicaSnapshot snapshot, string code) => snapshot.Rows.Values.Single(row => row.Entity == "Product" && row.Values["Code"].GetString() == code);
        var sold = Product(captured, "CAF");
        // The captured stock is 8 after the sale of 2, so the product started at 10.
        Assert.Equal(8, sold.Values["Stock"].GetInt32());
        // Sale lines point at their product through a reference to the product row's sync id.
        Assert.Contains(captured.Rows.Values, row => row.Entity == "SaleLine" && row.References["ProductId"].Row == sold.Id);

        // The with expression plus a new dictionary leaves the captured row untouched. Only Name
        // and Stock change in the copy.
        var edited = sold with { Values = new(sold.Values) { ["Name"] = SyncJson.Value("Café de origen", typeof(string)), ["Stock"] = SyncJson.Value(5, typeof(int)) } };
        // Applies two rows against the captured snapshot as baseline: the edited product, and the
        // product with code PAN marked deleted.
        await codec.ApplyAsync(state, captured, [edited, Product(captured, "PAN") with { Deleted = true }]);
        var again = await codec.CaptureAsync(state);
        // Capturing again must give the edited row's hash, showing the edit round-trips through
        // the database.
        Assert.Equal(edited.Hash, again.Rows[sold.Id].Hash);
        // The deleted product is still captured, now as a row flagged as deleted.
        Assert.True(again.Rows[Product(captured, "PAN").Id].Deleted);
        // Rows other than products must hash exactly as before. This includes the sale and its
        // line that point at the edited product.
        Assert.All(captured.Rows.Where(pair => pair.Value.Entity != "Product"), pair => Assert.Equal(pair.Value.Hash, again.Rows[pair.Key].Hash));
        var product = await db.Products.AsNoTracking().SingleAsync(p => p.Id == coffee);
        Assert.Equal(("Café de origen", 5), (product.Name, product.Stock));
        // The deletion removes the product's row from the database.
        Assert.False(await db.Products.AnyAsync(p => p.Id == bread));
    }
}
