/*
 * Lists preventive orders: per-status counts over every order, a filtered list of at most 500
 * newest orders with their linked sales, and a spreadsheet export of all orders. Both handlers
 * load orders first, then fetch only the sales those orders reference, keyed by id.
 */
using System.Data;
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Preventas;

public sealed class IndexModel(PosDbContext db) : PageModel
{
    public List<PreventiveOrder> Orders { get; private set; } = [];
    public Dictionary<int, Sale> Sales { get; private set; } = [];
    public Dictionary<string, int> Counts { get; private set; } = [];
    public TableState Table { get; private set; } = null!;
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public string? Status { get; set; }

    public async Task OnGetAsync()
    {
        // Counts cover the whole table, not the Search/Status filter, so per-status totals stay
        // the same while a filter is applied.
        Counts = await db.PreventiveOrders.AsNoTracking().GroupBy(o => o.Status).Select(g => new { State = g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.State, x => x.Count);
        // The filter and the 500-row cap run in the database before TableState, so in-memory
        // sorting only reorders these rows.
        Orders = await PreventiveSearch.Apply(db.PreventiveOrders.AsNoTracking(), Search, Status).OrderByDescending(x => x.CreatedUtc).Take(500).ToListAsync();
        int[] saleIds = Orders.Where(o => o.SaleId.HasValue).Select(o => o.SaleId!.Value).ToArray();
        Sales = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
        Table = new TableState(Request, "date", ["date"], true);
        Orders = Table.LoadInMemory(Orders, Orders.OrderByDescending(x => x.CreatedUtc));
    }

    public async Task<IActionResult> OnGetExportarAsync()
    {
        List<PreventiveOrder> orders = await db.PreventiveOrders.AsNoTracking().OrderByDescending(o => o.CreatedUtc).ToListAsync();
        int[] saleIds = orders.Where(o => o.SaleId.HasValue).Select(o => o.SaleId!.Value).ToArray();
        Dictionary<int, Sale> sales = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
        var rows = orders.Select(order =>
        {
            Sale? sale = order.SaleId is { } id ? sales.GetValueOrDefault(id) : null;
            // Control uses the sale's net total when a sale exists: 50000 total minus 8000
            // returned gives 42000 cents. Otherwise it uses the order's own total, and Saldo shows
            // a dash.
            return (IReadOnlyList<string>)new[] { $"#{order.Id:D5}", Display.LocalDate(order.CreatedUtc), order.CustomerName, order.UserKey, order.Status, Money(sale is null ? order.TotalCents : sale.TotalCents - sale.ReturnedCents), sale is null ? "—" : Money(sale.CreditBalanceCents) };
        });
        byte[] bytes = ReportExcelService.Create("Preventas", ["N°", "Fecha", "Cliente", "Usuario", "Estado", "Control", "Saldo"], rows);
        // The file name stamps the export at UTC minus six hours.
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"preventistas-{DateTime.UtcNow.AddHours(-6):yyyyMMdd-HHmm}.xlsx");
    }

    /// <summary>
    /// Cents become a currency decimal, and C0 prints it with no fraction. For example, 123456
    /// cents is 1234.56 and shows as a whole amount in es-CO format.
    /// </summary>
    internal static string Money(long cents) => ((decimal)cents / 100m).ToString("C0", CultureInfo.GetCultureInfo("es-CO"));
}
