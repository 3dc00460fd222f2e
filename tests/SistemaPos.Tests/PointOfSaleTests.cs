/*
 * Runs point-of-sale flows through the web host and confirms them both in the rendered pages and
 * in the database. StoreWithProductsAsync registers a store, signs in its owner and seeds two
 * products, each with 10 in stock: Café at 600_000 cents ($ 6.000) and Pan at 1_000_000 cents ($
 * 10.000). SellAsync posts a cart in the form the point of sale accepts, and ReceiptId reads the
 * new sale id from the redirect. RefundAsync reads the sale's current Version first and sends it
 * with the refund. The preorder tests also use the store and sale helpers.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class PointOfSaleTests
{
    /// <summary>A registered store, signed in as its owner, with two stocked products.</summary>
    internal static async Task<(HttpClient Store, int Coffee, int Bread)> StoreWithProductsAsync(WebStart web, string slug)
    {
        await AccountTests.RegisterAsync(web, slug);
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // The ids are only known after SaveChangesAsync, so they are copied out of the lambda into
        // these locals.
        int coffee = 0, bread = 0;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // Amounts are in cents. 600_000 cents shows as "$ 6.000", so selling two gives the "$
            // 12.000" the receipt test expects.
            var a = new Product { TenantId = tenant.Id, Code = "CAF", Name = "Café", PriceCents = 600_000, Stock = 10, Active = true };
            var b = new Product { TenantId = tenant.Id, Code = "PAN", Name = "Pan", PriceCents = 1_000_000, Stock = 10, Active = true };
            db.Products.AddRange(a, b);
            await db.SaveChangesAsync();
            (coffee, bread) = (a.Id, b.Id);
        });
        return (store, coffee, bread);
    }

    /// <summary>
    /// formPage is the page the form is read from, and the post always targets /PuntoVenta. Each
    /// call gets a new RequestId and an empty SettingsVersion. With no parts, an empty JSON array
    /// is sent, so a single method plus Received describes the payment.
    /// </summary>
    internal static Task<HttpResponseMessage> SellAsync(HttpClient store, object[] cart, string method, string received = "", object[]? parts = null, string formPage = "/PuntoVenta") =>
        store.PostFormAsync(formPage, new()
        {
            ["CartJson"] = JsonSerializer.Serialize(cart), ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = Guid.Empty.ToString(),
            ["PaymentMethod"] = method, ["Received"] = received, ["PaymentPartsJson"] = JsonSerializer.Serialize(parts ?? [])
        }, "/PuntoVenta");

    /// <summary>
    /// The redirect must end in "receiptId=" followed by the number. Without that text, Split gives
    /// one element and indexing [1] throws; any text after the number makes int.Parse throw.
    /// </summary>
    private static int ReceiptId(HttpResponseMessage response) =>
        int.Parse(response.Location().Split("receiptId=")[1]);

    [Fact]
    public async Task A_cash_sale_lowers_stock_shows_its_receipt_and_is_listed_in_sales()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await StoreWithProductsAsync(web, "venta-contado");

        // Two cafés cost 1_200_000 cents and 15000 received is 1_500_000 cents. The stored method
        // is "Efectivo" for "cash", and stock drops from 10 to 8.
        var sold = await SellAsync(store, [new { productId = coffee, quantity = 2 }], "cash", "15000");
        var id = ReceiptId(sold);
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync(sold.Location())).StatusCode);
        var receipt = await (await store.GetAsync($"/Ventas/Imprimir?id={id}")).TextAsync();
        Assert.Contains("Café", receipt);
        Assert.Contains("$ 12.000", receipt);
        Assert.Contains($"/Ventas/Detalle?id={id}", await (await store.GetAsync("/Ventas")).TextAsync());
        await web.RunAsync(async db =>
        {
            Assert.Equal(8, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock);
            var sale = await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == id);
            Assert.Equal((1_200_000L, 1_500_000L, "Efectivo"), (sale.TotalCents, sale.ReceivedCents, sale.PaymentMethod));
        });
    }

    [Fact]
    public async Task A_sale_is_refused_with_an_empty_cart_short_cash_too_little_stock_or_no_open_shift()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await StoreWithProductsAsync(web, "venta-rechazada");

        // Each case should re-render the form with status 200 and its message, not redirect. The
        // cases are an empty cart, 1000 received against a $ 6.000 total, and 11 cafés against 10
        // in stock.
        foreach (var (cart, received, message) in new[]
        {
            (Array.Empty<object>(), "0", "Agrega al menos un producto"),
            ([new { productId = coffee, quantity = 1 }], "1000", "El efectivo recibido no cubre el total"),
            ([new { productId = coffee, quantity = 11 }], "100000", "Solo hay 10 unidades disponibles de Café.")
        })
        {
            var refused = await SellAsync(store, cart, "cash", received);
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
            Assert.Contains(message, await refused.TextAsync());
        }

        await web.RunAsync(async db =>
        {
            // Closing every shift directly in the database leaves the store with no open shift.
            foreach (var shift in await db.CashShifts.IgnoreQueryFilters().ToListAsync()) shift.Status = "Cerrado";
            await db.SaveChangesAsync();
        });
        // Without a shift the point of sale is not shown, so the form comes from the shift page.
        var noShift = await SellAsync(store, [new { productId = coffee, quantity = 1 }], "cash", "6000", formPage: "/Turnos");
        // With no open shift the sale is refused with a redirect that marks the shift as required.
        Assert.Equal("/Turnos?required=True", noShift.Location());
        // Stock is still 10, so none of the refused attempts above changed it.
        await web.RunAsync(async db => Assert.Equal(10, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock));
    }

    [Fact]
    public async Task A_split_payment_must_add_up_and_is_kept_per_method()
    {
        using var web = new WebStart();
        var (store, coffee, bread) = await StoreWithProductsAsync(web, "venta-dividida");
        object[] cart = [new { productId = coffee, quantity = 1 }, new { productId = bread, quantity = 1 }];

        // Café plus Pan total 1_600_000 cents. Parts of 500_000 twice add up to 1_000_000, so the
        // sale is refused with the "$ 16.000" total shown.
        var wrong = await SellAsync(store, cart, "cash", parts: [new { method = "cash", amountCents = 500_000 }, new { method = "card", amountCents = 500_000 }]);
        Assert.Contains("Los pagos deben sumar exactamente $ 16.000.", await wrong.TextAsync());

        var sold = await SellAsync(store, cart, "cash", parts: [new { method = "cash", amountCents = 600_000 }, new { method = "card", amountCents = 1_000_000 }]);
        var id = ReceiptId(sold);
        await web.RunAsync(async db =>
        {
            var payments = await db.SalePayments.IgnoreQueryFilters().Where(p => p.SaleId == id).OrderBy(p => p.Id).Select(p => new { p.MethodName, p.AmountCents }).ToListAsync();
            // Parts are stored per method with their names translated, and the sale itself is
            // marked "Mixto".
            Assert.Equal([new { MethodName = "Efectivo", AmountCents = 600_000L }, new { MethodName = "Tarjeta", AmountCents = 1_000_000L }], payments);
            Assert.Equal("Mixto", (await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == id)).PaymentMethod);
        });
    }

    /// <summary>
    /// Reads the sale's current Version just before posting, so each refund sends the value the
    /// sale holds at that moment.
    /// </summary>
    private static async Task RefundAsync(WebStart web, HttpClient store, int id, string amount, string method)
    {
        Guid version = default;
        await web.RunAsync(async db => version = (await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == id)).Version);
        await store.PostFormAsync($"/Ventas/Detalle?id={id}", new()
        {
            ["RefundAmount"] = amount, ["RefundMethod"] = method, ["RefundNote"] = "Producto vencido",
            ["RefundRequestId"] = Guid.NewGuid().ToString(), ["Version"] = version.ToString()
        }, $"/Ventas/Detalle?id={id}&handler=Refund");
    }

    [Fact]
    public async Task A_refund_is_limited_to_what_was_paid_and_leaves_a_history_entry()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await StoreWithProductsAsync(web, "venta-reembolso");
        var id = ReceiptId(await SellAsync(store, [new { productId = coffee, quantity = 1 }], "cash", "6000"));

        // The sale paid 600_000 cents. A 7000 refund (700_000 cents) goes over that, while 2500
        // (250_000 cents) fits, so exactly one refund row exists afterwards.
        await RefundAsync(web, store, id, "7000", "Efectivo");
        await RefundAsync(web, store, id, "2500", "Efectivo");
        await web.RunAsync(async db =>
        {
            var refund = await db.CreditPayments.IgnoreQueryFilters().SingleAsync(p => p.SaleId == id);
            Assert.Equal((250_000L, "Reembolso"), (refund.AmountCents, refund.Kind));
            Assert.Equal(250_000L, (await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == id)).ReturnedCents);
            Assert.Contains(await db.ActionHistory.IgnoreQueryFilters().ToListAsync(), h => h.Action == "Reembolso" && h.Target == $"Venta #{id}");
        });
        Assert.Contains("Producto vencido", await (await store.GetAsync($"/Ventas/Detalle?id={id}")).TextAsync());
    }

    [Fact]
    public async Task The_shift_closes_against_the_cash_it_expects()
    {
        using var web = new WebStart();
        var (store, coffee, bread) = await StoreWithProductsAsync(web, "cierre-caja");
        await web.RunAsync(async db =>
        {
            // Every shift is closed with a closing time, so the open post below starts a fresh
            // shift with 50000.
            foreach (var shift in await db.CashShifts.IgnoreQueryFilters().ToListAsync()) { shift.Status = "Cerrado"; shift.ClosedUtc = DateTime.UtcNow; }
            await db.SaveChangesAsync();
        });
        var opened = await store.PostFormAsync("/Turnos", new() { ["OpeningAmount"] = "50000", ["Note"] = "" }, "/Turnos?handler=Open");
        Assert.Equal("/Turnos", opened.Location());

        // Cash received beyond the total is given back as change, so the first sale adds only its
        // $ 12.000 total to the drawer. The split sale adds its $ 10.000 cash part, while its card
        // part and the all-card sale add no cash.
        var cashSale = ReceiptId(await SellAsync(store, [new { productId = coffee, quantity = 2 }], "cash", "20000"));
        await SellAsync(store, [new { productId = bread, quantity = 3 }], "cash", parts: [new { method = "cash", amountCents = 1_000_000 }, new { method = "card", amountCents = 2_000_000 }]);
        await SellAsync(store, [new { productId = bread, quantity = 1 }], "card");

        Guid shiftId = default;
        await web.RunAsync(async db => shiftId = (await db.CashShifts.IgnoreQueryFilters().SingleAsync(s => s.Status == "Abierto")).Id);
        await RefundAsync(web, store, cashSale, "2000", "Efectivo");
        // The card refund does not lower the expected cash; only the $ 2.000 cash refund is
        // counted in the 70000 closing amount.
        await RefundAsync(web, store, cashSale, "1000", "Tarjeta");
        // 50.000 opening + 12.000 cash sale + 10.000 cash part of the split sale − 2.000 cash refund.
        var closed = await store.PostFormAsync("/Turnos", new() { ["ShiftId"] = shiftId.ToString(), ["ClosingAmount"] = "70000", ["Note"] = "" }, "/Turnos?handler=Close");
        Assert.Equal("/Turnos", closed.Location());
        Assert.Contains("El efectivo cuadra exactamente.", await (await store.GetAsync("/Turnos")).TextAsync());
        await web.RunAsync(async db => Assert.Equal("Cerrado", (await db.CashShifts.IgnoreQueryFilters().SingleAsync(s => s.Id == shiftId)).Status));
    }
}
