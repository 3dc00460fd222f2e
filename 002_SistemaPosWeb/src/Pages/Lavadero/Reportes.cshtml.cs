/*
 * Builds the car-wash sales report page for the current tenant. It loads the vehicle orders, keeps
 * those inside the optional date range, and prices each one from its linked sale or from current
 * product prices. It then groups the result into wash, washer, add-on, daily and per-plate
 * summaries, and the per-plate list is sorted by the table's requested column.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Lavadero;

public sealed class ReportesModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public List<WashReportOrder> Orders { get; private set; } = [];
    public List<WashAggregateRow> WashSales { get; private set; } = [];
    public List<WashAggregateRow> WasherSales { get; private set; } = [];
    public List<WashAggregateRow> AdditionalSales { get; private set; } = [];
    public List<WashAggregateRow> DailySales { get; private set; } = [];
    public List<WashVehicleReportRow> VehicleRows { get; private set; } = [];
    public TableState Table { get; private set; } = null!;
    public int VehiclesAttended => Orders.Select(x => x.Plate).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    public long TotalRevenue => Orders.Sum(x => x.TotalCents);
    public int TotalServices => Orders.Sum(x => x.Lines.Sum(line => line.Quantity));
    [BindProperty(SupportsGet = true)]
    public DateTime? From { get; set; }
    [BindProperty(SupportsGet = true)]
    public DateTime? To { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // Tenants that are not car washes get a 404, so the report queries never run for them.
        if (!tenant.IsCarWash)
        {
            return NotFound();
        }

        Table = new TableState(Request, "plate", ["plate", "visits", "status", "total"]);
        await LavaderoVehicleSchema.EnsureAsync(db);
        // All vehicle orders are loaded newest first. The date filter is applied later in memory
        // because it compares local time, not UTC.
        var orders = await db.RestaurantOrders.AsNoTracking().Include(x => x.Lines).Where(x => x.Note.StartsWith("VEHICULO|")).OrderByDescending(x => x.CreatedUtc).ToListAsync();
        // Only orders whose VentaSolicitud marker parses as a Guid can be matched to a sale.
        var requests = orders.Select(x => Marker(x.Note, "VentaSolicitud")).Where(x => Guid.TryParse(x, out _)).Select(Guid.Parse).ToList();
        // The sales query is skipped when no order has a valid request id.
        var sales = requests.Count == 0 ? [] : await db.Sales.AsNoTracking().Where(x => requests.Contains(x.RequestId)).ToDictionaryAsync(x => x.RequestId);
        var prices = await db.Products.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.PriceCents);
        var from = From?.Date;
        // The upper bound is exclusive and one day past To, so choosing a To day includes all of
        // that day's orders.
        var to = To?.Date.AddDays(1);
        Orders = orders
            .Where(x => (!from.HasValue || x.CreatedUtc.ToLocalTime() >= from.Value) && (!to.HasValue || x.CreatedUtc.ToLocalTime() < to.Value))
            .Select(order =>
            {
                var requestIdraw = Marker(order.Note, "VentaSolicitud");
                var requestId = Guid.TryParse(requestIdraw, out var id) ? id : Guid.Empty;
                // A linked sale's total wins. Otherwise lines are priced at the current list
                // price; for example, a price of 1500 with quantity 2 gives 3000, and lines with
                // no product or an unknown product add 0.
                var total = requestId != Guid.Empty && sales.TryGetValue(requestId, out var sale) ? sale.TotalCents : order.Lines.Sum(line => line.ProductId.HasValue && prices.TryGetValue(line.ProductId.Value, out var price) ? price * line.Quantity : 0);
                // Closed orders are shown as invoiced; any other status passes through unchanged.
                var status = order.Status == "Cerrada" ? "Facturado" : order.Status;
                return new WashReportOrder(order.Id, order.CreatedUtc, Marker(order.Note, "Placa"), order.OperatorName, status, order.Lines.ToList(), total, prices);
            })
            .ToList();
        WashSales = Aggregate(Orders.SelectMany(x => x.Lines.Where(line => line.Station.Equals("Lavados", StringComparison.OrdinalIgnoreCase)).Select(line => (line.ProductName, line.Quantity, Value: Price(line, prices)))));
        // Orders with a blank washer are grouped under "Sin lavador". The value here sums order
        // totals, while the wash and add-on groups price lines at list price.
        WasherSales = Aggregate(Orders.GroupBy(x => string.IsNullOrWhiteSpace(x.Washer) ? "Sin lavador" : x.Washer).Select(group => (group.Key, group.Sum(x => x.Lines.Sum(line => line.Quantity)), group.Sum(x => x.TotalCents))));
        AdditionalSales = Aggregate(Orders.SelectMany(x => x.Lines.Where(line => line.Station.Equals("Adicionales", StringComparison.OrdinalIgnoreCase)).Select(line => (line.ProductName, line.Quantity, Value: Price(line, prices)))));
        // Days are keyed by local date. Aggregate then sorts them by value, not chronologically.
        DailySales = Aggregate(Orders.GroupBy(x => x.CreatedUtc.ToLocalTime().Date).Select(group => (group.Key.ToString("yyyy-MM-dd"), group.Sum(x => x.Lines.Sum(line => line.Quantity)), group.Sum(x => x.TotalCents))));
        // Each plate's status comes from its most recent order.
        var rows = Orders.GroupBy(x => x.Plate).Select(group => new WashVehicleReportRow(group.Key, group.Count(), group.OrderByDescending(x => x.CreatedUtc).First().Status, group.Sum(x => x.TotalCents))).ToList();
        // Any unrecognised sort key falls back to ordering by plate, and ties on other columns are
        // broken by plate.
        var ordered = (Table.Sort, Table.Desc) switch
        {
            ("visits", true) => rows.OrderByDescending(x => x.Visits).ThenBy(x => x.Plate),
            ("visits", false) => rows.OrderBy(x => x.Visits).ThenBy(x => x.Plate),
            ("status", true) => rows.OrderByDescending(x => x.Status).ThenBy(x => x.Plate),
            ("status", false) => rows.OrderBy(x => x.Status).ThenBy(x => x.Plate),
            ("total", true) => rows.OrderByDescending(x => x.TotalCents).ThenBy(x => x.Plate),
            ("total", false) => rows.OrderBy(x => x.TotalCents).ThenBy(x => x.Plate),
            (_, true) => rows.OrderByDescending(x => x.Plate),
            _ => rows.OrderBy(x => x.Plate),
        };
        VehicleRows = Table.LoadInMemory(rows, ordered);
        return Page();
    }

    /// <summary>
    /// Uses the same list-price rule as the fallback total, so a line with no product or an unknown
    /// product is worth 0.
    /// </summary>
    private static long Price(RestaurantOrderLine line, IReadOnlyDictionary<int, long> prices) => line.ProductId.HasValue && prices.TryGetValue(line.ProductId.Value, out var price) ? price * line.Quantity : 0;
    /// <summary>
    /// Rows with the same name are merged with summed quantity and value, highest value first.
    /// </summary>
    private static List<WashAggregateRow> Aggregate(IEnumerable<(string Name, int Quantity, long Value)> rows) => rows.GroupBy(x => x.Name).Select(group => new WashAggregateRow(group.Key, group.Sum(x => x.Quantity), group.Sum(x => x.Value))).OrderByDescending(x => x.Value).ToList();
    /// <summary>
    /// Splits the note on '|' and returns the trimmed text after the first "key:" segment, matched
    /// case-insensitively; for example, "Placa: ABC123" gives "ABC123". A missing key returns an
    /// empty string.
    /// </summary>
    private static string Marker(string note, string key) => note.Split('|', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..].Trim() ?? "";
}
