/*
 * Tests the warranty flow over HTTP as a browser would use it. A customer's sale is claimed, the
 * case is moved through its actions, and stock is checked along the way. The helpers have to run
 * in order: create a customer, sell to them, read the sale line from the purchases handler, claim
 * it, then act on the case page using the version that page shows. Stock, cases and customers are
 * read straight from the database through separate scopes that bypass query filters.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class WarrantyTests
{
    /// <summary>A store whose customer Ana bought 2 coffees (stock 10 → 8).</summary>
    private static async Task<(HttpClient Store, int Coffee, int Bread, int Ana)> StoreWithSaleAsync(WebStart web, string slug)
    {
        var (store, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, slug);
        // Ana's document "1020" is the key CustomerAsync uses to find her id again.
        var ana = await CustomerAsync(web, store, "Ana Pérez", "1020");
        await SellToAsync(store, ana, coffee, 2);
        return (store, coffee, bread, ana);
    }

    /// <summary>
    /// Saves the customer through the form, then looks the customer up by document number, since
    /// the form response does not carry the id.
    /// </summary>
    private static async Task<int> CustomerAsync(WebStart web, HttpClient store, string name, string document)
    {
        await store.PostFormAsync("/Clientes/Editar", new() { ["Input.Name"] = name, ["Input.Document"] = document, ["Input.Phone"] = "3001234567", ["Input.Address"] = "Calle 1", ["Input.Active"] = "true" });
        var id = 0;
        await web.RunAsync(async db => id = (await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.Document == document)).Id);
        return id;
    }

    /// <summary>
    /// Sells one line through the point of sale in cash. Each sale gets a new request id so it is
    /// not taken as a repeat.
    /// </summary>
    private static Task<HttpResponseMessage> SellToAsync(HttpClient store, int customer, int product, int quantity) =>
        store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(new[] { new { productId = product, quantity } }), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash", ["Received"] = "100000", ["PaymentPartsJson"] = "[]", ["CustomerId"] = customer.ToString()
        });

    /// <summary>
    /// Takes the first entry of the customer's purchases. In these tests each customer has a single
    /// sale line, so that entry is the line to claim.
    /// </summary>
    private static async Task<int> LineAsync(HttpClient store, int customer)
    {
        using var purchases = JsonDocument.Parse(await store.GetStringAsync($"/Garantias/Crear?handler=Purchases&customerId={customer}"));
        return purchases.RootElement[0].GetProperty("lineId").GetInt32();
    }

    /// <summary>
    /// The optional id lets a test know the case address in advance, since the redirect ends with
    /// that request id.
    /// </summary>
    private static Task<HttpResponseMessage> ClaimAsync(HttpClient store, int customer, int line, int quantity, Guid? id = null) =>
        store.PostFormAsync("/Garantias/Crear", new()
        {
            ["Input.RequestId"] = (id ?? Guid.NewGuid()).ToString(), ["Input.CustomerId"] = customer.ToString(), ["Input.SaleLineId"] = line.ToString(),
            ["Input.Quantity"] = quantity.ToString(), ["Input.Note"] = "No enciende"
        });

    /// <summary>Posts an action on the case page with the version that page shows.</summary>
    private static async Task<HttpResponseMessage> ResolveAsync(HttpClient store, string page, string action, string note)
    {
        // Reads the hidden version field from the current page, so the post carries the version
        // the server expects. A new request id marks each action as a separate one.
        var version = Regex.Match(await store.GetStringAsync(page), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        return await store.PostFormAsync(page, new() { ["Input.RequestId"] = Guid.NewGuid().ToString(), ["Input.Version"] = version, ["Input.Action"] = action, ["Input.Note"] = note });
    }

    [Fact]
    public async Task A_sold_product_is_claimed_from_the_customers_purchases()
    {
        using var web = new WebStart();
        var (store, coffee, _, ana) = await StoreWithSaleAsync(web, "garantia-crea");
        // Ana bought 2 coffees, so the purchases handler offers all 2 as claimable.
        using (var purchases = JsonDocument.Parse(await store.GetStringAsync($"/Garantias/Crear?handler=Purchases&customerId={ana}")))
            Assert.Equal(("Café", 2), (purchases.RootElement[0].GetProperty("productName").GetString(), purchases.RootElement[0].GetProperty("available").GetInt32()));

        var id = Guid.NewGuid();
        var claimed = await ClaimAsync(store, ana, await LineAsync(store, ana), 1, id);
        Assert.Equal($"/Garantias/Gestion/{id}", claimed.Location());
        var page = await (await store.GetAsync(claimed.Location())).TextAsync();
        Assert.Contains("No enciende", page);
        Assert.Contains($"/Garantias/Gestion/{id}?Sort=kind", page);
        // After claiming 1 of the 2, only 1 is still claimable.
        Assert.Contains("\"available\":1", await store.GetStringAsync($"/Garantias/Crear?handler=Purchases&customerId={ana}"));
        await web.RunAsync(async db =>
        {
            var claim = await db.WarrantyCases.IgnoreQueryFilters().SingleAsync(c => c.Id == id);
            Assert.Equal(("Cliente", "Ana Pérez", "En garantía", 1), (claim.Source, claim.PartyName, claim.InventoryState, claim.Quantity));
            // The claim does not change sales stock, which stays at 8 after the sale of 2.
            Assert.Equal(8, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock);
        });
    }

    [Fact]
    public async Task Claiming_more_than_was_bought_or_on_another_customers_sale_is_refused()
    {
        using var web = new WebStart();
        var (store, _, bread, ana) = await StoreWithSaleAsync(web, "garantia-rechaza");
        var line = await LineAsync(store, ana);
        // Quantity 3 is refused because Ana bought only 2.
        Assert.Contains("La cantidad supera las unidades compradas", await (await ClaimAsync(store, ana, line, 3)).TextAsync());
        await ClaimAsync(store, ana, line, 1);
        // After 1 is claimed, only 1 of the 2 remains, so 2 is now too many.
        Assert.Contains("La cantidad supera las unidades compradas", await (await ClaimAsync(store, ana, line, 2)).TextAsync());

        var beto = await CustomerAsync(web, store, "Beto Ruiz", "3040");
        await SellToAsync(store, beto, bread, 1);
        // Beto's bread line is claimed under Ana's name, which must be refused.
        var refused = await ClaimAsync(store, ana, await LineAsync(store, beto), 1);
        Assert.Contains("El producto de esa venta no pertenece al cliente seleccionado.", await refused.TextAsync());
        // Only the single valid claim of 1 was saved.
        await web.RunAsync(async db => Assert.Equal(1, await db.WarrantyCases.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task Customer_claims_and_supplier_warranties_from_stock_out_are_followed_in_the_case_list()
    {
        using var web = new WebStart();
        var (store, coffee, bread, ana) = await StoreWithSaleAsync(web, "garantia-lista");
        await ClaimAsync(store, ana, await LineAsync(store, ana), 1);
        // Writes a supplier and a fully received purchase of 5 breads straight to the database, so
        // a supplier warranty can be sent from stock.
        await web.RunAsync(async db =>
        {
            var tenant = (await db.Tenants.SingleAsync(t => t.Slug == "garantia-lista")).Id;
            var supplier = new Supplier { TenantId = tenant, Name = "Molinos del Sur" };
            db.Suppliers.Add(supplier);
            await db.SaveChangesAsync();
            var order = new PurchaseOrder { TenantId = tenant, SupplierId = supplier.Id, SupplierName = supplier.Name, TotalCents = 500_000, ReceivedCents = 500_000 };
            order.Lines.Add(new PurchaseOrderLine { TenantId = tenant, ProductId = bread, ProductName = "Pan", ProductCode = "PAN", Quantity = 5, ReceivedQuantity = 5, UnitCostCents = 100_000 });
            db.PurchaseOrders.Add(order);
            await db.SaveChangesAsync();
        });
        int supplierId = 0;
        await web.RunAsync(async db => supplierId = (await db.Suppliers.IgnoreQueryFilters().SingleAsync()).Id);
        var id = Guid.NewGuid();
        // A stock-out of 2 breads of kind "Garantía proveedor" opens a supplier case whose address
        // ends with the request id.
        var handed = await store.PostFormAsync("/Inventario/Salida", new()
        {
            ["Input.RequestId"] = id.ToString(), ["Input.Kind"] = "Garantía proveedor", ["Input.SupplierId"] = supplierId.ToString(), ["Input.Reference"] = "FAC-77",
            ["Input.ProductId"] = bread.ToString(), ["Input.Quantity"] = "2", ["Input.Note"] = "Moho"
        });
        Assert.Equal($"/Garantias/Detalle/{id}", handed.Location());
        Assert.Contains("Molinos del Sur", await (await store.GetAsync(handed.Location())).TextAsync());

        var all = await (await store.GetAsync("/Garantias")).TextAsync();
        Assert.Contains("Ana Pérez", all);
        Assert.Contains("Molinos del Sur", all);
        var suppliers = await (await store.GetAsync("/Garantias?Source=Proveedor")).TextAsync();
        Assert.Contains("Molinos del Sur", suppliers);
        Assert.DoesNotContain("Ana Pérez", suppliers);
        // Ana's claim is for coffee, so a search for "pan" leaves it out.
        Assert.DoesNotContain("Ana Pérez", await (await store.GetAsync("/Garantias?Search=pan")).TextAsync());

        // "Reponer" on the supplier case records the replacement, and the page redirects back to
        // the case.
        Assert.Equal($"/Garantias/Detalle/{id}", (await ResolveAsync(store, $"/Garantias/Detalle/{id}", "Reponer", "Llegó el reemplazo")).Location());
        // Replacing the 2 breads taken out brings bread stock back to 10.
        await web.RunAsync(async db => Assert.Equal(10, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == bread)).Stock));
        // Once replaced, the supplier case is no longer listed as pending.
        Assert.DoesNotContain("Molinos del Sur", await (await store.GetAsync("/Garantias?Status=Pendiente")).TextAsync());
    }

    [Fact]
    public async Task A_claim_is_replaced_with_a_printed_invoice_and_a_second_one_closed_with_its_invoice()
    {
        using var web = new WebStart();
        var (store, coffee, _, ana) = await StoreWithSaleAsync(web, "garantia-resuelve");
        var line = await LineAsync(store, ana);
        var first = (await ClaimAsync(store, ana, line, 1)).Location();
        // Replacing before the claim is validated is refused.
        Assert.Contains("Primero aprueba la garantía", await (await ResolveAsync(store, first, "Reponer", "Cambio")).TextAsync());
        Assert.Equal(first, (await ResolveAsync(store, first, "Validar", "Falla de fábrica")).Location());
        // A validated replacement redirects to a printable warranty invoice.
        var invoice = (await ResolveAsync(store, first, "Reponer", "Cambio por uno nuevo")).Location();
        Assert.StartsWith("/Garantias/Factura?id=", invoice);
        var printed = await (await store.GetAsync(invoice)).TextAsync();
        Assert.Contains("Factura de garantía", printed);
        Assert.Contains("Ana Pérez", printed);
        Assert.Contains("window.print()", printed);
        // The replacement unit leaves stock, so coffee goes from 8 to 7.
        await web.RunAsync(async db => Assert.Equal(7, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock));

        // The second claim uses the last claimable unit of the same line.
        var second = (await ClaimAsync(store, ana, line, 1)).Location();
        await ResolveAsync(store, second, "Validar", "Falla de fábrica");
        var secondInvoice = (await ResolveAsync(store, second, "Reponer", "Cambio")).Location();
        // "Devolver" closes the second case after its replacement. The closed page still links to
        // its invoice, and that invoice still loads.
        Assert.Equal(second, (await ResolveAsync(store, second, "Devolver", "Se devuelve el equipo dañado")).Location());
        var closed = await (await store.GetAsync(second)).TextAsync();
        Assert.Contains("Caso resuelto", closed);
        Assert.Contains(secondInvoice, closed);
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync(secondInvoice)).StatusCode);
        // The second replacement takes coffee from 7 to 6.
        await web.RunAsync(async db => Assert.Equal(6, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock));
    }

    [Fact]
    public async Task A_replacement_is_refused_with_too_little_stock_or_a_stale_page()
    {
        using var web = new WebStart();
        var (store, coffee, _, ana) = await StoreWithSaleAsync(web, "garantia-stock");
        var claim = (await ClaimAsync(store, ana, await LineAsync(store, ana), 2)).Location();
        await ResolveAsync(store, claim, "Validar", "Falla");
        // Keeps the version shown after validation. The later "Reintegrar" action makes it out of
        // date.
        var stale = Regex.Match(await store.GetStringAsync(claim), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        await web.RunAsync(async db =>
        {
            var product = await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee);
            product.Stock = 1;
            await db.SaveChangesAsync();
        });
        // Replacing 2 units needs 2 in stock, so with stock set to 1 the action is refused.
        Assert.Contains("Solo hay 1 unidades para entregar el reemplazo.", await (await ResolveAsync(store, claim, "Reponer", "Cambio")).TextAsync());
        await ResolveAsync(store, claim, "Reintegrar", "Reparado");
        // Posts directly instead of through ResolveAsync, because ResolveAsync would read the
        // current version rather than the outdated one.
        var refused = await store.PostFormAsync(claim, new() { ["Input.RequestId"] = Guid.NewGuid().ToString(), ["Input.Version"] = stale, ["Input.Action"] = "Devolver", ["Input.Note"] = "Otra vez" });
        Assert.Contains("La garantía cambió. Recarga antes de continuar.", await refused.TextAsync());
    }

    [Fact]
    public async Task Warranty_stock_holds_claimed_units_until_they_go_back_to_sales()
    {
        using var web = new WebStart();
        var (store, coffee, _, ana) = await StoreWithSaleAsync(web, "garantia-stock-garantia");
        var claim = (await ClaimAsync(store, ana, await LineAsync(store, ana), 2)).Location();
        var held = await (await store.GetAsync("/Garantias/Inventario")).TextAsync();
        // The 2 claimed coffees are counted as held in warranty stock.
        Assert.Matches("Unidades en garantía</span><strong>2<", held);
        Assert.Contains("Ana Pérez", held);

        await ResolveAsync(store, claim, "Validar", "Funciona");
        // Once validated, "Reintegrar" releases the units: the count drops to 0 and the case
        // appears among released ones.
        await ResolveAsync(store, claim, "Reintegrar", "Vuelve a la vitrina");
        Assert.Matches("Unidades en garantía</span><strong>0<", await (await store.GetAsync("/Garantias/Inventario")).TextAsync());
        Assert.Contains("Reintegrado", await (await store.GetAsync("/Garantias/Inventario?Mode=released")).TextAsync());
        // The 2 released coffees return to sales stock, taking it from 8 back to 10.
        await web.RunAsync(async db => Assert.Equal(10, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock));
    }
}
