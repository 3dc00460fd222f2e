/*
 * Exercises the restaurant features of a store registered as a restaurant: joined tables, orders
 * with add-ons sent to their stations, charging delivered orders at the point of sale with
 * ingredient use, ingredient movements, split bills, reservations, cancellation approval and
 * station closes. It also checks that other business types get 404. RestaurantAsync prepares each
 * store with two products written straight to the database and three tables made through the page.
 * Forms that repeat a field go through PostListAsync, which fetches the page's antiforgery token
 * itself. After posts the database is read to find new ids and versions and to check the state the
 * pages left behind.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class RestaurantTests
{
    /// <summary>
    /// Fixed at five hours behind UTC and computed once, when the class is first used, so every
    /// test sees the same instant. It is used for local reservation times and for the From and To
    /// fields.
    /// </summary>
    private static readonly DateTime BogotaNow = DateTime.UtcNow.AddHours(-5);
    private static string Today => BogotaNow.ToString("yyyy-MM-dd");

    /// <summary>A restaurant, signed in as its owner, with a dish, a drink and tables Mesa 1 to 3.</summary>
    private static async Task<(HttpClient Store, int Burger, int Juice, int[] Tables)> RestaurantAsync(WebStart web, string slug)
    {
        // Registers the store as a restaurant; other business types do not get these pages.
        await AccountTests.RegisterAsync(web, slug, businessType: "Restaurante");
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        int burger = 0, juice = 0;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // Prices are in cents, 20000 for the burger and 5000 for the juice, with 50 of each in
            // stock.
            var a = new Product { TenantId = tenant.Id, Code = "HAM", Name = "Hamburguesa", Category = "Platos", PriceCents = 2_000_000, Stock = 50, Active = true };
            var b = new Product { TenantId = tenant.Id, Code = "JUG", Name = "Jugo de mora", Category = "Bebidas", PriceCents = 500_000, Stock = 50, Active = true };
            db.Products.AddRange(a, b);
            await db.SaveChangesAsync();
            (burger, juice) = (a.Id, b.Id);
        });
        foreach (var name in new[] { "Mesa 1", "Mesa 2", "Mesa 3" })
            await store.PostFormAsync("/Restaurante/Mesas", new() { ["Name"] = name, ["SpaceName"] = "Sala", ["Capacity"] = "4" });
        int[] tables = [];
        // Ordering by name makes tables[0] Mesa 1, tables[1] Mesa 2 and tables[2] Mesa 3.
        await web.RunAsync(async db => tables = await db.RestaurantTables.IgnoreQueryFilters().OrderBy(t => t.Name).Select(t => t.Id).ToArrayAsync());
        return (store, burger, juice, tables);
    }

    /// <summary>Posts a form whose fields may repeat (lists), with the page's token.</summary>
    private static async Task<HttpResponseMessage> PostListAsync(HttpClient store, string page, string action, params (string, string)[] fields)
    {
        // The token is read from the page first. The pattern needs the name, type and value
        // attributes in that order.
        var html = await store.GetStringAsync(page);
        var token = System.Text.RegularExpressions.Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // FormUrlEncodedContent takes a list of pairs, so keys such as ProductIds can repeat,
        // which a dictionary of fields cannot hold. The token is added last.
        return await store.PostAsync(action, new FormUrlEncodedContent([.. fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)), new("__RequestVerificationToken", token)]));
    }

    /// <summary>
    /// A null table sends an empty TableId. Each line adds one ProductIds and one Quantities field,
    /// so the two lists pair up by position.
    /// </summary>
    private static Task<HttpResponseMessage> OrderAsync(HttpClient store, int? table, params (int Product, int Quantity)[] lines) =>
        PostListAsync(store, "/Restaurante/Comandas", "/Restaurante/Comandas",
            [("TableId", table?.ToString() ?? ""), ("Priority", "0"), ("EstimatedMinutes", "15"), .. lines.SelectMany(l => new[] { ("ProductIds", l.Product.ToString()), ("Quantities", l.Quantity.ToString()) })]);

    /// <summary>
    /// Moves an order to the given kitchen status through the Status handler of the kitchen page.
    /// </summary>
    private static Task<HttpResponseMessage> StatusAsync(HttpClient store, Guid order, string status) =>
        store.PostFormAsync("/Restaurante/Cocina", new() { ["status"] = status }, $"/Restaurante/Cocina?handler=Status&id={order}");

    private static async Task<RestaurantOrder> LastOrderAsync(WebStart web)
    {
        RestaurantOrder order = null!;
        // The newest order by creation time, with its lines, read fresh from the database.
        await web.RunAsync(async db => order = await db.RestaurantOrders.IgnoreQueryFilters().Include(o => o.Lines).OrderByDescending(o => o.CreatedUtc).FirstAsync());
        return order;
    }

    /// <summary>Charges a delivered order at the point of sale with the cart that the page loads.</summary>
    private static Task<HttpResponseMessage> ChargeAsync(HttpClient store, RestaurantOrder order, string? formPage = null) =>
        store.PostFormAsync(formPage ?? $"/PuntoVenta?restaurantOrderId={order.Id}", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(order.Lines.Select(l => new { productId = l.ProductId, quantity = l.Quantity })),
            ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash",
            ["Received"] = "100000", ["PaymentPartsJson"] = "[]", ["RestaurantOrderId"] = order.Id.ToString()
        }, "/PuntoVenta");

    [Fact]
    public async Task Two_tables_are_joined_and_share_their_state_until_separated()
    {
        using var web = new WebStart();
        var (store, burger, _, tables) = await RestaurantAsync(web, "resto-union");

        // Joins Mesa 1 and Mesa 2 by posting both ids under the repeated tableIds key.
        var joined = await PostListAsync(store, "/Restaurante/Mesas", "/Restaurante/Mesas?handler=Join", ("tableIds", tables[0].ToString()), ("tableIds", tables[1].ToString()));
        Assert.Equal("/Restaurante/Mesas", joined.Location());
        Assert.Contains("Mesa 1 + Mesa 2", await (await store.GetAsync("/Restaurante/Mesas")).TextAsync());

        // An order on one table of the group occupies both, and blocks deactivating the other.
        await OrderAsync(store, tables[0], (burger, 1));
        var map = await (await store.GetAsync("/Restaurante/Mesas")).TextAsync();
        // Counts the occupied pills on the map: both joined tables show occupied although only
        // Mesa 1 has the order.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(map, "status-pill danger\">Ocupada").Count);
        // Tries to deactivate Mesa 2, which its group's open order forbids.
        await store.PostFormAsync("/Restaurante/Mesas", [], $"/Restaurante/Mesas?handler=Toggle&id={tables[1]}");
        Assert.Contains("No puedes desactivar una mesa con comandas abiertas.", await (await store.GetAsync("/Restaurante/Mesas")).TextAsync());

        // Separating one table of the pair removes their link, leaving no link rows at all.
        await store.PostFormAsync("/Restaurante/Mesas", new() { ["tableId"] = tables[1].ToString() }, "/Restaurante/Mesas?handler=Separate");
        await web.RunAsync(async db => Assert.Empty(await db.RestaurantTableLinks.IgnoreQueryFilters().ToListAsync()));
    }

    [Fact]
    public async Task An_order_with_an_add_on_goes_to_its_stations_and_moves_through_the_kitchen()
    {
        using var web = new WebStart();
        var (store, burger, juice, tables) = await RestaurantAsync(web, "resto-cocina");
        // A modifier group that allows at most one option per line.
        await store.PostFormAsync("/Restaurante/Complementos", new() { ["GroupName"] = "Adiciones", ["MaximumSelections"] = "1" }, "/Restaurante/Complementos?handler=Group");
        Guid group = default, cheese = default, bacon = default;
        await web.RunAsync(async db => group = (await db.RestaurantModifierGroups.IgnoreQueryFilters().SingleAsync()).Id);
        // Two options in that group, each adding 2500.
        foreach (var name in new[] { "Queso extra", "Tocineta" })
            await store.PostFormAsync("/Restaurante/Complementos", new() { ["GroupId"] = group.ToString(), ["OptionName"] = name, ["AdditionalPrice"] = "2500" }, "/Restaurante/Complementos?handler=Option");
        await web.RunAsync(async db =>
        {
            var options = await db.RestaurantModifierOptions.IgnoreQueryFilters().ToListAsync();
            (cheese, bacon) = (options.Single(o => o.Name == "Queso extra").Id, options.Single(o => o.Name == "Tocineta").Id);
        });

        // ModifierSelectionsJson maps line index "0", the burger row, to the chosen options, and
        // the juice line gets none. The order also has priority 1, 20 minutes and the note "sin
        // sal".
        Task<HttpResponseMessage> Order(params Guid[] options) => PostListAsync(store, "/Restaurante/Comandas", "/Restaurante/Comandas",
            ("TableId", tables[0].ToString()), ("Priority", "1"), ("EstimatedMinutes", "20"), ("Note", "sin sal"),
            ("ProductIds", burger.ToString()), ("Quantities", "2"), ("ProductIds", juice.ToString()), ("Quantities", "1"),
            ("ModifierSelectionsJson", JsonSerializer.Serialize(new Dictionary<string, Guid[]> { ["0"] = options })));
        // The group allows one option per line.
        Assert.Contains("puedes seleccionar hasta 1 opciones en Adiciones", await (await Order(cheese, bacon)).TextAsync());
        // With one option the order is within the limit and is saved.
        Assert.Equal("/Restaurante/Comandas", (await Order(cheese)).Location());

        var order = await LastOrderAsync(web);
        // The burger line goes to the Cocina station, and its note joins the order note with the
        // chosen add-on.
        Assert.Equal(("Cocina", "sin sal · Complementos: Queso extra"), (order.Lines.Single(l => l.ProductId == burger).Station, order.Lines.Single(l => l.ProductId == burger).Note));
        Assert.Equal("Bebidas", order.Lines.Single(l => l.ProductId == juice).Station);
        var kitchen = await (await store.GetAsync("/Restaurante/Cocina?station=Cocina")).TextAsync();
        Assert.Contains("Complementos: Queso extra", kitchen);
        // The Bebidas ticket prints only the juice.
        var print = await (await store.GetAsync($"/Restaurante/ImprimirComanda?id={order.Id}&station=Bebidas")).TextAsync();
        Assert.Contains("Jugo de mora", print);
        Assert.DoesNotContain("Hamburguesa", print);
        // A station with no lines in the order has no ticket to print.
        Assert.Equal(HttpStatusCode.NotFound, (await store.GetAsync($"/Restaurante/ImprimirComanda?id={order.Id}&station=Postres")).StatusCode);

        // The kitchen fingerprint is taken before the status changes, so the Changes handler can
        // later be asked whether anything moved since.
        var fingerprint = System.Text.RegularExpressions.Regex.Match(kitchen, "data-fingerprint=\"(\\w+)\"").Groups[1].Value;
        // Walks the order through in preparation, ready and delivered; each step redirects back to
        // the kitchen.
        foreach (var status in new[] { "En preparación", "Lista", "Entregada" })
            Assert.Equal("/Restaurante/Cocina", (await StatusAsync(store, order.Id, status)).Location());
        Assert.Equal("Entregada", (await LastOrderAsync(web)).Status);
        var changes = JsonDocument.Parse(await store.GetStringAsync($"/Restaurante/Cocina?handler=Changes&fingerprint={fingerprint}"));
        Assert.True(changes.RootElement.GetProperty("changed").GetBoolean());
        // A delivered order appears on the charges page with a link to the point of sale for that
        // order.
        Assert.Contains($"/PuntoVenta?restaurantOrderId={order.Id}", await store.GetStringAsync("/Restaurante/Cobros"));
        Assert.Contains("Hamburguesa", await (await store.GetAsync("/Restaurante/Menu")).TextAsync());

        // Two rows of one product give two equal lines; adding that product again grows one of them.
        await OrderAsync(store, tables[1], (juice, 1), (juice, 1));
        var twice = await LastOrderAsync(web);
        // AddLine posts one more juice to the order that already has two juice lines.
        Assert.Equal("/Restaurante/Comandas", (await store.PostFormAsync("/Restaurante/Comandas", new() { ["productId"] = juice.ToString(), ["quantity"] = "1" }, $"/Restaurante/Comandas?handler=AddLine&id={twice.Id}")).Location());
        Assert.Equal(new[] { 1, 2 }, (await LastOrderAsync(web)).Lines.Select(l => l.Quantity).Order());
    }

    [Fact]
    public async Task A_delivered_order_is_charged_at_the_pos_and_its_recipe_takes_the_ingredients()
    {
        using var web = new WebStart();
        var (store, burger, _, tables) = await RestaurantAsync(web, "resto-cobro");
        // Carne is tracked in kg, starting at 5 with a minimum of 1.
        await store.PostFormAsync("/Restaurante/Ingredientes", new() { ["Name"] = "Carne", ["Unit"] = "kg", ["StockQuantity"] = "5", ["MinimumQuantity"] = "1", ["Cost"] = "30000" });
        int meat = 0;
        await web.RunAsync(async db =>
        {
            var ingredient = await db.RestaurantIngredients.IgnoreQueryFilters().SingleAsync();
            meat = ingredient.Id;
            // Recipes are written only by the mobile API, which is out of the build.
            db.DishRecipeLines.Add(new DishRecipeLine { TenantId = ingredient.TenantId, DishProductId = burger, IngredientId = meat, Quantity = 150, Unit = "g" });
            await db.SaveChangesAsync();
        });
        // Two burgers, each using 150 g of meat by the recipe.
        await OrderAsync(store, tables[0], (burger, 2));
        var order = await LastOrderAsync(web);

        // Until it is delivered, the point of sale sends it back to the tickets.
        Assert.Equal("/Restaurante/Comandas", (await store.GetAsync($"/PuntoVenta?restaurantOrderId={order.Id}")).Location());
        await StatusAsync(store, order.Id, "Entregada");
        Assert.Contains("Cobrando una comanda", await (await store.GetAsync($"/PuntoVenta?restaurantOrderId={order.Id}")).TextAsync());
        // Charges with the order's own lines as the cart; the sale id is taken from the receipt
        // redirect.
        var sold = await ChargeAsync(store, order);
        var saleId = int.Parse(sold.Location().Split("receiptId=")[1]);

        await web.RunAsync(async db =>
        {
            Assert.Equal("Cerrada", (await db.RestaurantOrders.IgnoreQueryFilters().SingleAsync(o => o.Id == order.Id)).Status);
            // 5 kg − 2 × 150 g = 4.7 kg, so the recipe's grams are taken from the ingredient's kg.
            Assert.Equal(4.7m, (await db.RestaurantIngredients.IgnoreQueryFilters().SingleAsync()).StockQuantity);
            var used = await db.IngredientMovements.IgnoreQueryFilters().SingleAsync(m => m.Kind == "Venta");
            // One sale movement of −0.3 kg, tied to the new sale.
            Assert.Equal((-0.3m, saleId), (used.QuantityDelta, used.SaleId));
        });
        // Closed orders no longer appear on the charges page.
        Assert.DoesNotContain(order.Id.ToString(), await store.GetStringAsync("/Restaurante/Cobros"));
        // A second charge of the same order is refused.
        Assert.Contains("La comanda ya fue cobrada o todavía no está lista.", await (await ChargeAsync(store, order, "/PuntoVenta")).TextAsync());
    }

    [Fact]
    public async Task Ingredient_movements_change_the_stock_once_and_never_below_zero()
    {
        using var web = new WebStart();
        var (store, _, _, _) = await RestaurantAsync(web, "resto-ingredientes");
        // Rice entered with the unit "kilos", a starting stock of 2 and a minimum of 1.
        await store.PostFormAsync("/Restaurante/Ingredientes", new() { ["Name"] = "Arroz", ["Unit"] = "kilos", ["StockQuantity"] = "2", ["MinimumQuantity"] = "1", ["Cost"] = "4000" });
        int rice = 0;
        await web.RunAsync(async db => rice = (await db.RestaurantIngredients.IgnoreQueryFilters().SingleAsync()).Id);
        // Each movement carries its own requestId; posting one twice is the duplicate case.
        Task<HttpResponseMessage> Move(Guid request, string kind, string quantity) => store.PostFormAsync("/Restaurante/Ingredientes", new()
        {
            ["requestId"] = request.ToString(), ["id"] = rice.ToString(), ["kind"] = kind, ["quantity"] = quantity, ["note"] = ""
        }, "/Restaurante/Ingredientes?handler=Movement");

        var purchase = Guid.NewGuid();
        // The same request id is posted twice, and only the first adds 1.5, taking the stock from
        // 2 to 3.5.
        await Move(purchase, "Entrada", "1.5");
        await Move(purchase, "Entrada", "1.5");
        Assert.Contains("el movimiento ya se registró", await (await store.GetAsync("/Restaurante/Ingredientes")).TextAsync());
        // Taking 4 out of 3.5 would go below zero, so it is refused and no movement is recorded.
        await Move(Guid.NewGuid(), "Salida", "4");
        Assert.Contains("No hay suficiente Arroz: quedan 3.5 kg.", await (await store.GetAsync("/Restaurante/Ingredientes")).TextAsync());
        // An adjustment sets the stock to 0.8 instead of adding to it, and is recorded as a delta
        // of 0.8 − 3.5 = −2.7.
        await Move(Guid.NewGuid(), "Ajuste", "0.8");

        await web.RunAsync(async db =>
        {
            var ingredient = await db.RestaurantIngredients.IgnoreQueryFilters().SingleAsync();
            // The unit entered as "kilos" is stored as kg.
            Assert.Equal(("kg", 0.8m), (ingredient.Unit, ingredient.StockQuantity));
            var kinds = await db.IngredientMovements.IgnoreQueryFilters().OrderBy(m => m.CreatedUtc).Select(m => new { m.Kind, m.QuantityDelta, m.StockAfter }).ToListAsync();
            // The opening stock is itself a movement. Neither the refused Salida nor the repeated
            // Entrada appears.
            Assert.Equal([new { Kind = "Inicial", QuantityDelta = 2m, StockAfter = 2m }, new { Kind = "Entrada", QuantityDelta = 1.5m, StockAfter = 3.5m }, new { Kind = "Ajuste", QuantityDelta = -2.7m, StockAfter = 0.8m }], kinds);
        });
        // 0.8 is under the minimum of 1, so the low-stock filter lists the rice.
        Assert.Contains("Arroz", await (await store.GetAsync("/Restaurante/Ingredientes?LowStock=true")).TextAsync());
    }

    [Fact]
    public async Task A_split_bill_is_paid_in_two_parts()
    {
        using var web = new WebStart();
        var (store, burger, juice, tables) = await RestaurantAsync(web, "resto-division");
        // Mesa 3 orders 2 burgers and 1 juice: 2 × 20000 + 5000 = 45000 pesos.
        await OrderAsync(store, tables[2], (burger, 2), (juice, 1));
        var order = await LastOrderAsync(web);
        var burgerLine = order.Lines.Single(l => l.ProductId == burger);
        var juiceLine = order.Lines.Single(l => l.ProductId == juice);

        // Moves the given quantities of each line to a new bill labelled for Luis, quoting the
        // Version read when the order was made. The token comes from the charges page, and the
        // post goes to the tables page's Split handler.
        Task<HttpResponseMessage> Split(int burgers, int juices) => PostListAsync(store, "/Restaurante/Cobros", "/Restaurante/Mesas?handler=Split",
            ("id", order.Id.ToString()), ("version", order.Version.ToString()), ("requestId", Guid.NewGuid().ToString()), ("label", "Cuenta de Luis"),
            ("lineIds", burgerLine.Id.ToString()), ("quantities", burgers.ToString()), ("lineIds", juiceLine.Id.ToString()), ("quantities", juices.ToString()));
        // At least one unit stays on the original bill.
        await Split(2, 1);
        // The refusal shows as a message on the charges page.
        Assert.Contains("Deja al menos parte del consumo en la cuenta original.", await (await store.GetAsync("/Restaurante/Cobros")).TextAsync());
        // Moving one burger is accepted with the same Version, so the refused attempt did not make
        // it stale.
        Assert.Equal("/Restaurante/Cobros", (await Split(1, 0)).Location());

        var sales = new List<long>();
        List<RestaurantOrder> bills = [];
        // Both bills, the original and the split one, with their lines.
        await web.RunAsync(async db => bills = await db.RestaurantOrders.IgnoreQueryFilters().Include(o => o.Lines).ToListAsync());
        foreach (var bill in bills)
        {
            // Each bill is delivered first, because the point of sale charges only delivered
            // orders.
            await StatusAsync(store, bill.Id, "Entregada");
            var saleId = int.Parse((await ChargeAsync(store, bill)).Location().Split("receiptId=")[1]);
            await web.RunAsync(async db => sales.Add((await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == saleId)).TotalCents));
        }
        // The split bill of one burger makes 20000 pesos, and the rest, a burger and a juice,
        // makes 25000, shown here in cents.
        Assert.Equal([2_000_000L, 2_500_000L], sales.Order().ToArray());
        await web.RunAsync(async db => Assert.All(await db.RestaurantOrders.IgnoreQueryFilters().ToListAsync(), o => Assert.Equal("Cerrada", o.Status)));
    }

    [Fact]
    public async Task A_reservation_is_made_shows_its_alert_refuses_an_overlap_and_once_checked_in_holds_its_table()
    {
        using var web = new WebStart();
        var (store, _, _, tables) = await RestaurantAsync(web, "resto-reserva");
        // The start is sent as local datetime text, for 4 guests and 90 minutes.
        Task<HttpResponseMessage> Reserve(int table, DateTime start, string guest) => store.PostFormAsync("/Restaurante/Mesas", new()
        {
            ["requestId"] = Guid.NewGuid().ToString(), ["tableId"] = table.ToString(), ["guest"] = guest, ["phone"] = "3001234567",
            ["guests"] = "4", ["startLocal"] = start.ToString("yyyy-MM-ddTHH:mm"), ["duration"] = "90", ["note"] = ""
        }, "/Restaurante/Mesas?handler=Reserve");

        // A booking on Mesa 3 starting 20 minutes from now.
        Assert.Equal("/Restaurante/Mesas", (await Reserve(tables[2], BogotaNow.AddMinutes(20), "Familia Pérez")).Location());
        // The alerts handler returns JSON holding one alert, for the booking about to start.
        var alerts = JsonDocument.Parse(await store.GetStringAsync("/Restaurante/Mesas?handler=ReservationAlerts")).RootElement.GetProperty("alerts");
        Assert.Equal("Familia Pérez", Assert.Single(alerts.EnumerateArray()).GetProperty("guest").GetString());
        Assert.Contains("Familia Pérez", await (await store.GetAsync("/Restaurante/Mesas")).TextAsync());

        // Starting 60 minutes from now, this falls inside the first booking's 90 minutes on the
        // same table, so it is refused.
        await Reserve(tables[2], BogotaNow.AddMinutes(60), "Otra familia");
        Assert.Contains("ya tiene una reserva vigente en el turno", await (await store.GetAsync("/Restaurante/Mesas")).TextAsync());
        await web.RunAsync(async db => Assert.Equal(1, await db.RestaurantReservations.IgnoreQueryFilters().CountAsync()));

        // Guests checked in before the start already hold their table on the map.
        RestaurantReservation booking = null!;
        await web.RunAsync(async db => booking = await db.RestaurantReservations.IgnoreQueryFilters().SingleAsync());
        // Marks the booking as attended while its start is still 20 minutes ahead.
        await store.PostFormAsync("/Restaurante/Mesas", new() { ["id"] = booking.Id.ToString(), ["version"] = booking.Version.ToString(), ["status"] = "Atendida" }, "/Restaurante/Mesas?handler=ReservationStatus");
        Assert.Contains("status-pill danger\">Ocupada", await (await store.GetAsync("/Restaurante/Mesas")).TextAsync());
    }

    [Fact]
    public async Task A_cancellation_is_requested_and_an_administrator_approves_it()
    {
        using var web = new WebStart();
        var (store, _, juice, tables) = await RestaurantAsync(web, "resto-anulacion");
        await OrderAsync(store, tables[0], (juice, 1));
        var order = await LastOrderAsync(web);

        // The request quotes a Version for the order. The From and To fields keep the operations
        // page on today.
        Task<HttpResponseMessage> Request(Guid version) => store.PostFormAsync("/Operacion", new()
        {
            ["From"] = Today, ["To"] = Today, ["requestId"] = Guid.NewGuid().ToString(), ["orderId"] = order.Id.ToString(),
            ["version"] = version.ToString(), ["reason"] = "El cliente se fue"
        }, "/Operacion?handler=Request");
        // A random version does not match the order, so the request is refused.
        await Request(Guid.NewGuid());
        Assert.Contains("La comanda cambió o ya fue cobrada/anulada.", await (await store.GetAsync("/Operacion")).TextAsync());
        // With the order's real Version the request is recorded as pending.
        await Request(order.Version);
        Assert.Contains("Solicitud pendiente", await (await store.GetAsync("/Operacion")).TextAsync());

        OrderCancellation request = null!;
        await web.RunAsync(async db => request = await db.OrderCancellations.IgnoreQueryFilters().SingleAsync());
        // Approves the pending request as the owner, quoting the request's own Version.
        await store.PostFormAsync("/Operacion", new() { ["From"] = Today, ["To"] = Today, ["id"] = request.Id.ToString(), ["version"] = request.Version.ToString(), ["approve"] = "true" }, "/Operacion?handler=Resolve");
        await web.RunAsync(async db =>
        {
            Assert.Equal("Anulada", (await db.RestaurantOrders.IgnoreQueryFilters().SingleAsync()).Status);
            var resolved = await db.OrderCancellations.IgnoreQueryFilters().SingleAsync();
            Assert.Equal(("Aprobada", "dueno"), (resolved.Status, resolved.AuthorizedBy));
        });
    }

    [Fact]
    public async Task The_station_closes_its_charged_orders_once_and_prints()
    {
        using var web = new WebStart();
        var (store, burger, juice, tables) = await RestaurantAsync(web, "resto-cierre");
        // Closes the Cocina station for today, with a fresh request id each time.
        Task<HttpResponseMessage> Close() => store.PostFormAsync("/Operacion", new() { ["From"] = Today, ["To"] = Today, ["requestId"] = Guid.NewGuid().ToString(), ["station"] = "Cocina", ["note"] = "Cierre de la noche" }, "/Operacion?handler=Close");

        // With nothing charged yet there is nothing to close.
        await Close();
        Assert.Contains("No hay comandas cobradas pendientes", await (await store.GetAsync("/Operacion")).TextAsync());
        // Three burgers for the kitchen and two juices, which go to the Bebidas station.
        await OrderAsync(store, tables[0], (burger, 3), (juice, 2));
        var order = await LastOrderAsync(web);
        await StatusAsync(store, order.Id, "Entregada");
        await ChargeAsync(store, order);
        await Close();

        StationClose close = null!;
        await web.RunAsync(async db => close = await db.StationCloses.IgnoreQueryFilters().Include(c => c.Entries).SingleAsync());
        // One entry of 3 units, so only the Cocina lines are counted.
        Assert.Equal(3, Assert.Single(close.Entries).Units);
        // The operations page links to the print view of the close.
        Assert.Contains($"/Operacion/ImprimirCierre/{close.Id}", await store.GetStringAsync("/Operacion"));
        var print = await (await store.GetAsync($"/Operacion/ImprimirCierre/{close.Id}")).TextAsync();
        Assert.Contains("3 × Hamburguesa", print);
        Assert.DoesNotContain("Jugo de mora", print);
        // The closed order is not counted again.
        await Close();
        // The third close finds no new charged order and stores nothing, so one close remains.
        await web.RunAsync(async db => Assert.Equal(1, await db.StationCloses.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task A_business_that_is_not_a_restaurant_gets_404_on_the_restaurant_pages()
    {
        using var web = new WebStart();
        var (store, _, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "tienda-sin-mesas");
        // Each restaurant and operations page, including print views asked for random ids, answers
        // 404 for a store that is not a restaurant.
        foreach (var page in new[] { "/Restaurante/Mesas", "/Restaurante/Mesas?handler=ReservationAlerts", "/Restaurante/Comandas", "/Restaurante/Cocina", "/Restaurante/Cobros",
            "/Restaurante/Complementos", "/Restaurante/Ingredientes", "/Restaurante/Menu", $"/Restaurante/ImprimirComanda?id={Guid.NewGuid()}", "/Operacion", $"/Operacion/ImprimirCierre/{Guid.NewGuid()}" })
            Assert.Equal(HttpStatusCode.NotFound, (await store.GetAsync(page)).StatusCode);
        // A post to a restaurant handler gets 404 the same way.
        Assert.Equal(HttpStatusCode.NotFound, (await store.PostFormAsync("/Ventas", new() { ["orderId"] = Guid.NewGuid().ToString() }, "/Restaurante/Comandas?handler=Delete")).StatusCode);
    }
}
