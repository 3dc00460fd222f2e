/*
 * Builds a per-service sales report for services-type tenants. OnGetAsync loads sale lines in a
 * date window whose product codes mark them as services or complements, and computes each line's
 * barber commission and business share. It then groups the lines by product name, filters by the
 * chosen service and search text, totals the result and cuts out one page, all steered by the
 * query-bound properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Reportes.Barberia;

public sealed class ServiciosModel : PageModel
{
    public const int PageSize = 20;
    private readonly PosDbContext db;
    private readonly TenantContext tenant;

    public ServiciosModel(PosDbContext db, TenantContext tenant)
    {
        this.db = db;
        this.tenant = tenant;
        PageNumber = 1;
        Rows = new List<Row>();
        ServiceOptions = new List<string>();
    }

    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    [BindProperty(SupportsGet = true)] public string? Servicio { get; set; }
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public int PageNumber { get; set; }
    /// <summary>
    /// With no Desde, the window opens 29 days before today (UTC), so together with End it spans 30
    /// calendar days; the time of day is dropped.
    /// </summary>
    public DateTime Start => (Desde ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
    public DateTime End => (Hasta ?? DateTime.UtcNow.Date).Date;
    public List<Row> Rows { get; private set; }
    public List<string> ServiceOptions { get; private set; }
    public long TotalCents { get; private set; }
    public int TotalUnits { get; private set; }
    public long TotalBarberCents { get; private set; }
    public long TotalBusinessCents { get; private set; }
    public int TotalRows { get; private set; }
    /// <summary>
    /// For example, 41 rows give ceil(2.05) = 3 pages; zero rows still give 1, so the clamp on
    /// PageNumber always has a valid upper bound.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalRows / (double)PageSize));

    public async Task<IActionResult> OnGetAsync()
    {
        // Tenants that are not services tenants get a 404 rather than an empty report.
        if (!tenant.IsServices)
            return NotFound();

        // This is an exclusive bound one day past End, so sales at any time on the End day are
        // included.
        var to = End.AddDays(1);
        var lines = await db.SaleLines.AsNoTracking()
            .Join(
                db.Sales.AsNoTracking(),
                line => line.SaleId,
                sale => sale.Id,
                (line, sale) => new { line, sale })
            .Where(x => x.sale.CreatedUtc >= Start && x.sale.CreatedUtc < to
                && (x.line.ProductCode.StartsWith("SERVICIO-") || x.line.ProductCode.StartsWith("COMPLEMENTO-")))
            .Select(x => new { x.line.ProductCode, x.line.ProductName, x.line.Quantity, x.line.UnitPriceCents })
            .ToListAsync();
        var services = await db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x => x.Id);
        var complements = await db.ServiceComplements.AsNoTracking().ToDictionaryAsync(x => x.Id);
        var commissioned = lines.Select(line => {
            long barberCents = 0;
            // "SERVICIO-" is 9 characters, so the slice is the numeric id; an unparseable or
            // unknown id leaves the commission at 0.
            if (line.ProductCode.StartsWith("SERVICIO-") && int.TryParse(line.ProductCode[9..], out var serviceId) && services.TryGetValue(serviceId, out var service))
                barberCents = service.BarberCommission(line.UnitPriceCents * line.Quantity, line.Quantity);
            else if (line.ProductCode.StartsWith("COMPLEMENTO-") && int.TryParse(line.ProductCode[12..], out var complementId) && complements.TryGetValue(complementId, out var complement))
                barberCents = complement.ProfessionalCommissionMode == "percentage"
                    ? line.UnitPriceCents * line.Quantity * complement.ProfessionalCommissionValue / 10000
                    : complement.ProfessionalCommissionValue * line.Quantity;
            var totalCents = line.UnitPriceCents * line.Quantity;
            // The business share is floored at 0 when the commission exceeds the line total.
            return new Row(line.ProductName, line.Quantity, totalCents, barberCents, Math.Max(0, totalCents - barberCents));
        });

        // Lines are merged by display name, so different codes that share a name fold into one
        // row.
        Rows = commissioned.GroupBy(x => x.Name)
            .Select(g => new Row(g.Key, g.Sum(x => x.Quantity), g.Sum(x => x.TotalCents), g.Sum(x => x.BarberCents), g.Sum(x => x.BusinessCents)))
            .OrderByDescending(x => x.TotalCents)
            .ToList();
        // Options are taken before filtering, so the picker still lists every name sold in the
        // window.
        ServiceOptions = Rows.Select(x => x.Name).OrderBy(x => x).ToList();
        if (!string.IsNullOrWhiteSpace(Servicio))
            Rows = Rows.Where(x => string.Equals(x.Name, Servicio, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!string.IsNullOrWhiteSpace(Search))
            Rows = Rows.Where(x => x.Name.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // Totals are computed after filtering but before paging, so they cover every page.
        TotalRows = Rows.Count;
        TotalCents = Rows.Sum(x => x.TotalCents);
        TotalUnits = Rows.Sum(x => x.Quantity);
        TotalBarberCents = Rows.Sum(x => x.BarberCents);
        TotalBusinessCents = Rows.Sum(x => x.BusinessCents);
        PageNumber = Math.Clamp(PageNumber, 1, TotalPages);
        Rows = Rows.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToList();

        return Page();
    }

    public sealed record Row(string Name, int Quantity, long TotalCents, long BarberCents, long BusinessCents);
}
