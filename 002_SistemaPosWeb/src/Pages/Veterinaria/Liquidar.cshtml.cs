/*
 * Settles veterinary commissions for a date range. LoadAsync finds the range's billed visits that
 * no sale references and sums each professional's commission from them. It then subtracts
 * veterinary settlements whose period overlaps the range. OnPostAsync reloads those rows, adds the
 * optional adjustment to the chosen professional's pending amount, and writes a payroll settlement
 * and a matching payroll expense in one save. Both handlers return 404 unless the tenant is a
 * veterinary clinic, and all amounts are whole cents.
 */
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Pages.Veterinaria;
public sealed class LiquidarModel(PosDbContext db, TenantContext tenant) : PageModel
{
    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    [BindProperty] public int ProfessionalId { get; set; }
    /// <summary>
    /// In currency units and may be negative. Math.Round on a decimal rounds half to even by
    /// default, so 12.345 becomes 1234 cents.
    /// </summary>
    [BindProperty] public decimal Ajuste { get; set; }
    [BindProperty] public string MedioPago { get; set; } = "Efectivo";
    public List<EmployeeRow> Employees { get; private set; } = [];
    public async Task<IActionResult> OnGetAsync() { if (!tenant.IsVeterinary) return NotFound(); await LoadAsync(); return Page(); }
    public async Task<IActionResult> OnPostAsync()
    {
        if (!tenant.IsVeterinary) return NotFound();
        await LoadAsync();
        // The rows were just rebuilt from the database, so the pending amount never comes from the
        // form.
        var employee = Employees.FirstOrDefault(x => x.OperatorId == ProfessionalId);
        // Rejects a total of zero or less: pending 50000 cents with Ajuste -500.00 gives 0 and
        // fails, while Ajuste -100.00 gives 40000 and passes.
        if (employee is null || employee.PendingCents + (long)Math.Round(Ajuste * 100) <= 0) { TempData["ToastError"] = "Selecciona un profesional con valores pendientes."; return Page(); }
        var start = Start; var end = End;
        // Only an identical start and end counts as a duplicate; a different range that overlaps
        // passes this check.
        if (await db.PayrollSettlements.AnyAsync(x => x.OperatorId == ProfessionalId && x.PeriodStartUtc == start && x.PeriodEndUtc == end)) { TempData["ToastError"] = "Este profesional ya fue liquidado en el período."; return Page(); }
        var total = employee.PendingCents + (long)Math.Round(Ajuste * 100);
        db.PayrollSettlements.Add(new PayrollSettlement { TenantId = db.CurrentTenantId, OperatorId = ProfessionalId, OperatorName = employee.Name, PeriodStartUtc = start, PeriodEndUtc = end, GrossCents = total, PaymentMethod = string.IsNullOrWhiteSpace(MedioPago) ? "Efectivo" : MedioPago, Note = $"VETERINARIA|Comisión {employee.PendingCents} centavos|Ajuste {(long)Math.Round(Ajuste * 100)} centavos" });
        // Both this expense and the settlement are written by the single SaveChangesAsync call
        // below.
        db.Expenses.Add(new Expense { TenantId = db.CurrentTenantId, OperatorName = "Nómina", Category = "Nómina", Description = "Liquidación veterinaria · " + employee.Name, AmountCents = total, PaymentMethod = MedioPago });
        // The range goes back into the query string, so the reloaded list shows the reduced
        // pending amounts.
        await db.SaveChangesAsync(); TempData["ToastSuccess"] = "Liquidación registrada para " + employee.Name + "."; return RedirectToPage(new { Desde = Desde?.ToString("yyyy-MM-dd"), Hasta = Hasta?.ToString("yyyy-MM-dd") });
    }
    /// <summary>
    /// Without Desde, the range starts at the beginning of today, converted from the clinic's day
    /// to UTC.
    /// </summary>
    private DateTime Start => DeliveryService.ToUtc((Desde ?? DeliveryService.LocalToday).Date);
    /// <summary>
    /// The days are the clinic's (Bogotá), as visits are entered. The end is exclusive, at
    /// midnight on the day after Hasta, so the whole Hasta day is included.
    /// </summary>
    private DateTime End => DeliveryService.ToUtc((Hasta ?? DeliveryService.LocalToday).Date.AddDays(1));
    private async Task LoadAsync()
    {
        var visits = await db.ServiceAppointments.AsNoTracking().Where(x => x.Status == "Facturada" && x.ProfessionalId != null && x.StartsUtc >= Start && x.StartsUtc < End).ToListAsync();
        // These are the appointment ids of every sale, not only sales in the range; visits among
        // them earn no commission here.
        var billedAppointmentIds = await db.Sales.AsNoTracking().Where(x => x.AppointmentId != null).Select(x => x.AppointmentId!.Value).ToListAsync();
        var unbilled = visits.Where(x => x.ProfessionalId.HasValue && !billedAppointmentIds.Contains(x.Id)).ToList();
        var services = await db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x => x.Id);
        var commissions = new Dictionary<int, long>();
        foreach (var visit in unbilled)
        {
            var professionalId = visit.ProfessionalId!.Value;
            // A visit whose service is missing from the catalog adds 0.
            commissions[professionalId] = commissions.GetValueOrDefault(professionalId) + Commission(services.TryGetValue(visit.ServiceId, out var service) ? service : null);
        }
        // Profiles come from all assigned visits in the range, so a professional whose visits were
        // all excluded still gets a row with 0 earned.
        var assignedProfileIds = visits.Where(x => x.ProfessionalId.HasValue).Select(x => x.ProfessionalId!.Value).Distinct().ToArray();
        var profiles = await db.EmployeeProfiles.AsNoTracking().Where(x => assignedProfileIds.Contains(x.Id)).ToListAsync();
        // Only settlements whose period overlaps this range and whose note carries the marker
        // written in OnPostAsync are subtracted.
        var settled = await db.PayrollSettlements.AsNoTracking().Where(x => x.PeriodStartUtc < End && x.PeriodEndUtc > Start && x.Note.Contains("VETERINARIA")).ToListAsync();
        Employees = profiles
            .GroupBy(x => x.Id)
            .Select(x => x.First())
            .OrderBy(x => x.FullName)
            .Select(e =>
            {
                var earned = commissions.GetValueOrDefault(e.Id);
                // Commissions are keyed by profile id, but settlements are matched by OperatorId.
                // Math.Max keeps pending at 0 when more was paid than earned, e.g. earned 30000
                // and paid 45000.
                var paid = settled.Where(x => x.OperatorId == e.OperatorId).Sum(x => x.GrossCents);
                return new EmployeeRow(e.OperatorId, e.FullName, earned, Math.Max(0, earned - paid));
            })
            .ToList();
    }
    /// <summary>
    /// Passes the catalog price and 1 to BarberCommission; a null service yields 0.
    /// </summary>
    private static long Commission(ServiceOffering? service) => service?.BarberCommission(service.PriceCents, 1) ?? 0;
    public sealed record EmployeeRow(int OperatorId, string Name, long EarnedCents, long PendingCents);
}
