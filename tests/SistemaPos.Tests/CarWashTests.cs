/*
 * Takes a car-wash business through its web pages. Zones and bays are configured; a vehicle is
 * received with a checklist, has its inventory confirmed, gets a wash assigned to a washer, and is
 * finished and charged at the point of sale. The results are then read back in the history,
 * supplies, reports and payroll pages. CarWashAsync builds the business, adds the wash service,
 * its product and the shampoo directly in the database, and returns the ids later steps need. The
 * yard steps post to form handlers on /Lavadero/Patio in a fixed order, and each state is checked
 * by reloading the newest order from the database. Zones and bays are stored as restaurant spaces
 * and tables, and a received vehicle as a restaurant order.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class CarWashTests
{
    /// <summary>
    /// A car wash, signed in as its owner, with bay "Puesto 1" in zone "Zona de lavado", the wash
    /// service "Lavado completo" ($30.000, 40% for the washer, kept as the services page keeps it:
    /// product code SERVICIO-{offering}), the supply "Shampoo" (10 in stock) and the washer "pedro".
    /// </summary>
    private static async Task<(HttpClient Store, int Wash, int Shampoo, int Pedro)> CarWashAsync(WebStart web, string slug)
    {
        // Registers with the Lavadero business type; the last test shows the car-wash pages answer
        // 404 for another store.
        await AccountTests.RegisterAsync(web, slug, businessType: "Lavadero");
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // The zone is created before the bay, because the bay names its zone by name.
        await store.PostFormAsync("/Lavadero/Configuracion", new() { ["Name"] = "Zona de lavado" }, "/Lavadero/Configuracion?handler=CreateSpace");
        await store.PostFormAsync("/Lavadero/Configuracion", new() { ["BayName"] = "Puesto 1", ["BaySpaceName"] = "Zona de lavado" }, "/Lavadero/Configuracion?handler=CreateBay");
        int wash = 0, shampoo = 0;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // Prices are in cents, so 3_000_000 is $30.000. Commission values are in hundredths of
            // a percent: 4000 is the washer's 40% and 6000 the business's 60%. 40% of 3_000_000 is
            // 1_200_000, the $12.000 that payroll expects.
            var offering = new ServiceOffering { TenantId = tenant.Id, Name = "Lavado completo", Category = "Lavados", PriceCents = 3_000_000, BarberCommissionMode = "percentage", BarberCommissionValue = 4000, BusinessCommissionMode = "percentage", BusinessCommissionValue = 6000 };
            db.ServiceOfferings.Add(offering);
            // Saved first so the offering has an Id for the product code below.
            await db.SaveChangesAsync();
            // The wash product does not track stock.
            var a = new Product { TenantId = tenant.Id, Code = $"SERVICIO-{offering.Id}", Name = "Lavado completo", Category = "Lavados", PriceCents = 3_000_000, TrackStock = false, Active = true };
            var b = new Product { TenantId = tenant.Id, Code = "SHA-1", Name = "Shampoo", Category = "Insumos", PriceCents = 1_200_000, Stock = 10, TrackStock = true, Active = true };
            db.Products.AddRange(a, b);
            await db.SaveChangesAsync();
            (wash, shampoo) = (a.Id, b.Id);
        });
        // AddEmployeeAsync returns the washer's operator id first; payroll uses it.
        var (pedro, _) = await StaffTests.AddEmployeeAsync(web, slug, "pedro", "Lavador");
        return (store, wash, shampoo, pedro);
    }

    /// <summary>
    /// Only plate, customer and document vary. HasDamage, FuelChecked and CoinsTotal show up in the
    /// order's note as Rayones:True, Combustible:True and Monedas:2000.
    /// </summary>
    private static Task<HttpResponseMessage> ReceiveAsync(HttpClient store, string plate, string customer = "", string document = "") =>
        store.PostFormAsync("/Lavadero/Patio", new()
        {
            ["Plate"] = plate, ["VehicleType"] = "Automóvil", ["BrandModel"] = "Mazda 3", ["Color"] = "Rojo", ["BayName"] = "Puesto 1",
            ["CustomerName"] = customer, ["CustomerDocument"] = document, ["HasDamage"] = "true", ["FuelChecked"] = "true",
            ["InitialNotes"] = "Rayón puerta", ["CoinsTotal"] = "2000", ["PhoneDescription"] = "Celular negro"
        }, "/Lavadero/Patio?handler=Receive");

    /// <summary>
    /// Returns the most recently created order with its lines; IgnoreQueryFilters turns off the
    /// model's global filters for this query.
    /// </summary>
    private static async Task<RestaurantOrder> LastOrderAsync(WebStart web)
    {
        RestaurantOrder order = null!;
        await web.RunAsync(async db => order = await db.RestaurantOrders.IgnoreQueryFilters().Include(o => o.Lines).OrderByDescending(o => o.CreatedUtc).FirstAsync());
        return order;
    }

    /// <summary>
    /// Posts only the order id, which is all ConfirmInventory and Finish are given.
    /// </summary>
    private static Task<HttpResponseMessage> StepAsync(HttpClient store, string handler, Guid order) =>
        store.PostFormAsync("/Lavadero/Patio", new() { ["id"] = order.ToString() }, $"/Lavadero/Patio?handler={handler}");

    /// <summary>
    /// Assigns the wash to washer pedro by name; ServiceIds carries the wash product's id returned
    /// by CarWashAsync.
    /// </summary>
    private static Task<HttpResponseMessage> AssignAsync(HttpClient store, Guid order, int service) =>
        store.PostFormAsync("/Lavadero/Patio", new() { ["OrderId"] = order.ToString(), ["WasherName"] = "pedro", ["ServiceIds"] = service.ToString() }, "/Lavadero/Patio?handler=Assign");

    /// <summary>Charges a finished wash at the point of sale with the cart that the page loads.</summary>
    private static async Task<HttpResponseMessage> ChargeAsync(HttpClient store, Guid order)
    {
        // Opens the point of sale for the order and scrapes the cart the page built from it, so
        // the charge uses the order's own lines.
        var pos = await (await store.GetAsync($"/PuntoVenta?restaurantOrderId={order}")).TextAsync();
        // The cart sits in the page as an escaped JSON string. Wrapping the captured text in
        // quotes and deserializing it as a string undoes the escaping.
        var cart = System.Text.RegularExpressions.Regex.Match(pos, "cartJson\":\"(.*?)\",").Groups[1].Value;
        // Takes the customer option the page marks as selected, so the sale keeps the order's
        // customer.
        var customer = System.Text.RegularExpressions.Regex.Match(pos, "<option value=\"(\\d+)\" selected=\"selected\"").Groups[1].Value;
        // Pays in cash with 50000 received and no split parts, under a fresh RequestId each call;
        // success redirects to a receipt.
        return await store.PostFormAsync($"/PuntoVenta?restaurantOrderId={order}", new()
        {
            ["CartJson"] = JsonSerializer.Deserialize<string>($"\"{cart}\"")!, ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash", ["Received"] = "50000",
            ["PaymentPartsJson"] = "[]", ["RestaurantOrderId"] = order.ToString(), ["CustomerId"] = customer
        }, "/PuntoVenta");
    }

    /// <summary>Receives a vehicle and takes it through inventory, washing, finish and charge.</summary>
    private static async Task<RestaurantOrder> WashAndChargeAsync(WebStart web, HttpClient store, int wash, string plate, string customer = "", string document = "")
    {
        await ReceiveAsync(store, plate, customer, document);
        var order = await LastOrderAsync(web);
        await StepAsync(store, "ConfirmInventory", order.Id);
        await AssignAsync(store, order.Id, wash);
        await StepAsync(store, "Finish", order.Id);
        Assert.Contains("/PuntoVenta?receiptId=", (await ChargeAsync(store, order.Id)).Location());
        // Reloaded after the charge, so the caller sees the order's final status and note.
        return await LastOrderAsync(web);
    }

    [Fact]
    public async Task Zones_and_bays_are_set_up_and_a_zone_with_bays_is_not_removed()
    {
        using var web = new WebStart();
        var (store, _, _, _) = await CarWashAsync(web, "lav-zonas");
        var page = await (await store.GetAsync("/Lavadero/Configuracion")).TextAsync();
        Assert.Contains("Zona de lavado", page);
        Assert.Contains("Puesto 1", page);
        // Creating the same bay in the same zone again is refused, and the message appears on the
        // reloaded page.
        await store.PostFormAsync("/Lavadero/Configuracion", new() { ["BayName"] = "Puesto 1", ["BaySpaceName"] = "Zona de lavado" }, "/Lavadero/Configuracion?handler=CreateBay");
        Assert.Contains("Ese puesto ya existe.", await (await store.GetAsync("/Lavadero/Configuracion")).TextAsync());

        Guid zone = default;
        await web.RunAsync(async db => zone = (await db.RestaurantSpaces.IgnoreQueryFilters().SingleAsync(s => s.Name == "Zona de lavado")).Id);
        // ToggleSpace on a zone that still holds a bay is refused instead of removing the zone.
        await store.PostFormAsync("/Lavadero/Configuracion", new() { ["id"] = zone.ToString() }, "/Lavadero/Configuracion?handler=ToggleSpace");
        Assert.Contains("No puedes eliminar una zona que todavía tiene puestos.", await (await store.GetAsync("/Lavadero/Configuracion")).TextAsync());
        // Renaming the zone carries its bays along, so they keep a zone.
        await store.PostFormAsync("/Lavadero/Configuracion", new() { ["SpaceId"] = zone.ToString(), ["Name"] = "Zona norte" }, "/Lavadero/Configuracion?handler=EditSpace");
        // The bay's SpaceName follows the rename.
        await web.RunAsync(async db => Assert.Equal("Zona norte", (await db.RestaurantTables.IgnoreQueryFilters().SingleAsync(t => t.Name == "Puesto 1")).SpaceName));
    }

    [Fact]
    public async Task A_vehicle_is_received_with_its_checklist_washed_finished_and_charged_at_the_point_of_sale()
    {
        using var web = new WebStart();
        var (store, wash, _, _) = await CarWashAsync(web, "lav-patio");
        // The plate is sent in lower case; receiving redirects back to the yard.
        Assert.Equal("/Lavadero/Patio", (await ReceiveAsync(store, "abc123", "Laura Ruiz", "1020")).Location());
        var order = await LastOrderAsync(web);
        // The order starts as Recibido in bay Puesto 1, and its customer name has the plate, now
        // upper case, appended.
        Assert.Equal(("Recibido", "Puesto 1", "Laura Ruiz · ABC123"), (order.Status, order.TableName, order.CustomerName));
        // The checklist is kept as pipe-separated key:value pairs in the order's note; checks that
        // were not sent read False.
        Assert.Contains("Placa:ABC123|ClienteDoc:1020|Tipo:Automóvil|Marca:Mazda 3|Color:Rojo|Inventario:Rayón puerta|Rayones:True|Objetos:False|Accesorios:False|Combustible:True|Monedas:2000", order.Note);

        // The wash is assigned only once the inventory is confirmed.
        await AssignAsync(store, order.Id, wash);
        Assert.Contains("Confirma el inventario antes de asignar el lavado.", await (await store.GetAsync("/Lavadero/Patio")).TextAsync());
        await StepAsync(store, "ConfirmInventory", order.Id);
        await AssignAsync(store, order.Id, wash);
        order = await LastOrderAsync(web);
        // Assigning moves the order to En lavado under pedro, with one line for the wash whose
        // station is the service's category.
        Assert.Equal(("En lavado", "pedro", "Lavado completo", "Lavados"), (order.Status, order.OperatorName, order.Lines.Single().ProductName, order.Lines.Single().Station));
        await StepAsync(store, "Finish", order.Id);
        // Once the order is finished, the yard page links it to its charge at the point of sale.
        Assert.Contains($"/PuntoVenta?restaurantOrderId={order.Id}", await (await store.GetAsync("/Lavadero/Patio")).TextAsync());

        Assert.Contains("/PuntoVenta?receiptId=", (await ChargeAsync(store, order.Id)).Location());
        order = await LastOrderAsync(web);
        // Charging closes the order.
        Assert.Equal("Cerrada", order.Status);
        await web.RunAsync(async db =>
        {
            var sale = await db.Sales.IgnoreQueryFilters().Include(s => s.Lines).SingleAsync();
            // The sale is the only one, for the full 3_000_000 cents and the order's customer. The
            // order's note records the sale's RequestId, which ties the two together.
            Assert.Equal((3_000_000L, "Laura Ruiz"), (sale.TotalCents, sale.CustomerName));
            Assert.Contains($"VentaSolicitud:{sale.RequestId}", order.Note);
        });
        // A charged wash leaves the yard and cannot be charged again.
        Assert.Equal("/Lavadero/Patio", (await store.GetAsync($"/PuntoVenta?restaurantOrderId={order.Id}")).Location());
    }

    [Fact]
    public async Task A_second_vehicle_is_refused_in_a_bay_with_a_vehicle_received_or_in_process_until_it_is_finished()
    {
        using var web = new WebStart();
        var (store, wash, _, _) = await CarWashAsync(web, "lav-ocupado");
        await ReceiveAsync(store, "AAA111");
        // Every receive in this test uses bay Puesto 1.
        var first = await LastOrderAsync(web);
        // A vehicle just received, its inventory not yet confirmed, already holds the bay.
        await ReceiveAsync(store, "BBB222");
        Assert.Contains("Ese puesto ya tiene un vehículo en proceso.", await (await store.GetAsync("/Lavadero/Patio")).TextAsync());
        // Confirming the inventory puts the first vehicle in process, and the next receive is
        // still refused.
        await StepAsync(store, "ConfirmInventory", first.Id);

        await ReceiveAsync(store, "BBB222");
        Assert.Contains("Ese puesto ya tiene un vehículo en proceso.", await (await store.GetAsync("/Lavadero/Patio")).TextAsync());
        // Only the first order exists after both refusals.
        await web.RunAsync(async db => Assert.Equal(1, await db.RestaurantOrders.IgnoreQueryFilters().CountAsync()));

        // A finished vehicle waiting to be charged no longer holds the bay.
        await AssignAsync(store, first.Id, wash);
        await StepAsync(store, "Finish", first.Id);
        await ReceiveAsync(store, "BBB222");
        // Once the first vehicle is finished, a second order is created in the same bay.
        await web.RunAsync(async db => Assert.Equal(2, await db.RestaurantOrders.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task The_vehicle_history_shows_the_wash_by_plate_and_by_customer()
    {
        using var web = new WebStart();
        var (store, wash, _, _) = await CarWashAsync(web, "lav-historial");
        // The first vehicle is charged with the customer's document 1020; the second is only
        // received, for another customer and with no document.
        await WashAndChargeAsync(web, store, wash, "ABC123", "Laura Ruiz", "1020");
        await ReceiveAsync(store, "XYZ789", "Mario Díaz");

        // Searching by the document finds the charged wash and its customer and leaves the other
        // plate out.
        var history = await (await store.GetAsync("/Lavadero/Vehiculos?Search=1020")).TextAsync();
        Assert.Contains("<td><strong>ABC123</strong></td>", history);
        // The wash line shows quantity and price: 3_000_000 cents displayed as $ 30.000.
        Assert.Contains("1 × Lavado completo · $ 30.000", history);
        Assert.DoesNotContain("<td><strong>XYZ789</strong></td>", history);
        Assert.Contains("<td><strong>Laura Ruiz</strong></td>", history);
    }

    [Fact]
    public async Task Wash_supplies_go_down_as_they_are_used()
    {
        using var web = new WebStart();
        var (store, _, shampoo, _) = await CarWashAsync(web, "lav-insumos");
        // Withdraws 3 shampoo as a Baja; success redirects to the movements list. 10 minus 3
        // leaves the 7 checked on the supplies page.
        var withdrawn = await store.PostFormAsync("/Inventario/Salida", new() { ["Input.ProductId"] = shampoo.ToString(), ["Input.Kind"] = "Baja", ["Input.Quantity"] = "3", ["Input.Note"] = "Usado en lavados", ["Input.RequestId"] = Guid.NewGuid().ToString() });
        Assert.Contains("/Inventario/Movimientos", withdrawn.Location());

        var supplies = await (await store.GetAsync("/Lavadero/Inventario")).TextAsync();
        Assert.Contains("<strong>Shampoo</strong><small>SHA-1</small></td><td>Insumos</td><td class=\"category-number\">7</td>", supplies);
        // Wash services are sold, not stocked: they are not supplies.
        Assert.DoesNotContain("Lavado completo", supplies);
    }

    [Fact]
    public async Task The_car_wash_report_shows_the_wash_by_service_and_washer()
    {
        using var web = new WebStart();
        var (store, wash, _, _) = await CarWashAsync(web, "lav-reportes");
        // One wash, charged with no customer.
        await WashAndChargeAsync(web, store, wash, "ABC123");

        var report = await (await store.GetAsync("/Lavadero/Reportes")).TextAsync();
        Assert.Contains("1 vehículo(s) atendido(s) · 1 servicio(s) · $ 30.000", report);
        // The report groups by service and by washer; each row shows one wash worth $ 30.000.
        Assert.Contains("<tr><td>Lavado completo</td><td class=\"category-number\">1</td><td class=\"category-number\">$ 30.000</td></tr>", report);
        Assert.Contains("<tr><td>pedro</td><td class=\"category-number\">1</td><td class=\"category-number\">$ 30.000</td></tr>", report);
    }

    [Fact]
    public async Task The_washer_is_paid_the_commission_of_each_billed_wash_once()
    {
        using var web = new WebStart();
        var (store, wash, _, pedro) = await CarWashAsync(web, "lav-nomina");
        await WashAndChargeAsync(web, store, wash, "ABC123");
        // A wash not yet charged earns nothing.
        await ReceiveAsync(store, "XYZ789");

        // Both ends of the period are today's UTC date, which covers the wash just charged.
        var today = DateTime.UtcNow.Date;
        var period = $"desde={today:yyyy-MM-dd}&hasta={today:yyyy-MM-dd}";
        // One billed wash earning $ 12.000, that is 40% of $ 30.000.
        Assert.Contains("1 · $ 12.000", await (await store.GetAsync("/Nomina?" + period)).TextAsync());
        var fields = new Dictionary<string, string> { ["Desde"] = $"{today:yyyy-MM-dd}", ["Hasta"] = $"{today:yyyy-MM-dd}", ["OperatorId"] = pedro.ToString(), ["PaymentMethod"] = "Efectivo" };
        // The same settlement is posted twice: the first pays the wash, and the second finds
        // nothing new and says so.
        await store.PostFormAsync("/Nomina?" + period, fields, "/Nomina?handler=Liquidar");
        await store.PostFormAsync("/Nomina?" + period, fields, "/Nomina?handler=Liquidar");
        Assert.Contains("No hay valores nuevos para liquidar en este período.", await (await store.GetAsync("/Nomina?" + period)).TextAsync());

        // A later wash in the same period is paid on its own.
        var second = await LastOrderAsync(web);
        // The newest order is XYZ789, received after the first wash was charged; it goes through
        // the remaining steps and is charged.
        await StepAsync(store, "ConfirmInventory", second.Id);
        await AssignAsync(store, second.Id, wash);
        await StepAsync(store, "Finish", second.Id);
        await ChargeAsync(store, second.Id);
        await store.PostFormAsync("/Nomina?" + period, fields, "/Nomina?handler=Liquidar");
        // Two settlements of 1_200_000 cents each, one per wash.
        await web.RunAsync(async db => Assert.Equal([1_200_000L, 1_200_000L], await db.PayrollSettlements.IgnoreQueryFilters().OrderBy(s => s.Id).Select(s => s.GrossCents).ToListAsync()));

        // Once the period's washes are paid, the washer's shift hours are not paid on a new submit.
        await web.RunAsync(async db =>
        {
            // Gives pedro an hourly rate of 1_000_000 cents and a closed 2.5-hour shift, which at
            // that rate would come to 2_500_000 cents.
            var profile = await db.EmployeeProfiles.IgnoreQueryFilters().SingleAsync(p => p.OperatorId == pedro);
            profile.HourlyRateCents = 1_000_000;
            var opened = DateTime.UtcNow.AddHours(-3);
            db.CashShifts.Add(new CashShift { TenantId = profile.TenantId, OperatorId = pedro, OperatorName = "pedro", OpenedUtc = opened, ClosedUtc = opened.AddHours(2.5), Status = "Cerrado" });
            await db.SaveChangesAsync();
        });
        await store.PostFormAsync("/Nomina?" + period, fields, "/Nomina?handler=Liquidar");
        // No third settlement is written.
        await web.RunAsync(async db => Assert.Equal(2, await db.PayrollSettlements.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task The_services_page_opens_with_two_wash_products_of_the_same_name()
    {
        using var web = new WebStart();
        var (store, _, _, _) = await CarWashAsync(web, "lav-servicios");
        // Adds two products, both named Encerado in the Lavados category, with plain codes and no
        // service behind them.
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == "lav-servicios");
            foreach (var code in new[] { "ENC-1", "ENC-2" })
                db.Products.Add(new Product { TenantId = tenant.Id, Code = code, Name = "Encerado", Category = "Lavados", PriceCents = 1_000_000, TrackStock = false, Active = true });
            await db.SaveChangesAsync();
        });

        // The page makes the service "Encerado" and gives its code to one of the two products.
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync("/Servicios/Servicios")).StatusCode);
        // Only the first product by Id takes the service's code; the other keeps ENC-2. The page
        // still answered 200 despite the duplicate names.
        await web.RunAsync(async db =>
        {
            var service = await db.ServiceOfferings.IgnoreQueryFilters().SingleAsync(s => s.Name == "Encerado");
            Assert.Equal([$"SERVICIO-{service.Id}", "ENC-2"], await db.Products.IgnoreQueryFilters().Where(p => p.Name == "Encerado").OrderBy(p => p.Id).Select(p => p.Code).ToListAsync());
        });
    }

    [Fact]
    public async Task The_car_wash_pages_answer_404_outside_car_washes()
    {
        using var web = new WebStart();
        // The store from PointOfSaleTests' helper.
        var store = (await PointOfSaleTests.StoreWithProductsAsync(web, "lav-tienda")).Store;
        // Each car-wash page answers 404 for this store.
        foreach (var page in new[] { "/Lavadero/Patio", "/Lavadero/Configuracion", "/Lavadero/Vehiculos", "/Lavadero/Inventario", "/Lavadero/Reportes" })
            Assert.Equal(HttpStatusCode.NotFound, (await store.GetAsync(page)).StatusCode);
    }
}
