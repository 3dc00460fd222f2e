/*
 * Builds a per-chair report for services tenants, counting appointments and summing sale-line
 * amounts in cents over an inclusive date range. Appointment counts and sales totals are grouped
 * by chair id, then merged into one row list keyed by the chair's display name. After merging, the
 * list is sorted, filtered by chair and search text, totalled and paged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Reportes.Barberia;

public sealed class SillasModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public const int PageSize = 20;

    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    [BindProperty(SupportsGet = true)] public string? Silla { get; set; }
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public int PageNumber { get; set; } = 1;

    /// <summary>
    /// With no dates given, the range covers the last 30 days including today: today minus 29
    /// through today.
    /// </summary>
    public DateTime Start => (Desde ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
    public DateTime End => (Hasta ?? DateTime.UtcNow.Date).Date;
    public List<Row> Rows { get; private set; } = [];
    public List<string> ChairOptions { get; private set; } = [];
    public long TotalCents { get; private set; }
    public int TotalRows { get; private set; }
    /// <summary>
    /// For example, 41 rows give ceil(2.05) = 3 pages, and 0 rows still give 1 page, so clamping
    /// PageNumber always has a valid upper bound.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalRows / (double)PageSize));

    public async Task<IActionResult> OnGetAsync()
    {
        // Tenants that are not services tenants get a 404.
        if (!tenant.IsServices) return NotFound();
        // Using the start of the next day as an exclusive bound includes the whole End day.
        var to = End.AddDays(1);
        var appts = await db.ServiceAppointments.AsNoTracking()
            .Where(x => x.StartsUtc >= Start && x.StartsUtc < to && x.ChairId != null).ToListAsync();
        // Chair names are looked up by id in this table; ids with no entry are shown as "Silla sin
        // nombre".
        var tables = await db.RestaurantTables.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        Rows = appts.GroupBy(x => x.ChairId!.Value).Select(g => new Row(tables.GetValueOrDefault(g.Key, "Silla sin nombre"), g.Count(), 0)).ToList();
        var sales = await (from sale in db.Sales.AsNoTracking()
            join line in db.SaleLines.AsNoTracking() on sale.Id equals line.SaleId
            where sale.CreatedUtc >= Start && sale.CreatedUtc < to && sale.ChairId != null
            select new { sale.ChairId, line.Quantity, line.UnitPriceCents }).ToListAsync();
        foreach (var sale in sales.GroupBy(x => x.ChairId!.Value))
        {
            // Sales are merged into appointment rows by display name, not by chair id.
            var existing = Rows.FirstOrDefault(x => x.Name == tables.GetValueOrDefault(sale.Key, "Silla sin nombre"));
            var total = sale.Sum(x => x.Quantity * x.UnitPriceCents);
            if (existing is null) Rows.Add(new Row(tables.GetValueOrDefault(sale.Key, "Silla sin nombre"), 0, total));
            else { Rows.Remove(existing); Rows.Add(existing with { SalesCents = existing.SalesCents + total }); }
        }
        Rows = Rows.OrderByDescending(x => x.SalesCents).ThenByDescending(x => x.Appointments).ToList();
        // Options are taken before filtering, so the chair list still shows every chair after a
        // filter is applied.
        ChairOptions = Rows.Select(x => x.Name).OrderBy(x => x).ToList();
        if (!string.IsNullOrWhiteSpace(Silla)) Rows = Rows.Where(x => string.Equals(x.Name, Silla, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!string.IsNullOrWhiteSpace(Search)) Rows = Rows.Where(x => x.Name.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        TotalRows = Rows.Count; TotalCents = Rows.Sum(x => x.SalesCents);
        // Clamping happens after filtering, so a page number past the last page falls back to the
        // last page.
        PageNumber = Math.Clamp(PageNumber, 1, TotalPages);
        Rows = Rows.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToList();
        return Page();
    }

    public sealed record Row(string Name, int Appointments, long SalesCents);
}
