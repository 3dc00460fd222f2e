/*
 * Tests the preorder workflow through its web pages, with orders put into the database the way the
 * mobile API stores them. PreorderAsync writes an order and its lines directly. CommandAsync then
 * posts each step on the order's detail page with the order's current version, follows the
 * redirect and returns the page text. DispatchedAsync chains approval, dispatch on 30 credit days
 * and one cash payment, and it checks for a success toast after each step. Sheet and At read the
 * Excel exports into rows of strings. The tests assert the totals, balances, stock, history,
 * listings, day closes and reports that follow from these steps.
 */
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class PreorderTests
{
    /// <summary>
    /// A preorder of the owner (as seller) for a registered customer, put in the database as the
    /// mobile API does: a new order in its first state, with one line per product at its price.
    /// </summary>
    private static async Task<int> PreorderAsync(WebStart web, string slug, params (int Product, int Quantity)[] items)
    {
        var id = 0;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // The customer is found by its fixed document, so repeated calls within one tenant
            // reuse one customer.
            var customer = await db.Customers.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.TenantId == tenant.Id && c.Document == "1020304050");
            if (customer is null)
            {
                customer = new Customer { TenantId = tenant.Id, Name = "Tienda La Esquina", Document = "1020304050", Active = true };
                db.Customers.Add(customer);
                await db.SaveChangesAsync();
            }
            // Both queries stay unexecuted here. The AnyAsync and MaxAsync calls below each run
            // them separately.
            var ids = db.PreventiveOrders.IgnoreQueryFilters().Where(o => o.TenantId == tenant.Id).Select(o => o.Id);
            var lineIds = db.PreventiveOrderLines.IgnoreQueryFilters().Where(l => l.TenantId == tenant.Id).Select(l => l.Id);
            // Order and line ids are set explicitly as the tenant's highest id plus one. AnyAsync
            // guards MaxAsync, which throws on an empty sequence. The tenant's first order gets 1
            // and the next gets 2.
            id = (await ids.AnyAsync() ? await ids.MaxAsync() : 0) + 1;
            var lineId = await lineIds.AnyAsync() ? await lineIds.MaxAsync() : 0;
            var order = new PreventiveOrder { TenantId = tenant.Id, Id = id, RequestId = Guid.NewGuid(), UserKey = "dueno", CustomerId = customer.Id, CustomerName = customer.Name, PaymentStatus = "sin pagos" };
            foreach (var (productId, quantity) in items)
            {
                var product = await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == productId);
                // Each line copies the product's current price and name. Two cafés give 2 ×
                // 600_000 = 1_200_000 cents.
                order.Lines.Add(new PreventiveOrderLine { TenantId = tenant.Id, Id = ++lineId, ProductId = product.Id, ProductName = product.Name, Quantity = quantity, UnitPriceCents = product.PriceCents, TotalCents = product.PriceCents * quantity });
            }
            // Two cafés and two breads add up to 1_200_000 + 2_000_000 = 3_200_000 cents.
            order.TotalCents = order.Lines.Sum(l => l.TotalCents);
            db.PreventiveOrders.Add(order);
            await db.SaveChangesAsync();
        });
        return id;
    }

    private static async Task<PreventiveOrder> OrderAsync(WebStart web, string slug, int id)
    {
        PreventiveOrder order = null!;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // Include loads the lines together with the order, which the tests need in order to
            // read line ids and names.
            order = await db.PreventiveOrders.IgnoreQueryFilters().Include(o => o.Lines).SingleAsync(o => o.TenantId == tenant.Id && o.Id == id);
        });
        return order;
    }

    /// <summary>Posts a form of the order's page with the order's current version and a new request id; returns the page it leads to.</summary>
    private static async Task<string> CommandAsync(WebStart web, HttpClient store, string slug, int id, string handler, Dictionary<string, string> fields)
    {
        var order = await OrderAsync(web, slug, id);
        var page = $"/Preventas/Detalle?id={id}";
        // new(fields) copies the caller's fields, and then id, version and requestId are set over
        // them. The version is read right before the post, so every command carries the order's
        // latest value.
        var posted = await store.PostFormAsync(page, new(fields) { ["id"] = id.ToString(), ["version"] = order.Version.ToString(), ["requestId"] = Guid.NewGuid().ToString() }, $"{page}&handler={handler}");
        // A command is expected to redirect back to the detail page, whether it succeeds or not.
        // The messages are read from the page that is returned.
        Assert.Equal(page, posted.Location());
        return await (await store.GetAsync(page)).TextAsync();
    }

    /// <summary>A store with an order of two cafés and two breads, approved, dispatched on credit and paid in part in cash.</summary>
    private static async Task<(HttpClient Store, int Order)> DispatchedAsync(WebStart web, string slug, string paid)
    {
        var (store, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, slug);
        var id = await PreorderAsync(web, slug, (coffee, 2), (bread, 2));
        // The three commands must run in this order: approve, dispatch on 30 credit days, then
        // pay. After each one, the first "toast toast-" text on the returned page must be the
        // success toast.
        foreach (var (handler, fields) in new (string, Dictionary<string, string>)[] { ("State", new() { ["next"] = "Aprobado" }),
            ("State", new() { ["next"] = "Despachado", ["creditDays"] = "30" }), ("Pay", new() { ["amount"] = paid, ["method"] = "cash" }) })
            Assert.StartsWith("toast toast-success", Regex.Match(await CommandAsync(web, store, slug, id, handler, fields), "toast toast-[^<]*").Value);
        return (store, id);
    }

    private static List<string[]> Sheet(byte[] xlsx)
    {
        // Only one worksheet is expected. Each used row becomes strings from column 1 up to the
        // last used column, with runs of whitespace collapsed to one space.
        using var book = new XLWorkbook(new MemoryStream(xlsx));
        var sheet = book.Worksheets.Single();
        return sheet.RowsUsed().Select(row => Enumerable.Range(1, sheet.LastColumnUsed()!.ColumnNumber()).Select(column => Regex.Replace(row.Cell(column).GetString(), "\\s+", " ")).ToArray()).ToList();
    }

    /// <summary>
    /// Picks zero-based positions from a row; position 0 is the sheet's first column.
    /// </summary>
    private static string[] At(string[] row, params int[] columns) => columns.Select(column => row[column]).ToArray();

    [Fact]
    public async Task A_preorder_is_approved_dispatched_paid_in_part_delivered_in_part_then_in_full_and_a_line_is_returned_and_refunded()
    {
        using var web = new WebStart();
        const string slug = "preventa-vida";
        var (store, id) = await DispatchedAsync(web, slug, "30000");
        var order = await OrderAsync(web, slug, id);
        var (coffee, bread) = (order.Lines.Single(l => l.ProductName == "Café"), order.Lines.Single(l => l.ProductName == "Pan"));
        // Dispatching created a credit sale of 3_200_000 cents. Paying 30000 leaves a balance of
        // 200_000 cents, so the payment status is still pending.
        Assert.Equal(("Despachado", "Pendiente"), (order.Status, order.PaymentStatus));
        await web.RunAsync(async db =>
        {
            var sale = await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == order.SaleId);
            Assert.Equal((3_200_000L, 3_000_000L, 200_000L, true), (sale.TotalCents, sale.ReceivedCents, sale.CreditBalanceCents, sale.IsCredit));
            // Dispatch took two of each product, so both go from 10 to 8.
            Assert.Equal([8, 8], await db.Products.IgnoreQueryFilters().Where(p => p.Id == coffee.ProductId || p.Id == bread.ProductId).Select(p => p.Stock).ToListAsync());
        });

        // Deliveries are indexed form fields. One café of two leaves the order partly delivered.
        var page = await CommandAsync(web, store, slug, id, "Deliver", new() { ["receiver"] = "Marta", ["Deliveries[0].LineId"] = coffee.Id.ToString(), ["Deliveries[0].Quantity"] = "1" });
        Assert.Contains("Entrega parcial", page);
        // The second café and both breads complete every line, and the order becomes "Entregado".
        page = await CommandAsync(web, store, slug, id, "Deliver", new() { ["receiver"] = "Marta", ["Deliveries[0].LineId"] = coffee.Id.ToString(), ["Deliveries[0].Quantity"] = "1", ["Deliveries[1].LineId"] = bread.Id.ToString(), ["Deliveries[1].Quantity"] = "2" });
        Assert.Equal("Entregado", (await OrderAsync(web, slug, id)).Status);

        // One bread comes back to the shelf: its value first clears the $ 2.000 balance, and the
        // $ 8.000 the customer paid beyond the net sale is refunded.
        page = await CommandAsync(web, store, slug, id, "Return", new() { ["reason"] = "Llegó golpeado", ["Returns[0].LineId"] = bread.Id.ToString(), ["Returns[0].Quantity"] = "1", ["Returns[0].FromDelivered"] = "true", ["Returns[0].Restock"] = "true" });
        // After the return, the net sale is 32.000 − 10.000 = 22.000 against 30.000 paid, so the
        // page offers to refund the 8.000.
        Assert.Contains("Reembolsar", page);
        Assert.Contains("$ 8.000 a favor", page);
        page = await CommandAsync(web, store, slug, id, "Refund", new() { ["amount"] = "8000", ["method"] = "cash", ["note"] = "Devolución del pan" });
        // Once the refund is registered, the page no longer shows the refund option.
        Assert.DoesNotContain("Registrar reembolso", page);
        foreach (var kind in new[] { "Historial completo", "Aprobado", "Despachado", "Entrega parcial", "Entrega completada", "Devolución registrada", "Reembolso registrado" })
            Assert.Contains(kind, page);

        order = await OrderAsync(web, slug, id);
        Assert.Equal((1, 1), (order.Lines.Single(l => l.Id == bread.Id).ReturnedQuantity, order.Lines.Single(l => l.Id == bread.Id).ReturnedDeliveredQuantity));
        await web.RunAsync(async db =>
        {
            var sale = await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == order.SaleId);
            // Returned value is 1_000_000 cents, the balance is zero and the credit is settled.
            Assert.Equal((1_000_000L, 0L, "Pagada"), (sale.ReturnedCents, sale.CreditBalanceCents, sale.CreditStatus));
            // The bread was restocked, so its stock goes from 8 to 9.
            Assert.Equal(9, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == bread.ProductId)).Stock);
            var expense = await db.Expenses.IgnoreQueryFilters().SingleAsync(e => e.TenantId == sale.TenantId);
            // The refund is also recorded as a cash expense of 800_000 cents.
            Assert.Equal((800_000L, "Reembolsos de preventa", "Efectivo"), (expense.AmountCents, expense.Category, expense.PaymentMethod));
        });
    }

    [Fact]
    public async Task The_preorders_are_listed_searched_and_exported()
    {
        using var web = new WebStart();
        const string slug = "preventa-lista";
        var (store, id) = await DispatchedAsync(web, slug, "12000");
        // A second order, for one café, is left in its first state and has no sale.
        var other = await PreorderAsync(web, slug, ((await OrderAsync(web, slug, id)).Lines.Single(l => l.ProductName == "Café").ProductId, 1));

        var list = await (await store.GetAsync("/Preventas")).TextAsync();
        Assert.Contains($"/Preventas/Detalle?id={id}", list);
        Assert.Contains($"/Preventas/Detalle?id={other}", list);
        var dispatched = await (await store.GetAsync("/Preventas?Status=Despachado")).TextAsync();
        Assert.Contains($"/Preventas/Detalle?id={id}", dispatched);
        Assert.DoesNotContain($"/Preventas/Detalle?id={other}", dispatched);
        // %23 is the URL-encoded "#", and D5 pads the id to five digits, so an id of 2 is searched
        // as "#00002".
        Assert.Contains($"/Preventas/Detalle?id={other}", await (await store.GetAsync($"/Preventas?Search=%23{other:D5}")).TextAsync());

        var export = await store.GetAsync("/Preventas?handler=Exportar");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", export.Content.Headers.ContentType!.MediaType);
        var rows = Sheet(await export.Content.ReadAsByteArrayAsync());
        Assert.Equal(["N°", "Fecha", "Cliente", "Usuario", "Estado", "Control", "Saldo"], rows[0]);
        // Column 1 is skipped. The control is the 32.000 total, and the balance is 32.000 − 12.000
        // paid = 20.000.
        Assert.Equal([$"#{id:D5}", "Tienda La Esquina", "dueno", "Despachado", "$ 32.000", "$ 20.000"], At(rows.Single(r => r[0] == $"#{id:D5}"), 0, 2, 3, 4, 5, 6));
        // The undispatched order has its state, its 6.000 total and a dash for the balance.
        Assert.Equal(["Creado", "$ 6.000", "—"], rows.Single(r => r[0] == $"#{other:D5}")[4..]);
    }

    [Fact]
    public async Task A_sellers_day_is_closed_with_the_cash_counted_and_exported()
    {
        using var web = new WebStart();
        const string slug = "preventa-jornada";
        var (store, id) = await DispatchedAsync(web, slug, "12000");

        var day = await (await store.GetAsync("/Preventas/Jornadas")).TextAsync();
        Assert.Contains("Jornada de dueno", day);
        Assert.Contains("Pendiente", day);
        // The close must send back the revision value taken from the day page's hidden field.
        var revision = Regex.Match(day, "name=\"revision\" value=\"([^\"]+)\"").Groups[1].Value;
        // The day is the current UTC time minus five hours, as yyyy-MM-dd. The count is 11500
        // against the 12000 collected in cash.
        var closed = await store.PostFormAsync("/Preventas/Jornadas", new() { ["Day"] = DateTime.UtcNow.AddHours(-5).ToString("yyyy-MM-dd"), ["UserKey"] = "dueno", ["requestId"] = Guid.NewGuid().ToString(), ["revision"] = revision, ["counted"] = "11500", ["note"] = "Faltaron $ 500" }, "/Preventas/Jornadas?handler=Close");
        day = await (await store.GetAsync(closed.Location())).TextAsync();
        Assert.Contains("Cierre confirmado", day);
        Assert.Contains("Liquidado", day);
        Assert.DoesNotContain("Confirmar cierre", day);
        await web.RunAsync(async db =>
        {
            var close = await db.PreorderSettlements.IgnoreQueryFilters().SingleAsync();
            // 1_150_000 counted − 1_200_000 expected = −50_000 cents. The single settlement source
            // is the one cash payment.
            Assert.Equal((1_200_000L, 1_200_000L, 1_150_000L, -50_000L, "Faltaron $ 500"), (close.CollectedCents, close.ExpectedCashCents, close.CountedCashCents, close.DifferenceCents, close.Note));
            Assert.Equal(1, await db.PreorderSettlementSources.IgnoreQueryFilters().CountAsync(s => s.SettlementId == close.Id));
        });

        var rows = Sheet(await (await store.GetAsync("/Preventas/Jornadas?handler=Exportar&UserKey=dueno")).Content.ReadAsByteArrayAsync());
        // Row 0 is the header. Row 1 is the payment movement, now settled, and row 2 is the
        // confirmed close.
        Assert.Equal(["Movimiento", $"#{id:D5}", "Tienda La Esquina", "Cobro", "Efectivo", "$ 12.000", "Efectivo", "Liquidado"], At(rows[1], 0, 2, 3, 4, 5, 6, 7, 8));
        Assert.Equal(["Cierre confirmado", "dueno", "Liquidación", "$ 11.500"], At(rows[2], 0, 3, 4, 6));
        Assert.Matches("^Diferencia: .*500", rows[2][8]);
    }

    [Fact]
    public async Task The_preorder_reports_sum_the_orders_by_seller_and_state()
    {
        using var web = new WebStart();
        const string slug = "preventa-reportes";
        var (store, id) = await DispatchedAsync(web, slug, "12000");
        await PreorderAsync(web, slug, ((await OrderAsync(web, slug, id)).Lines.Single(l => l.ProductName == "Café").ProductId, 1));

        var report = await (await store.GetAsync("/Preventas/Reportes")).TextAsync();
        var operators = Regex.Match(report, "Por preventista.*?<tbody>(.*?)</tbody>", RegexOptions.Singleline).Groups[1].Value;
        // Tags are replaced by spaces and whitespace is collapsed so that the row reads as one
        // line. Two orders total 32.000 + 6.000 = 38.000; 12.000 has been collected, leaving
        // 26.000.
        Assert.Equal("dueno 2 0 $ 38.000 $ 12.000 $ 26.000", Regex.Replace(Regex.Replace(operators, "<[^>]+>", " "), "\\s+", " ").Trim());
        var states = Regex.Match(report, "Por estado.*?<tbody>(.*?)</tbody>", RegexOptions.Singleline).Groups[1].Value;
        Assert.Contains("Despachado", states);
        Assert.Contains("Creado", states);
        // A range in 2020 holds none of this test's orders, so the report shows its empty message.
        Assert.Contains("Sin pedidos", await (await store.GetAsync("/Preventas/Reportes?Desde=2020-01-01&Hasta=2020-01-31")).TextAsync());
    }

    [Fact]
    public async Task A_dispatch_beyond_the_stock_left_is_refused_with_the_workflows_message()
    {
        using var web = new WebStart();
        const string slug = "preventa-sin-stock";
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, slug);
        var id = await PreorderAsync(web, slug, (coffee, 8));
        await CommandAsync(web, store, slug, id, "State", new() { ["next"] = "Aprobado" });
        // The counter sells four of the ten cafés the approved order counts on.
        await PointOfSaleTests.SellAsync(store, [new { productId = coffee, quantity = 4 }], "cash", "30000");

        // The approved order needs 8 cafés, but only 6 are left after the counter sale, so the
        // dispatch is refused.
        var page = await CommandAsync(web, store, slug, id, "State", new() { ["next"] = "Despachado", ["creditDays"] = "30" });
        Assert.Contains("No hay stock suficiente para este pedido.", page);
        var order = await OrderAsync(web, slug, id);
        // The refused dispatch leaves the order approved, with no sale created.
        Assert.Equal(("Aprobado", (int?)null), (order.Status, order.SaleId));
    }

    [Fact]
    public async Task A_payment_beyond_the_balance_is_refused_with_the_workflows_message()
    {
        using var web = new WebStart();
        const string slug = "preventa-sobrepago";
        var (store, id) = await DispatchedAsync(web, slug, "30000");

        // The balance is 2000 (200_000 cents), so 2000.01 is one cent too much and is refused.
        var page = await CommandAsync(web, store, slug, id, "Pay", new() { ["amount"] = "2000.01", ["method"] = "cash" });
        Assert.Contains("El cobro supera el saldo o el crédito ya está cerrado.", page);
        await web.RunAsync(async db =>
        {
            var order = await OrderAsync(web, slug, id);
            // The refused payment left the sale's credit balance unchanged.
            Assert.Equal(200_000L, (await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == order.SaleId)).CreditBalanceCents);
        });
    }
}
