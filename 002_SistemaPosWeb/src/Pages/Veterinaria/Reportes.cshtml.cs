/*
 * Lists every appointment in the date range, of any status and newest first, with its service's
 * catalog price and commission. TotalCents sums the price column. Services and professionals are
 * loaded whole into dictionaries. Missing ones fall back to placeholder names and zero amounts.
 * Non-veterinary tenants get 404.
 */
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Pages.Veterinaria;
public sealed class ReportesModel(PosDbContext db, TenantContext tenant) : PageModel
{
    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    public List<Row> Rows { get; private set; } = [];
    /// <summary>
    /// Sums rows of every status, not only billed ones.
    /// </summary>
    public long TotalCents => Rows.Sum(x => x.ValueCents);
    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsVeterinary) return NotFound();
        // Without Desde, the range covers the last 30 days including today. The days are the
        // clinic's (Bogotá), as visits are entered; the end is exclusive at the next midnight.
        var from = DeliveryService.ToUtc((Desde ?? DeliveryService.LocalToday.AddDays(-29)).Date);
        var to = DeliveryService.ToUtc((Hasta ?? DeliveryService.LocalToday).Date.AddDays(1));
        var visits = await db.ServiceAppointments.AsNoTracking().Where(x => x.StartsUtc >= from && x.StartsUtc < to).OrderByDescending(x => x.StartsUtc).ToListAsync();
        var services = await db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x => x.Id);
        var professionals = await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x => x.Id);
        Rows = visits.Select(x =>
        {
            // A visit with no professional looks up id 0; if no profile has that id, the row shows
            // "Sin profesional".
            services.TryGetValue(x.ServiceId, out var service); professionals.TryGetValue(x.ProfessionalId ?? 0, out var professional);
            // The value is the catalog price at query time, not an amount taken from a sale, and
            // the commission is computed from it with 1.
            var value = service?.PriceCents ?? 0; var commission = service?.BarberCommission(value, 1) ?? 0;
            return new Row(x.StartsUtc, x.Status, service?.Name ?? "Servicio", professional?.FullName ?? "Sin profesional", value, commission);
        }).ToList();
        return Page();
    }
    public sealed record Row(DateTime Date, string Status, string Service, string Professional, long ValueCents, long CommissionCents);
}
