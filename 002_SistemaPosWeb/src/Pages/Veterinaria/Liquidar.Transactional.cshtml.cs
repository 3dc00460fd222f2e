/*
 * Shows each professional's commission from invoiced veterinary appointments in a date range, and
 * pays the unpaid part out of the operator's cash session. Load groups the appointments into
 * EmployeeRow totals. OnGet sets the start date from MoneyMath.StartOfMonth before loading.
 * OnPostAsync reloads those rows and re-queries one professional's unliquidated appointments up to
 * an id cutoff. It then checks the session balance for the chosen payment method and writes the
 * liquidation, its items and an expense movement in one transaction before auditing.
 */
using Microsoft.AspNetCore.Authorization; using Microsoft.AspNetCore.Mvc; using Microsoft.AspNetCore.Mvc.RazorPages; using Microsoft.EntityFrameworkCore; using SistemaPos.Web.Data; using SistemaPos.Web.Models; using SistemaPos.Web.Security; using SistemaPos.Web.Services;
namespace SistemaPos.Web.Pages.Veterinaria;
[Authorize(Policy = AppPolicies.Veterinary)]
public sealed class LiquidarModel(AppDbContext db, AuditService audit) : PageModel
{
    public List<EmployeeRow> Employees { get; private set; } = [];
    [BindProperty(SupportsGet = true)] public DateTime? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Hasta { get; set; }
    public void OnGet() { if (!Desde.HasValue) Desde = MoneyMath.StartOfMonth(MoneyMath.LocalNow(HttpContext)); Load(); }
    public async Task<IActionResult> OnPostAsync(int professionalId, decimal? ajuste, string medioPago)
    {
        // Defaulting Hasta to today makes the post's exclusive upper bound tomorrow's midnight,
        // the same bound Load uses when Hasta is empty.
        Hasta ??= DateTime.Today;
        Load(); var row = Employees.FirstOrDefault(r => r.OperatorId == professionalId);
        // If the professional has no row or nothing pending, the post just redirects and shows no
        // message.
        if (row is null || row.PendingCents <= 0) return RedirectToPage(); var ops = HttpContext.RequireSession(); var now = MoneyMath.LocalNow(HttpContext);
        // Repeats Load's filter for one professional. A positive per-appointment commission
        // overrides the service's default, so a Comission of 0 falls back to s.Comision.
        var eligibleQuery = from a in db.VeterinaryAppointments join s in db.VeterinaryServices on a.ServicioId equals s.Id join op in db.Operators on a.ProfesionalId equals op.Id where a.Estado == VeterinaryAppointmentStatus.Facturada && op.Id == professionalId && a.FechaHora >= Desde!.Value.Date && a.FechaHora < Hasta!.Value.Date.AddDays(1) && (a.Paid || s.ComisionPagada) select new { a.Id, Amount = a.Comission > 0 ? a.Comission : s.Comision };
        // Takes the highest eligible appointment id. The pending query only counts ids up to it,
        // and the audit records it as hastaId.
        var cutoff = eligibleQuery.OrderBy(x => x.Id).Select(x => (int?)x.Id).Max();
        if (!cutoff.HasValue) return RedirectToPage();
        // Leaves out any appointment already in a liquidation item, so each appointment is paid at
        // most once.
        var pendingQuery = eligibleQuery.Where(x => x.Id <= cutoff.Value && !db.VeterinaryLiquidationItems.Any(li => li.VeterinaryAppointmentId == x.Id));
        var counts = await pendingQuery.CountAsync();
        var base0 = await pendingQuery.SumAsync(x => (long?)x.Amount) ?? 0; if (counts == 0 || base0 <= 0) return RedirectToPage();
        var trimmedMedioPago = medioPago?.Trim() ?? string.Empty;
        var allowedMedios = new[] { "Efectivo", "Transferencia", "Tarjeta" };
        if (string.IsNullOrWhiteSpace(trimmedMedioPago) || !allowedMedios.Contains(trimmedMedioPago)) return RedirectToPage();
        // Converts ajuste to cents, rounding away from zero: -12.345 becomes -1235. With a base of
        // 50000, an ajuste of -100 gives 40000.
        var adjustment = (long)Math.Round((ajuste ?? 0) * 100, MidpointRounding.AwayFromZero); var amount = base0 + adjustment; if (amount <= 0) return RedirectToPage();
        // delta is only written to the audit. The cash window runs from noon of the previous day
        // to noon of the next day.
        var delta = Math.Abs(adjustment); var start = now.Date.AddHours(-12); var end = now.Date.AddHours(36);
        // Net payout balance for this session and method: income movements add their amount, all
        // others subtract it.
        var cash = await db.Movements.Where(m => m.SessionId == ops.SessionId && m.ForPaymentOut && m.FechaHora >= start && m.FechaHora < end).Where(m => m.MedioPago == trimmedMedioPago).Select(m => (long?)(m.Type == MovementType.Income ? m.AmountCents : -m.AmountCents)).SumAsync() ?? 0;
        if (cash < amount) return RedirectToPage();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Saving here generates liquidation.Id, which the items below need.
        var liquidation = new VeterinaryLiquidation { ProfesionalId = professionalId, FechaDesde = Desde!.Value.Date, FechaHasta = Hasta!.Value.Date, CantidadAtenciones = (int)counts, TotalLiquidado = amount, SessionId = ops.SessionId }; db.VeterinaryLiquidations.Add(liquidation); await db.SaveChangesAsync();
        // Runs the pending query again, after the liquidation row is saved, to get the
        // appointments to attach.
        var eligible = pendingQuery.ToList();
        foreach (var x in eligible) db.VeterinaryLiquidationItems.Add(new() { VeterinaryLiquidationId = liquidation.Id, VeterinaryAppointmentId = x.Id, MontoComision = x.Amount });
        var movement = new Movement { FechaHora = now, Type = MovementType.Expense, PaymentType = PaymentType.Cash, MedioPago = trimmedMedioPago, CategoryId = null, Description = $"Veterinaria: Pago comisión a {row.Name} - {counts} {(counts == 1 ? "atención" : "atenciones")}", AmountCents = amount, IsAdjustment = false, SessionId = ops.SessionId, CreatedByOperatorId = ops.OperatorId, ForPaymentOut = true, IsProvisional = false }; db.Movements.Add(movement); await db.SaveChangesAsync();
        // Linking needs movement.Id, which only exists after the previous save.
        liquidation.MovimientoId = movement.Id; await db.SaveChangesAsync();
        // Throwing before the commit leaves the transaction uncommitted, and disposing it discards
        // the liquidation, the items and the movement.
        if (MoneyMath.CajaActual(await db.Movements.ToListAsync()) < 0) throw new InvalidOperationException("Monto insuficiente en caja");
        await tx.CommitAsync();
        // Audits after the commit, so a failure while logging cannot undo the payment.
        await audit.LogAsync(new() { Action = "VETERINARIA_LIQUIDACION_CREADA", Entity = "VeterinaryLiquidation", EntityId = liquidation.Id, SessionId = ops.SessionId, OperatorId = ops.OperatorId, NewValuesJson = $"{{\"monto\":{amount},\"base\":{base0},\"ajuste\":{adjustment},\"delta\":{delta},\"medioPago\":\"{trimmedMedioPago}\",\"atenciones\":{counts},\"hastaId\":{cutoff.Value}}}" }); await db.SaveChangesAsync(); return RedirectToPage();
    }
    void Load()
    {
        // With no dates bound, the range is the last 30 days through today. The end bound is
        // exclusive, at the next midnight.
        var desde = Desde?.Date ?? DateTime.Today.AddDays(-30).Date; var hasta = Hasta?.Date.AddDays(1) ?? DateTime.Today.AddDays(1).Date;
        // paid sums the commission of appointments already in liquidation items. The row's pending
        // amount is total minus paid, floored at zero.
        var query = from a in db.VeterinaryAppointments join op in db.Operators on a.ProfesionalId equals op.Id join s in db.VeterinaryServices on a.ServicioId equals s.Id where a.Estado == VeterinaryAppointmentStatus.Facturada && (a.Paid || s.ComisionPagada) && a.FechaHora >= desde && a.FechaHora < hasta orderby op.Name group new { a.Id, Amount = a.Comission > 0 ? a.Comission : s.Comision } by new { op.Id, op.Name } into g select new { g.Key.Id, g.Key.Name, q = g.Count(), total = g.Sum(x => (long)x.Amount), paid = g.Where(x => db.VeterinaryLiquidationItems.Any(li => li.VeterinaryAppointmentId == x.Id)).Sum(x => (long)x.Amount) };
        Employees = query.ToList().Select(x => new EmployeeRow { OperatorId = x.Id, Name = x.Name, Quantity = x.q, EarnedCents = x.total, PendingCents = Math.Max(x.total - x.paid, 0) }).ToList();
    }
    /// <summary>
    /// Earned and pending amounts are in cents.
    /// </summary>
    public sealed class EmployeeRow { public int OperatorId { get; init; } public string Name { get; init; } = string.Empty; public int Quantity { get; init; } public long EarnedCents { get; init; } public long PendingCents { get; init; } }
}
