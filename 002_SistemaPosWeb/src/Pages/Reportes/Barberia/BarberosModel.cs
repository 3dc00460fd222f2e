/*
 * Builds a per-professional earnings report for services tenants, covering a date range that
 * defaults to the last 30 days. OnGetAsync merges two sources into one list of tuples. The first
 * is open or finished appointments, priced at the service list price. The second is sale lines
 * whose product code points to a service or complement, each with the professional's commission.
 * The tuples are then grouped, filtered by state, professional and search text, totalled, and
 * finally cut to one page of PageSize rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Reportes.Barberia;

public sealed class BarberosModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;
    public const int PageSize = 20;

    public BarberosModel(PosDbContext db, TenantContext tenant)
    {
        this.db = db;
        this.tenant = tenant;
        // These defaults apply when the query string omits the values, so a bare request shows
        // finished work, page one.
        Estado = "Finalizadas"; PageNumber = 1; Rows = []; Professionals = [];
    }
    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    [BindProperty(SupportsGet = true)] public int? ProfesionalId { get; set; }
    [BindProperty(SupportsGet = true)] public string? Estado { get; set; }
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public int PageNumber { get; set; }
    /// <summary>
    /// Start and End are whole days and both inclusive: with no query values the range is today
    /// minus 29 through today.
    /// </summary>
    public DateTime Start => (Desde ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
    public DateTime End => (Hasta ?? DateTime.UtcNow.Date).Date;
    public long TotalSalesCents { get; private set; }
    public long TotalEarningsCents { get; private set; }
    public List<Row> Rows { get; private set; }
    public List<ProfessionalOption> Professionals { get; private set; }
    public int TotalRows { get; private set; }
    /// <summary>
    /// Never below 1, so clamping PageNumber still works with zero rows; 45 rows give 3 pages.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalRows / (double)PageSize));
    public async Task<IActionResult> OnGetAsync()
    {
        // Non-services tenants get 404 before any query runs.
        if (!tenant.IsServices) return NotFound();
        // Runs before the sales query, which reads Sale.ProfessionalId.
        await DatabaseInitializer.EnsureSaleServiceAssignmentColumnsAsync(db);
        // End plus one day is used as an exclusive upper bound, so the whole End day is included.
        DateTime to = End.AddDays(1);
        List<ServiceAppointment> appointments = await db.ServiceAppointments.AsNoTracking().Where(x => x.StartsUtc >= Start && x.StartsUtc < to && x.Status != "Cancelada" && x.Status != "Facturada").ToListAsync();
        Dictionary<int, ServiceOffering> services = await db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x => x.Id); Dictionary<int, ServiceComplement> complements = await db.ServiceComplements.AsNoTracking().ToDictionaryAsync(x => x.Id); Dictionary<int, string> profiles = await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.FullName);
        Professionals = profiles.Select(x => new ProfessionalOption(x.Key, x.Value)).OrderBy(x => x.Name).ToList();
        // Appointments whose service no longer exists are dropped. Each one counts once, at list
        // price, with commission computed for quantity 1, dated by its local calendar day.
        List<(DateTime Date, int? ProfessionalId, string Service, string Status, long Gross, long Barber, int Count)> rows = appointments.Where(a => services.ContainsKey(a.ServiceId)).Select(a => { ServiceOffering s = services[a.ServiceId]; long commission = s.BarberCommission(s.PriceCents, 1); return (a.StartsUtc.ToLocalTime().Date, a.ProfessionalId, s.Name, a.Status, s.PriceCents, commission, 1); }).ToList();
        var saleProducts = await db.Sales.AsNoTracking()
            .Join(db.SaleLines.AsNoTracking(), sale => sale.Id, line => line.SaleId, (sale, line) => new { sale, line })
            .Where(x => x.sale.CreatedUtc >= Start && x.sale.CreatedUtc < to && x.sale.ProfessionalId.HasValue).Select(x => new { x.sale.CreatedUtc, x.sale.ProfessionalId, x.line.ProductCode, x.line.ProductName, x.line.Quantity, x.line.UnitPriceCents }).ToListAsync();
        // && binds tighter than ||, so a line passes if it has either prefix and the text after it
        // parses as an int, e.g. "SERVICIO-15" gives 15; the 9 and 12 are the prefix lengths.
        foreach (var product in saleProducts.Where(x => x.ProductCode.StartsWith("SERVICIO-", StringComparison.OrdinalIgnoreCase) && int.TryParse(x.ProductCode [9..], out _) || x.ProductCode.StartsWith("COMPLEMENTO-", StringComparison.OrdinalIgnoreCase) && int.TryParse(x.ProductCode [12..], out _)))
        {
            if (product.ProfessionalId is null) continue;
            // For example 2 units at 1500 cents give 3000 gross.
            long gross = product.UnitPriceCents * product.Quantity; long barber;
            if (product.ProductCode.StartsWith("SERVICIO-", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(product.ProductCode [9..], out int id) || !services.TryGetValue(id, out ServiceOffering? s)) continue;
                barber = s.BarberCommission(gross, product.Quantity);
            }
            else
            {
                if (!int.TryParse(product.ProductCode [12..], out int id) || !complements.TryGetValue(id, out ServiceComplement? complement)) continue;
                // Percentage values are in hundredths of a percent: 2500 on 3000 gross yields 750,
                // truncated by integer division; any other mode pays the value per unit.
                barber = complement.ProfessionalCommissionMode == "percentage" ? gross * complement.ProfessionalCommissionValue / 10000 : complement.ProfessionalCommissionValue * product.Quantity;
            }
            rows.Add((product.CreatedUtc.ToLocalTime().Date, product.ProfessionalId.Value, product.ProductName, "Venta registrada", gross, barber, product.Quantity));
        }
        // Entries with equal date, professional, service and status merge into one row summing
        // count, gross and commission; a missing or unknown professional shows "Sin asignar".
        Rows = rows.GroupBy(x => new { x.Date, x.ProfessionalId, x.Service, x.Status }).Select(g => new Row(g.Key.Date, g.Key.ProfessionalId is int id ? profiles.GetValueOrDefault(id, "Sin asignar") : "Sin asignar", g.Key.ProfessionalId, g.Key.Service, g.Key.Status, g.Sum(x => x.Count), g.Sum(x => x.Gross), g.Sum(x => x.Barber))).ToList();
        // Any Estado other than "Proceso", including null, selects finished work.
        string normalizedState = string.Equals(Estado, "Proceso", StringComparison.OrdinalIgnoreCase) ? "Proceso" : "Finalizadas";
        // "Venta registrada" rows count as finished, so sales never appear in the in-process view.
        Rows = Rows.Where(x => !ProfesionalId.HasValue || x.ProfessionalId == ProfesionalId).Where(x => normalizedState == "Proceso" ? x.Status is "Pendiente" or "Confirmada" or "En atención" : x.Status is "Finalizada" or "Atendida" or "Completada" or "Venta registrada").OrderByDescending(x => x.Date).ThenBy(x => x.Name).ThenBy(x => x.Service).ToList();
        // Search runs on grouped rows and matches name, service or status.
        if (!string.IsNullOrWhiteSpace(Search)) { string term = Search.Trim(); Rows = Rows.Where(x => x.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Service.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Status.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList(); }
        // Totals cover every filtered row, not only the current page.
        TotalRows = Rows.Count; TotalSalesCents = Rows.Sum(x => x.GrossCents); TotalEarningsCents = Rows.Sum(x => x.BarberCents);
        // Out-of-range pages are clamped: with 45 rows, page 5 becomes 3, skipping 40 and showing
        // 5.
        PageNumber = Math.Clamp(PageNumber, 1, TotalPages); Rows = Rows.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToList();
        return Page();
    }
    /// <summary>
    /// Appointments holds the summed quantity, which for sale lines is units sold rather than
    /// visits.
    /// </summary>
    public sealed record Row(DateTime Date, string Name, int? ProfessionalId, string Service, string Status, int Appointments, long GrossCents, long BarberCents);
    public sealed record ProfessionalOption(int Id, string Name);
}
