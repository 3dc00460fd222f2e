/*
 * Razor page model that computes and records payroll for active employees over a range of days. On
 * GET, LoadAsync turns Desde and Hasta into a half-open UTC window, sums the hours of closed cash
 * shifts per operator, reads that window's existing settlements and builds one row per active
 * profile. The liquidar POST repeats the same calculation for one operator, rejects periods that
 * are empty or already paid, and saves a PayrollSettlement together with a matching Expense in one
 * SaveChangesAsync. Lavador and Operario roles with wash value still pending are paid their billed
 * wash amount minus what was already settled; otherwise pay is hours times the hourly rate. Both
 * paths call LoadWashPayrollAsync before WashValue, so the wash totals keyed by name are filled
 * first.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Nomina;

public sealed partial class IndexModel : PageModel
{
    private readonly PosDbContext db;
    public IndexModel(PosDbContext db)
    {
        this.db = db;
        // Defaults to the first day of the current UTC month through today when the query string
        // gives no range.
        Desde = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        Hasta = DateTime.UtcNow.Date;
        PaymentMethod = "Efectivo";
        Employees = [];
        Settlements = [];
        // Keyed by employee full name, ignoring case, because WashValue looks entries up by
        // profile FullName rather than by operator id.
        WashPayroll = new Dictionary<string, WashPayrollValue>(StringComparer.OrdinalIgnoreCase);
    }

    [BindProperty(SupportsGet = true)] public DateTime Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime Hasta { get; set; }
    [BindProperty] public int OperatorId { get; set; }
    [BindProperty] public string PaymentMethod { get; set; }
    public List<EmployeePayrollRow> Employees { get; private set; }
    public List<PayrollSettlement> Settlements { get; private set; }
    private Dictionary<string, WashPayrollValue> WashPayroll { get; set; }

    public async Task OnGetAsync() => await LoadAsync();

    public async Task<IActionResult> OnPostLiquidarAsync()
    {
        var start = DateTime.SpecifyKind(Desde.Date, DateTimeKind.Utc);
        // End is midnight after Hasta, so the window is half-open and includes the whole last day;
        // a one-day range ends exactly one day after start.
        var end = DateTime.SpecifyKind(Hasta.Date.AddDays(1), DateTimeKind.Utc);
        if (end <= start) return Error("El período de nómina no es válido.");
        var profile = await db.EmployeeProfiles.SingleOrDefaultAsync(x => x.OperatorId == OperatorId && x.Active);
        if (profile is null) return Error("Selecciona un empleado activo.");
        await LoadWashPayrollAsync(start, end);
        // Total already paid to this operator for exactly this window; the cast to long? lets an
        // empty set give null, which becomes 0.
        var settled = await db.PayrollSettlements.AsNoTracking().Where(x => x.OperatorId == OperatorId && x.PeriodStartUtc == start && x.PeriodEndUtc == end).SumAsync(x => (long?)x.GrossCents) ?? 0L;
        var shifts = await db.CashShifts.AsNoTracking().Where(x => x.OperatorId == OperatorId && x.Status == "Cerrado" && x.ClosedUtc >= start && x.ClosedUtc < end).Select(x => new { x.OpenedUtc, x.ClosedUtc }).ToListAsync();
        // Only closed shifts are read, so ClosedUtc has a value; shifts of 3h20m and 4h10m give
        // 7.50 hours.
        var hours = Math.Round((decimal)shifts.Sum(x => (x.ClosedUtc!.Value - x.OpenedUtc).TotalHours), 2, MidpointRounding.AwayFromZero);
        var wash = WashValue(profile.FullName);
        // Already settled amounts are subtracted from billed washes and clamped at zero, so a
        // second payout covers only new wash billing.
        var pendingWash = Math.Max(0L, wash.BilledCents - settled);
        if (hours <= 0 && pendingWash <= 0) return Error("No hay valores nuevos para liquidar en este período.");
        // A prior settlement blocks a repeat unless the employee has a wash role and wash value is
        // still pending.
        if ((profile.Role is not ("Lavador" or "Operario") || pendingWash <= 0) && settled > 0L) return Error("Este período ya fue liquidado para el empleado.");
        // For hourly pay, 7.5 hours at 1200 cents gives 9000 cents.
        var gross = profile.Role is "Lavador" or "Operario" && pendingWash > 0 ? pendingWash : (long)Math.Round(hours * profile.HourlyRateCents, MidpointRounding.AwayFromZero);
        var payment = string.IsNullOrWhiteSpace(PaymentMethod) ? "Efectivo" : PaymentMethod.Trim();
        db.PayrollSettlements.Add(new PayrollSettlement { TenantId = db.CurrentTenantId, OperatorId = profile.OperatorId, OperatorName = profile.FullName, PeriodStartUtc = start, PeriodEndUtc = end, HoursWorked = hours, HourlyRateCents = profile.HourlyRateCents, GrossCents = gross, PaymentMethod = payment });
        // The Reference takes one day off the exclusive end so that it shows the inclusive last
        // date.
        db.Expenses.Add(new Expense { TenantId = db.CurrentTenantId, OperatorName = "Nómina", Category = "Nómina", Description = "Pago de salario · " + profile.FullName, AmountCents = gross, PaymentMethod = payment, Reference = $"{start:yyyy-MM-dd} a {end.AddDays(-1):yyyy-MM-dd}" });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Liquidación registrada correctamente.";
        return RedirectToPage(new { desde = Desde.ToString("yyyy-MM-dd"), hasta = Hasta.ToString("yyyy-MM-dd") });
    }

    private async Task LoadAsync()
    {
        var start = DateTime.SpecifyKind(Desde.Date, DateTimeKind.Utc);
        var end = DateTime.SpecifyKind(Hasta.Date.AddDays(1), DateTimeKind.Utc);
        await LoadWashPayrollAsync(start, end);
        Settlements = await db.PayrollSettlements.AsNoTracking().Where(x => x.PeriodStartUtc == start && x.PeriodEndUtc == end).OrderByDescending(x => x.PaidUtc).ToListAsync();
        var profiles = await db.EmployeeProfiles.AsNoTracking().Where(x => x.Active).OrderBy(x => x.FullName).ToListAsync();
        var shifts = await db.CashShifts.AsNoTracking().Where(x => x.Status == "Cerrado" && x.ClosedUtc >= start && x.ClosedUtc < end).Select(x => new { x.OperatorId, x.OpenedUtc, x.ClosedUtc }).ToListAsync();
        Employees = profiles.Select(p =>
        {
            var hours = Math.Round((decimal)shifts.Where(s => s.OperatorId == p.OperatorId).Sum(s => (s.ClosedUtc!.Value - s.OpenedUtc).TotalHours), 2, MidpointRounding.AwayFromZero);
            var wash = WashValue(p.FullName);
            // Relies on Settlements having been loaded earlier in this method for the same window.
            var payrollWash = SettledFor(p.OperatorId);
            var pendingWash = Math.Max(0L, wash.BilledCents - payrollWash);
            var gross = p.Role is "Lavador" or "Operario" && pendingWash > 0 ? pendingWash : (long)Math.Round(hours * p.HourlyRateCents, MidpointRounding.AwayFromZero);
            return new EmployeePayrollRow(p.OperatorId, p.FullName, p.Role, p.HourlyRateCents, hours, gross, wash.Washes, pendingWash);
        }).ToList();
    }

    /// <summary>
    /// Splits the note on '|' and takes the first segment that starts with the key and a colon,
    /// ignoring case, then returns the rest trimmed. For "x|Pago: 50" with key "Pago" it returns
    /// "50", and it returns "" when no segment matches.
    /// </summary>
    private static string Marker(string note, string key) => note.Split('|', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..].Trim() ?? "";
    private long SettledFor(int operatorId) => Settlements.Where(x => x.OperatorId == operatorId).Sum(x => x.GrossCents);
    /// <summary>
    /// Stores the message for the next request and redirects back with the same range, so the
    /// user's filter survives an error.
    /// </summary>
    private IActionResult Error(string m) { TempData["ToastError"] = m; return RedirectToPage(new { desde = Desde.ToString("yyyy-MM-dd"), hasta = Hasta.ToString("yyyy-MM-dd") }); }
    /// <summary>
    /// Names with no wash entry get all-zero values, so pendingWash is zero and pay falls back to
    /// hours.
    /// </summary>
    public WashPayrollValue WashValue(string employeeName) => WashPayroll.TryGetValue(employeeName, out var value) ? value : new WashPayrollValue(0, 0, 0);
    public sealed record EmployeePayrollRow(int OperatorId, string Name, string Role, long HourlyRateCents, decimal Hours, long GrossCents, int Washes, long WashBilledCents);
    public sealed record WashPayrollValue(int Washes, long BilledCents, long BusinessCents);
}
