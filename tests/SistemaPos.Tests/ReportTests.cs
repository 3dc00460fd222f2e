/*
 * Checks the report pages against business created through the store's own pages rather than rows
 * seeded into the database. StoreWithBusinessAsync makes a cash sale, a credit purchase and an
 * expense. Rows turns the first table body of a page into the cell text a reader sees, and Sheet
 * does the same for an exported workbook, so page and export can be compared cell by cell. The
 * tests cover the sales, supplier balance, expense, kardex and payroll reports, the Excel export,
 * an inverted period and the audit trail with its filters.
 */
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace SistemaPos.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// A store with, made through its pages: a cash sale of two coffees ($ 12.000), a purchase of five
    /// coffees received on 30 days' credit ($ 15.000) and an expense ($ 85.000).
    /// </summary>
    private static async Task<(HttpClient Store, int Sale)> StoreWithBusinessAsync(WebStart web, string slug)
    {
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, slug);
        // Two coffees paid with 15000 in cash. The sale is $ 12.000, so each coffee costs 6000
        // here. The sale id comes from the receipt redirect.
        var sale = int.Parse((await PointOfSaleTests.SellAsync(store, [new { productId = coffee, quantity = 2 }], "cash", "15000")).Location().Split("receiptId=")[1]);

        // No contact or phone is sent; the next read shows the supplier is saved without them.
        await store.PostFormAsync("/Proveedores/Editar", new() { ["Input.Name"] = "Distribuidora Sur", ["Input.Document"] = "900555", ["Input.CreditDays"] = "30", ["Input.Active"] = "true" });
        int supplier = 0;
        await web.RunAsync(async db => supplier = (await db.Suppliers.IgnoreQueryFilters().SingleAsync()).Id);
        var order = int.Parse((await store.PostFormAsync("/Pedidos/Crear", new()
        {
            ["Input.RequestId"] = Guid.NewGuid().ToString(), ["Input.SupplierId"] = supplier.ToString(), ["Input.Credit"] = "true", ["Input.CreditDays"] = "30",
            ["Input.Lines[0].ProductId"] = coffee.ToString(), ["Input.Lines[0].Quantity"] = "5", ["Input.Lines[0].UnitCost"] = "3000"
        })).Location().Split("id=")[1]);
        (Guid Version, int Line) pending = default;
        // The receive form needs the order's Version and the id of its only line, and both are
        // read in one query.
        await web.RunAsync(async db => pending = await db.PurchaseOrders.IgnoreQueryFilters().Where(o => o.Id == order).Select(o => ValueTuple.Create(o.Version, o.Lines.Single().Id)).SingleAsync());
        // Receives all 5 coffees on credit with invoice reference FAC-77: 5 × 3000 = $ 15.000 owed
        // and nothing paid.
        await store.PostFormAsync($"/Pedidos/Recibir?id={order}", new()
        {
            ["Input.RequestId"] = Guid.NewGuid().ToString(), ["Input.Version"] = pending.Version.ToString(), ["Input.PayNow"] = "false", ["Input.CreditDays"] = "30", ["Input.Method"] = "cash",
            ["Input.Reference"] = "FAC-77", ["Input.Lines[0].LineId"] = pending.Line.ToString(), ["Input.Lines[0].Received"] = "true", ["Input.Lines[0].Quantity"] = "5"
        });

        // Creates the Servicios category that the expense below names.
        await store.PostFormAsync("/Gastos/Categorias", new() { ["Input.Name"] = "Servicios" });
        await store.PostFormAsync("/Gastos", new() { ["Input.Category"] = "Servicios", ["Input.Description"] = "Energía de marzo", ["Input.Amount"] = "85000", ["Input.PaymentMethod"] = "Efectivo", ["Input.Reference"] = "LUZ-3" });
        return (store, sale);
    }

    /// <summary>The cells of each body row of the page's tables, as a reader sees them.</summary>
    private static List<string[]> Rows(string html) =>
        Regex.Matches(Regex.Match(html, "<tbody>(.*?)</tbody>", RegexOptions.Singleline).Groups[1].Value, "<tr>(.*?)</tr>", RegexOptions.Singleline)
            .Select(row => Regex.Matches(row.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline)
                .Select(cell => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(cell.Groups[1].Value, "<[^>]+>", " ")), "\\s+", " ").Trim()).ToArray()).ToList();

    /// <summary>
    /// Picks the given columns of a row in the order asked, so assertions can skip cells such as
    /// dates and row numbers.
    /// </summary>
    private static string[] At(string[] row, params int[] columns) => columns.Select(column => row[column]).ToArray();

    /// <summary>
    /// Reads the only worksheet of an export as rows of strings. Every used row is read across to
    /// the last used column, so empty cells come back as empty strings, and runs of whitespace
    /// become one space, as Rows does for the page.
    /// </summary>
    private static List<string[]> Sheet(byte[] xlsx)
    {
        using var book = new XLWorkbook(new MemoryStream(xlsx));
        var sheet = book.Worksheets.Single();
        // ClosedXML numbers columns from 1, so the range starts at 1.
        return sheet.RowsUsed().Select(row => Enumerable.Range(1, sheet.LastColumnUsed()!.ColumnNumber())
            .Select(column => Regex.Replace(row.Cell(column).GetString(), "\\s+", " ")).ToArray()).ToList();
    }

    [Fact]
    public async Task A_report_lists_for_its_period_the_sales_purchases_and_expenses_made_through_the_pages()
    {
        using var web = new WebStart();
        var (store, sale) = await StoreWithBusinessAsync(web, "reporte-periodo");

        // The default report is sales. Columns 1, 3 and 6 hold the sale number, the payment method
        // and the total.
        var sales = Rows(await (await store.GetAsync("/Reportes")).TextAsync());
        Assert.Equal([$"#{sale}", "Efectivo", "$ 12.000"], At(sales.Single(), 1, 3, 6));
        // The supplier balance row from its third cell on: supplier, invoice reference, total,
        // paid and balance of the credit receipt.
        Assert.Equal(["Distribuidora Sur", "FAC-77", "$ 15.000", "$ 0", "$ 15.000"], Rows(await (await store.GetAsync("/Reportes?Tipo=saldos-proveedores")).TextAsync()).Single()[2..]);
        // The expense row without its first cell, which holds the date: category, description,
        // method, user, reference and amount.
        Assert.Equal(["Servicios", "Energía de marzo", "Efectivo", "dueno", "LUZ-3", "$ 85.000"], Rows(await (await store.GetAsync("/Reportes?Tipo=gastos")).TextAsync()).Single()[1..]);
        // The kardex, searched by the coffee's code, holds the purchase entry and the sale.
        // Sorting the kinds makes the check independent of row order.
        Assert.Equal(["Entrada", "Venta"], Rows(await (await store.GetAsync("/Reportes?Tipo=kardex&Buscar=CAF")).TextAsync()).Select(row => row[1]).Order());

        // A period before the store existed lists nothing.
        Assert.Contains("Sin registros", await (await store.GetAsync("/Reportes?Tipo=gastos&Desde=2020-01-01&Hasta=2020-01-31")).TextAsync());
    }

    [Fact]
    public async Task The_export_opens_as_a_workbook_with_the_headers_and_rows_of_the_page()
    {
        using var web = new WebStart();
        var (store, _) = await StoreWithBusinessAsync(web, "reporte-excel");
        // A second expense with an empty reference, so the export must carry an empty cell in that
        // column.
        await store.PostFormAsync("/Gastos", new() { ["Input.Category"] = "Servicios", ["Input.Description"] = "Agua", ["Input.Amount"] = "30000", ["Input.PaymentMethod"] = "Efectivo", ["Input.Reference"] = "" });

        var page = await (await store.GetAsync("/Reportes?Tipo=gastos")).TextAsync();
        // The same report served through the Exportar handler instead of as a page.
        var export = await store.GetAsync("/Reportes?handler=Exportar&Tipo=gastos");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", export.Content.Headers.ContentType!.MediaType);
        var sheet = Sheet(await export.Content.ReadAsByteArrayAsync());

        // The page's header texts, with tags and the sort arrows removed, to match the sheet's
        // first row.
        var headers = Regex.Matches(Regex.Match(page, "<thead>(.*?)</thead>", RegexOptions.Singleline).Groups[1].Value, "<th[^>]*>(.*?)</th>", RegexOptions.Singleline)
            .Select(th => WebUtility.HtmlDecode(Regex.Replace(th.Groups[1].Value, "<[^>]+>|[↕↓↑]", "")).Trim()).ToArray();
        Assert.Equal(headers, sheet[0]);
        // The page shows dates in the store's zone and the sheet in the server's, so the first
        // column is left out of the comparison.
        Assert.Equal(Rows(page).Select(row => row[1..]), sheet.Skip(1).Select(row => row[1..]));
        // Two expenses give two data rows below the header.
        Assert.Equal(2, sheet.Count - 1);
    }

    [Fact]
    public async Task A_period_that_ends_before_it_starts_is_refused_with_no_rows_and_an_export_of_headers_only()
    {
        using var web = new WebStart();
        var (store, sale) = await StoreWithBusinessAsync(web, "reporte-invertido");
        var today = DateTime.UtcNow.Date;
        // Runs from tomorrow to yesterday by the UTC date, so the period ends before it starts.
        var period = $"Desde={today.AddDays(1):yyyy-MM-dd}&Hasta={today.AddDays(-1):yyyy-MM-dd}";

        var page = await (await store.GetAsync("/Reportes?" + period)).TextAsync();
        Assert.Contains("La fecha final no puede ser anterior a la inicial.", page);
        Assert.Empty(Rows(page));
        Assert.DoesNotContain($"#{sale}", page);
        // No Tipo is sent, so the export is of the sales report, and it holds only its header row.
        var sheet = Sheet(await (await store.GetAsync("/Reportes?handler=Exportar&" + period)).Content.ReadAsByteArrayAsync());
        Assert.Equal(new[] { new[] { "Fecha", "Venta", "Cliente", "Medio", "Descuentos", "Total" } }, sheet);
    }

    [Fact]
    public async Task The_payroll_report_lists_salaries_and_leaves_employee_loans_out()
    {
        using var web = new WebStart();
        var (store, _, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "reporte-nomina");
        // Adds employee ana. The first id is used as the shift operator and for settling, the
        // second as the employee for the loan.
        var (ana, profile) = await StaffTests.AddEmployeeAsync(web, "reporte-nomina", "ana", "Cajero", 1_000_000);
        var today = DateTime.UtcNow.Date;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == "reporte-nomina");
            // A closed shift of two hours that ended an hour ago, so ana's work falls inside
            // today's period.
            var opened = DateTime.UtcNow.AddHours(-3);
            db.CashShifts.Add(new SistemaPos.Web.Domain.CashShift { TenantId = tenant.Id, OperatorId = ana, OperatorName = "ana", OpenedUtc = opened, ClosedUtc = opened.AddHours(2), Status = "Cerrado" });
            await db.SaveChangesAsync();
        });
        var period = $"desde={today:yyyy-MM-dd}&hasta={today:yyyy-MM-dd}";
        // Settles ana's pay for today in cash.
        await store.PostFormAsync("/Nomina?" + period, new() { ["Desde"] = $"{today:yyyy-MM-dd}", ["Hasta"] = $"{today:yyyy-MM-dd}", ["OperatorId"] = ana.ToString(), ["PaymentMethod"] = "Efectivo" }, "/Nomina?handler=Liquidar");
        // A 50000 loan to ana's employee profile, in cash.
        await store.PostFormAsync("/Operacion/Prestamos", new() { ["Loan.EmployeeId"] = profile.ToString(), ["Loan.Amount"] = "50000", ["Loan.PaymentMethod"] = "Efectivo" }, "/Operacion/Prestamos?handler=Create");
        // The loan is stored as a payroll settlement too, so the table holds two rows.
        await web.RunAsync(async db => Assert.Equal(2, await db.PayrollSettlements.IgnoreQueryFilters().CountAsync()));

        var payroll = Rows(await (await store.GetAsync("/Reportes?Tipo=nomina")).TextAsync());
        // The report still shows one row for ana, so the loan row is left out.
        Assert.Equal(["ana", "2", "$ 10.000", "$ 20.000"], At(payroll.Single(), 1, 3, 4, 5));
    }

    [Fact]
    public async Task The_audit_trail_lists_a_price_change_and_a_refund_with_who_made_them()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "reporte-historial");
        // A one-coffee sale paid with 6000, its id taken from the receipt redirect.
        var sale = int.Parse((await PointOfSaleTests.SellAsync(store, [new { productId = coffee, quantity = 1 }], "cash", "6000")).Location().Split("receiptId=")[1]);
        // The refund form needs the sale's current Version, read from the hidden field on the
        // detail page.
        var saleVersion = Regex.Match(await store.GetStringAsync($"/Ventas/Detalle?id={sale}"), "name=\"Version\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        // Refunds 2500 of the 6000 sale in cash, with a reason.
        await store.PostFormAsync($"/Ventas/Detalle?id={sale}", new()
        {
            ["RefundAmount"] = "2500", ["RefundMethod"] = "Efectivo", ["RefundNote"] = "Producto vencido", ["RefundRequestId"] = Guid.NewGuid().ToString(), ["Version"] = saleVersion
        }, $"/Ventas/Detalle?id={sale}&handler=Refund");

        await store.PostFormAsync("/Categorias/Editar", new() { ["Input.Name"] = "Bebidas" });
        int drinks = 0;
        // The product editor is posted with a category id, so a category is made first and its id
        // read back.
        await web.RunAsync(async db => drinks = (await db.Categories.IgnoreQueryFilters().SingleAsync()).Id);
        // The edit form's Version, read from the page's hidden input.
        var version = Regex.Match(await store.GetStringAsync($"/Productos/Editar?id={coffee}"), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        // Raises the coffee's price from 6000 to 6500, sent as multipart form data with the other
        // fields unchanged.
        await store.PostMultipartAsync($"/Productos/Editar?id={coffee}", new()
        {
            ["Input.Id"] = coffee.ToString(), ["Input.Version"] = version, ["Input.Code"] = "CAF", ["Input.Name"] = "Café", ["Input.CategoryId"] = drinks.ToString(),
            ["Input.Price"] = "6500", ["Input.TrackStock"] = "true", ["Input.Active"] = "true"
        });

        var trail = Rows(await (await store.GetAsync("/Reportes/HistorialAcciones")).TextAsync());
        // Columns 1 to 6 read: action, subject, old value, new value, reason and the user who made
        // the change.
        Assert.Contains(trail, row => row[1..7].SequenceEqual(["Precio de catálogo", "CAF · Café", "6.000,00 COP", "6.500,00 COP", "Cambio del precio de catálogo", "dueno"]));
        // A refund has no earlier value, so its old-value cell is empty.
        Assert.Contains(trail, row => row[1..7].SequenceEqual(["Reembolso", $"Venta #{sale}", "", "2.500,00 COP", "Producto vencido", "dueno"]));
        // Filtering by action type leaves only the refund.
        Assert.Equal(["Reembolso"], Rows(await (await store.GetAsync("/Reportes/HistorialAcciones?ActionType=Reembolso")).TextAsync()).Select(row => row[1]));
        // A To date before the From date gets the message to check the search and date range.
        Assert.Contains("Revisa la búsqueda y el rango de fechas.", await (await store.GetAsync("/Reportes/HistorialAcciones?From=2026-02-02&To=2026-02-01")).TextAsync());
    }
}
