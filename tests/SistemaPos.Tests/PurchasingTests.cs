/*
 * Drives the purchasing flow end to end through the store's pages as the signed-in owner. A
 * supplier is checked and saved, a credit purchase order with two lines is placed, and goods are
 * received against it in several receipts. The local Receive helper reads the order's current
 * Version from the database just before each post, so every receipt form carries the latest value.
 * Between steps the database is read directly to pick up generated ids and to check stock and
 * money, which is kept in cents while the forms send whole pesos.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace SistemaPos.Tests;

public sealed class PurchasingTests
{
    /// <summary>
    /// Fields of the supplier editor form. Passing an empty name makes the page show its
    /// required-field message.
    /// </summary>
    private static Dictionary<string, string> Supplier(string name) => new()
    {
        ["Input.Name"] = name, ["Input.Document"] = "900555", ["Input.Contact"] = "Luis", ["Input.Phone"] = "3000000", ["Input.CreditDays"] = "30", ["Input.Active"] = "true"
    };

    [Fact]
    public async Task Goods_are_ordered_received_in_two_parts_paid_once_and_the_credit_settled()
    {
        using var web = new WebStart();
        var (store, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, "compras");
        Assert.Contains("The Name field is required.", await (await store.PostFormAsync("/Proveedores/Editar", Supplier(""))).TextAsync());
        Assert.Equal("/Proveedores", (await store.PostFormAsync("/Proveedores/Editar", Supplier("Distribuidora Sur"))).Location());
        int supplier = 0;
        // Global query filters are switched off for these direct reads. SingleAsync also proves
        // that the rejected empty-name post saved nothing.
        await web.RunAsync(async db => supplier = (await db.Suppliers.IgnoreQueryFilters().SingleAsync()).Id);

        var created = await store.PostFormAsync("/Pedidos/Crear", new()
        {
            ["Input.RequestId"] = Guid.NewGuid().ToString(), ["Input.SupplierId"] = supplier.ToString(), ["Input.Credit"] = "true", ["Input.CreditDays"] = "30",
            ["Input.Lines[0].ProductId"] = coffee.ToString(), ["Input.Lines[0].Quantity"] = "10", ["Input.Lines[0].UnitCost"] = "3000",
            ["Input.Lines[1].ProductId"] = bread.ToString(), ["Input.Lines[1].Quantity"] = "4", ["Input.Lines[1].UnitCost"] = "5000"
        });
        // The new order's id is taken from the query string of the redirect.
        var order = int.Parse(created.Location().Split("id=")[1]);
        int coffeeLine = 0, breadLine = 0;
        await web.RunAsync(async db =>
        {
            var lines = await db.PurchaseOrderLines.IgnoreQueryFilters().Where(l => l.PurchaseOrderId == order).ToListAsync();
            (coffeeLine, breadLine) = (lines.Single(l => l.ProductId == coffee).Id, lines.Single(l => l.ProductId == bread).Id);
        });

        // Each call sends a fresh RequestId and the order's Version as it stands at that moment.
        // It returns both the response and the receipt id, so later checks can find that receipt.
        async Task<(HttpResponseMessage Response, Guid Receipt)> Receive(int coffeeQuantity, int breadQuantity, bool payNow)
        {
            Guid version = default, receipt = Guid.NewGuid();
            await web.RunAsync(async db => version = (await db.PurchaseOrders.IgnoreQueryFilters().SingleAsync(o => o.Id == order)).Version);
            var response = await store.PostFormAsync($"/Pedidos/Recibir?id={order}", new()
            {
                ["Input.RequestId"] = receipt.ToString(), ["Input.Version"] = version.ToString(), ["Input.PayNow"] = payNow.ToString(), ["Input.CreditDays"] = "30", ["Input.Method"] = "cash",
                ["Input.Lines[0].LineId"] = coffeeLine.ToString(), ["Input.Lines[0].Received"] = "true", ["Input.Lines[0].Quantity"] = coffeeQuantity.ToString(),
                ["Input.Lines[1].LineId"] = breadLine.ToString(), ["Input.Lines[1].Received"] = "true", ["Input.Lines[1].Quantity"] = breadQuantity.ToString()
            });
            return (response, receipt);
        }

        // Eleven coffees against ten ordered is refused. The page is shown again with 200 instead
        // of redirecting.
        var tooMany = await Receive(11, 0, false);
        Assert.Equal(System.Net.HttpStatusCode.OK, tooMany.Response.StatusCode);
        // 6 × 3000 + 4 × 5000 = 38000 pesos, paid at once. This receipt's id is kept as paid.
        var (first, paid) = await Receive(6, 4, true);
        Assert.Equal($"/Pedidos/Detalle?id={order}", first.Location());
        await web.RunAsync(async db => Assert.Equal([16, 14], await db.Products.IgnoreQueryFilters().OrderBy(p => p.Code).Select(p => p.Stock).ToListAsync()));
        // The remaining 4 coffees at 3000 make a 12000 peso receipt, left on credit.
        var (_, credit) = await Receive(4, 0, false);
        await web.RunAsync(async db =>
        {
            Assert.Equal([20, 14], await db.Products.IgnoreQueryFilters().OrderBy(p => p.Code).Select(p => p.Stock).ToListAsync());
            var receipts = await db.GoodsReceipts.IgnoreQueryFilters().ToDictionaryAsync(r => r.Id, r => (r.TotalCents, r.PaidCents));
            // 38000 pesos total and fully paid, stored as 3,800,000 cents.
            Assert.Equal((3_800_000L, 3_800_000L), receipts[paid]);
            Assert.Equal((1_200_000L, 0L), receipts[credit]);
        });
        // The unpaid receipt puts the supplier on the supplier credits page.
        Assert.Contains("Distribuidora Sur", await (await store.GetAsync("/CreditosProveedores")).TextAsync());

        Guid receiptVersion = default;
        await web.RunAsync(async db => receiptVersion = (await db.GoodsReceipts.IgnoreQueryFilters().SingleAsync(r => r.Id == credit)).Version);
        // Pays the 12000 pesos owed on the credit receipt, quoting that receipt's own Version.
        await store.PostFormAsync($"/PagosProveedores/Pagar?id={credit}", new() { ["Input.Version"] = receiptVersion.ToString(), ["Input.Amount"] = "12000", ["Input.Method"] = "cash", ["Input.RequestId"] = Guid.NewGuid().ToString() });
        await web.RunAsync(async db =>
        {
            Assert.Equal(1_200_000L, (await db.GoodsReceipts.IgnoreQueryFilters().SingleAsync(r => r.Id == credit)).PaidCents);
            var totals = await db.PurchaseOrders.IgnoreQueryFilters().SingleAsync(o => o.Id == order);
            // Both receipts together give 38000 + 12000 = 50000 pesos received and paid. All 10
            // coffees and 4 breads have arrived, so the order counts as fully received.
            Assert.Equal((5_000_000L, 5_000_000L, true), (totals.ReceivedCents, totals.PaidCents, totals.FullyReceived));
        });
    }
}
