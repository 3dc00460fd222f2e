/*
 * Drives home delivery through the web app's pages and checks the results in its database.
 * StoreWithZoneAsync turns delivery on and adds one zone. SellWithDeliveryAsync and CourierAsync
 * post the point-of-sale and courier forms. BoardAsync posts a board action for the store's single
 * DeliveryJob. It re-reads that job before each post, so the version it sends reflects every
 * earlier change. Each test makes its own WebStart and store slug, so no two tests share zones,
 * jobs or payments.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class DeliveryTests
{
    /// <summary>A store with delivery on and a zone "Norte" (fee 5.000, courier fee 2.000).</summary>
    private static async Task<(HttpClient Store, int Coffee, DeliveryZone Zone)> StoreWithZoneAsync(WebStart web, string slug)
    {
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, slug);
        // The settings form must be posted back with the version it was rendered with. The regex
        // takes the hidden Input.Version value from the page, and Groups[1].Value is an empty
        // string when the field is missing.
        var version = Regex.Match(await store.GetStringAsync("/Configuracion/Domicilios"), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        // BasePrice is sent but never asserted here; the tests check only the zone fee of 5000.
        await store.PostFormAsync("/Configuracion/Domicilios", new() { ["Input.Version"] = version, ["Input.Enabled"] = "true", ["Input.BasePrice"] = "4000" });
        // An empty Guid as id asks for a new zone rather than an edit of an existing one.
        await store.PostFormAsync("/Domicilios/Zonas", new() { ["id"] = Guid.Empty.ToString(), ["name"] = "Norte", ["fee"] = "5000", ["courierFee"] = "2000", ["active"] = "true" }, "/Domicilios/Zonas?handler=Zone");
        DeliveryZone zone = null!;
        // The read bypasses the context's global query filters, and SingleAsync throws unless
        // exactly one zone is named "Norte".
        await web.RunAsync(async db => zone = await db.DeliveryZones.IgnoreQueryFilters().SingleAsync(z => z.Name == "Norte"));
        return (store, coffee, zone);
    }

    /// <summary>
    /// Each sale reloads /PuntoVenta to get the current SettingsVersion, uses a new RequestId, and
    /// pays cash with 0 received. The customer pays on delivery (ContraEntrega), which is why a
    /// later Collect step is needed.
    /// </summary>
    private static async Task<HttpResponseMessage> SellWithDeliveryAsync(HttpClient store, int product, Guid zone, Guid zoneVersion) =>
        await store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(new[] { new { productId = product, quantity = 1 } }), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Regex.Match(await store.GetStringAsync("/PuntoVenta"), "name=\"SettingsVersion\" value=\"([^\"]+)\"").Groups[1].Value, ["PaymentMethod"] = "cash", ["Received"] = "0", ["PaymentPartsJson"] = "[]", ["IsDelivery"] = "true",
            ["DeliveryJson"] = JsonSerializer.Serialize(new { zoneId = zone, zoneVersion, name = "Luisa Gómez", phone = "3109876543", address = "Cra 7 # 45-10", instructions = "Timbre 2", collectionMode = "ContraEntrega" })
        });

    private static Task<HttpResponseMessage> CourierAsync(HttpClient store, string name, string payKind, string rate, string username) =>
        store.PostFormAsync("/Domicilios/Repartidores", new() { ["id"] = Guid.Empty.ToString(), ["name"] = name, ["phone"] = "3001112233", ["payKind"] = payKind, ["rate"] = rate, ["active"] = "true", ["username"] = username, ["password"] = "clave1" }, "/Domicilios/Repartidores?handler=Courier");

    /// <summary>
    /// SingleAsync assumes the store has exactly one delivery job. Sale is loaded eagerly so that
    /// job.Sale stays readable after RunAsync's context is gone.
    /// </summary>
    private static async Task<DeliveryJob> JobAsync(WebStart web)
    {
        DeliveryJob job = null!;
        await web.RunAsync(async db => job = await db.DeliveryJobs.IgnoreQueryFilters().Include(j => j.Sale).SingleAsync());
        return job;
    }

    /// <summary>Posts a board action for the job with its current version; returns the toast shown after the redirect.</summary>
    private static async Task<string> BoardAsync(WebStart web, HttpClient store, string handler, Dictionary<string, string> fields)
    {
        // The job is re-read before every action, because each accepted action changes its Version
        // and the next post must carry the new one.
        var job = await JobAsync(web);
        // The caller's fields are copied first, and id and version are set afterwards, so these
        // two always come from the job just read.
        var response = await store.PostFormAsync("/Domicilios", new(fields) { ["id"] = job.Id.ToString(), ["version"] = job.Version.ToString() }, $"/Domicilios?handler={handler}");
        var page = await (await store.GetAsync(response.Location())).TextAsync();
        // Follows the redirect and returns the first toast's text. It returns an empty string when
        // the page shows no toast.
        return Regex.Match(page, "class=\"toast toast-[^\"]*\"[^>]*>([^<]+)<").Groups[1].Value;
    }

    [Fact]
    public async Task A_zone_with_a_fee_is_created_edited_and_offered_at_the_point_of_sale()
    {
        using var web = new WebStart();
        var (store, _, zone) = await StoreWithZoneAsync(web, "zonas");
        // Form amounts are pesos and are stored in cents: fee 5000 becomes 500_000 and courierFee
        // 2000 becomes 200_000.
        Assert.Equal((500_000L, 200_000L, true), (zone.FeeCents, zone.CourierFeeCents, zone.Active));
        var zones = await (await store.GetAsync("/Domicilios/Zonas")).TextAsync();
        Assert.Contains("Norte", zones);
        Assert.Contains("$ 5.000", zones);
        Assert.Contains("Norte · $ 5.000", await (await store.GetAsync("/PuntoVenta")).TextAsync());

        // A second new zone with the existing name "Norte" is refused, and the refusal is shown as
        // a message on the redirected page.
        var duplicate = await store.PostFormAsync("/Domicilios/Zonas", new() { ["id"] = Guid.Empty.ToString(), ["name"] = "Norte", ["fee"] = "1000", ["active"] = "true" }, "/Domicilios/Zonas?handler=Zone");
        Assert.Contains("La zona ya existe.", await (await store.GetAsync(duplicate.Location())).TextAsync());
        // An edit sends the zone's id and current version. fee 6000 is stored as 600_000, and an
        // empty courierFee clears the courier fee to null.
        await store.PostFormAsync("/Domicilios/Zonas", new() { ["id"] = zone.Id.ToString(), ["version"] = zone.Version.ToString(), ["name"] = "Norte", ["fee"] = "6000", ["courierFee"] = "", ["active"] = "true" }, "/Domicilios/Zonas?handler=Zone");
        await web.RunAsync(async db =>
        {
            var edited = await db.DeliveryZones.IgnoreQueryFilters().SingleAsync();
            Assert.Equal((600_000L, (long?)null), (edited.FeeCents, edited.CourierFeeCents));
        });
    }

    [Fact]
    public async Task A_delivery_sale_is_assigned_sent_out_delivered_and_its_cash_collected()
    {
        using var web = new WebStart();
        var (store, coffee, zone) = await StoreWithZoneAsync(web, "tablero");
        await SellWithDeliveryAsync(store, coffee, zone.Id, zone.Version);
        var board = await (await store.GetAsync("/Domicilios")).TextAsync();
        Assert.Contains("Luisa Gómez", board);
        Assert.Contains("Cra 7 # 45-10", board);
        // $ 11.000 is the amount the board shows for this sale. It is the same figure Collect
        // records later: 11000 pesos, or 1_100_000 cents.
        Assert.Contains("$ 11.000", board);

        // A saved courier redirects to the list filtered to active couriers. This courier is paid
        // per delivery ("Entrega") at a rate of 3000.
        Assert.Equal("/Domicilios/Repartidores?Status=Activos", (await CourierAsync(store, "Mario", "Entrega", "3000", "mario")).Location());
        Guid courier = default;
        await web.RunAsync(async db => courier = (await db.Couriers.IgnoreQueryFilters().SingleAsync()).Id);
        // The four actions must run in this order: assign, set "En camino", confirm delivery, then
        // collect. The last test shows the later steps refused while the job is still pending.
        Assert.Equal("Repartidor asignado.", await BoardAsync(web, store, "Assign", new() { ["courierId"] = courier.ToString() }));
        Assert.Equal("Estado del domicilio actualizado.", await BoardAsync(web, store, "Status", new() { ["next"] = "En camino", ["note"] = "" }));
        Assert.Equal("Entrega confirmada.", await BoardAsync(web, store, "ConfirmDelivery", new() { ["receivedBy"] = "Luisa", ["observation"] = "Portería" }));
        Assert.Equal("Cobro contra entrega registrado.", await BoardAsync(web, store, "Collect", new() { ["amount"] = "11000", ["method"] = "Efectivo", ["note"] = "" }));

        var job = await JobAsync(web);
        // CourierPayCents is 200_000, the zone's courier fee of 2000, and not the courier's own
        // rate of 3000.
        Assert.Equal(("Entregado", "Mario", 200_000L, 1_100_000L, "Luisa"), (job.Status, job.CourierName, job.CourierPayCents, job.CollectedCents, job.ReceivedBy));
        // The method recorded at collection ("Efectivo") becomes the sale's PaymentMethod.
        Assert.Equal("Efectivo", job.Sale.PaymentMethod);
        // A delivered job drops off the default board and is listed only under the Entregado
        // status filter.
        Assert.DoesNotContain("Luisa Gómez", await (await store.GetAsync("/Domicilios")).TextAsync());
        Assert.Contains("Luisa Gómez", await (await store.GetAsync("/Domicilios?Status=Entregado")).TextAsync());
    }

    [Fact]
    public async Task A_courier_with_a_login_works_a_day_that_is_paid_once()
    {
        using var web = new WebStart();
        var (store, _, _) = await StoreWithZoneAsync(web, "jornadas");
        // This courier is paid per day ("Día") at 40000, and the username and password give them
        // their own sign-in.
        await CourierAsync(store, "Rosa", "Día", "40000", "rosa");
        var courierBrowser = web.Browser("jornadas");
        // Signing in on the business's host with the courier's credentials must redirect, showing
        // the login account was created with the courier.
        Assert.Equal(System.Net.HttpStatusCode.Redirect, (await AccountTests.SignInAsync(courierBrowser, "rosa", "clave1")).StatusCode);
        Guid courier = default;
        await web.RunAsync(async db => courier = (await db.Couriers.IgnoreQueryFilters().SingleAsync()).Id);

        // Records a worked day for today by DeliveryService.LocalToday. The redirect lands on the
        // payments list starting at a From date.
        var day = await store.PostFormAsync("/Domicilios/Pagos", new() { ["requestId"] = Guid.NewGuid().ToString(), ["courierId"] = courier.ToString(), ["date"] = SistemaPos.Web.Services.DeliveryService.LocalToday.ToString("yyyy-MM-dd"), ["note"] = "Turno completo" }, "/Domicilios/Pagos?handler=Day");
        Assert.StartsWith("/Domicilios/Pagos?From=", day.Location());
        var payments = await (await store.GetAsync(day.Location())).TextAsync();
        Assert.Contains("Turno completo", payments);
        Assert.Contains("$ 40.000", payments);

        // Each call sends a new requestId. It expects the balance to be 4000000 cents, one day at
        // 40000 × 100.
        Task<HttpResponseMessage> Pay() => store.PostFormAsync("/Domicilios/Pagos", new() { ["requestId"] = Guid.NewGuid().ToString(), ["courierId"] = courier.ToString(), ["expectedCents"] = "4000000", ["method"] = "Efectivo", ["note"] = "" }, "/Domicilios/Pagos?handler=Pay");
        Assert.Contains("Pago registrado", await (await store.GetAsync((await Pay()).Location())).TextAsync());
        // The second payment has a fresh requestId but is still refused, because the balance it
        // expects was already paid.
        Assert.Contains("El saldo cambió o ya se pagó.", await (await store.GetAsync((await Pay()).Location())).TextAsync());
        var today = SistemaPos.Web.Services.DeliveryService.LocalToday;
        // From is ten days after To. The page still answers 200, showing a message instead of
        // results.
        var inverted = await store.GetAsync($"/Domicilios/Pagos?From={today:yyyy-MM-dd}&To={today.AddDays(-10):yyyy-MM-dd}");
        Assert.Equal(System.Net.HttpStatusCode.OK, inverted.StatusCode);
        Assert.Contains("Selecciona un período de hasta un año, sin fechas futuras.", await inverted.TextAsync());
        await web.RunAsync(async db =>
        {
            var payment = await db.CourierPayments.IgnoreQueryFilters().SingleAsync();
            // A single payment covers the one day and no deliveries, and the day points back to
            // that payment.
            Assert.Equal((4_000_000L, 1, 0), (payment.TotalCents, payment.DayCount, payment.DeliveryCount));
            Assert.Equal(payment.Id, (await db.CourierDays.IgnoreQueryFilters().SingleAsync()).PaymentId);
        });
    }

    [Fact]
    public async Task A_delivery_to_an_unknown_zone_or_a_status_change_out_of_order_is_refused()
    {
        using var web = new WebStart();
        var (store, coffee, zone) = await StoreWithZoneAsync(web, "domicilio-rechazado");
        // A random zone id matches no zone, so the sale is refused and no sale row is written at
        // all.
        var unknown = await SellWithDeliveryAsync(store, coffee, Guid.NewGuid(), zone.Version);
        Assert.Contains("La zona del domicilio no está disponible.", await unknown.TextAsync());
        await web.RunAsync(async db => Assert.Empty(await db.Sales.IgnoreQueryFilters().ToListAsync()));

        await SellWithDeliveryAsync(store, coffee, zone.Id, zone.Version);
        // Pendiente cannot jump straight to Entregado.
        Assert.Contains("la transición no es válida", await BoardAsync(web, store, "Status", new() { ["next"] = "Entregado", ["note"] = "" }));
        // Leaving for delivery needs an assigned active courier.
        Assert.Equal("Asigna un repartidor activo antes de despachar.", await BoardAsync(web, store, "Status", new() { ["next"] = "En camino", ["note"] = "" }));
        Assert.Contains("Solo puedes registrar el cobro cuando el domicilio esté entregado.", await BoardAsync(web, store, "Collect", new() { ["amount"] = "11000", ["method"] = "Efectivo", ["note"] = "" }));
        // None of the refused actions moved the job off Pendiente.
        Assert.Equal("Pendiente", (await JobAsync(web)).Status);
    }
}
