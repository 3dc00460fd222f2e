/*
 * Lists payroll settlements tagged as barber work for a date range, optionally for one employee,
 * and only for services tenants. The GET handler loads the employee dropdown, then filters
 * settlements by note prefix and period start, newest payment first, and TotalCents sums what was
 * loaded.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Reportes.Barberia;

public sealed class LiquidacionesModel : PageModel
{
  private readonly PosDbContext db;
  private readonly TenantContext tenant;

  // Option for the barber filter.
  public sealed record BarberoOption(int Id, string Name);

  public LiquidacionesModel(PosDbContext db, TenantContext tenant)
  {
    this.db = db;
    this.tenant = tenant;
    Rows = new();
    Barberos = new();
  }

  [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
  [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
  [BindProperty(SupportsGet = true)] public int? BarberoId { get; set; }

  /// <summary>
  /// With no Desde the range starts 29 days before today (UTC), so the default span is 30 days
  /// including today.
  /// </summary>
  public DateTime Start => (Desde ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
  public DateTime End => (Hasta ?? DateTime.UtcNow.Date).Date;

  public List<PayrollSettlement> Rows { get; private set; }
  public List<BarberoOption> Barberos { get; private set; }

  /// <summary>
  /// Returns zero when no settlements matched.
  /// </summary>
  public long TotalCents => Rows.Sum(x => x.GrossCents);

  public async Task<IActionResult> OnGetAsync()
  {
    // Other tenants get 404 before any query runs.
    if (!tenant.IsServices) return NotFound();

    // Populate the barber filter dropdown.
    Barberos = await db.EmployeeProfiles.AsNoTracking()
      .Where(x => x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista")
      .OrderBy(x => x.FullName)
      .Select(x => new BarberoOption(x.OperatorId, x.FullName))
      .ToListAsync();

    // Exclusive bound one day past End, so periods starting at any time on the End date are
    // included.
    var end = End.AddDays(1);

    var q = db.PayrollSettlements.AsNoTracking()
      .Where(x => x.Note.StartsWith("BARBERIA|") &&
                  x.PeriodStartUtc >= Start &&
                  x.PeriodStartUtc < end);

    if (BarberoId.HasValue)
      q = q.Where(x => x.OperatorId == BarberoId.Value);

    Rows = await q.OrderByDescending(x => x.PaidUtc).ToListAsync();

    return Page();
  }
}
