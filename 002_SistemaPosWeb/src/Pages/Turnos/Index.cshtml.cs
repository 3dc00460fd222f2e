/*
 * Runs a point-of-sale cash shift page where an operator opens a shift with a starting cash amount
 * and later closes it with a counted amount. For services tenants, closing also books each
 * positive barber commission as a cash payroll settlement plus a matching expense. These records
 * are saved in the same save as the closed shift. Administrators can rewrite the times and amounts
 * of any shift, or delete a closed one. Every post handler ends in a redirect on success, while
 * validation failures call LoadAsync and redisplay the page so the page state is filled again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Turnos;

public partial class IndexModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public CashShift? Current { get; private set; }
    public CashShift? SummaryShift { get; private set; }
    public List<CashShift> Recent { get; private set; } = [];
    public CashSummary Summary { get; private set; } = new();
    public List<PaymentTotal> PaymentTotals { get; private set; } = [];
    public List<MovementDetail> MovementDetails { get; private set; } = [];
    public bool IsAdministrator { get; private set; }
    /// <summary>
    /// Sum over PaymentTotals as currently loaded; zero when the list is empty.
    /// </summary>
    public long CollectedTotalCents => PaymentTotals.Sum(x => x.AmountCents);
    public long ShiftDiscountCents { get; private set; }
    public long ShiftGrossSalesCents { get; private set; }
    public bool IsServices => tenant.IsServices;
    public bool IsCarWash => tenant.IsCarWash;
    public bool IsVeterinary => tenant.IsVeterinary;
    /// <summary>
    /// Car wash takes precedence over veterinary, and any other tenant falls back to the barber
    /// label.
    /// </summary>
    public string ProfessionalLabel => IsCarWash ? "lavadores" : IsVeterinary ? "profesionales" : "barberos";

    public List<BarberCommission> BarberCommissions { get; private set; } = [];
    public long BarberCommissionsTotalCents => BarberCommissions.Sum(x => x.AmountCents);

    public long WashBilledCents { get; private set; }
    public int WashBilledCount { get; private set; }
    public long WashTipsCents { get; private set; }
    public List<WashWasherSummary> WashWasherSummaries { get; private set; } = [];

    /// <summary>
    /// Null until the shown shift has a closing amount. For example, 150,000 counted against
    /// 148,000 expected gives +2,000, and a negative value means cash is short.
    /// </summary>
    public long? WashCashDifferenceCents
        => SummaryShift?.ClosingAmountCents is long closing ? closing - Summary.ExpectedCashCents : null;

    /// <summary>
    /// Form amounts arrive in currency units and are converted to cents with Math.Round, which
    /// rounds decimal ties to even. For example, 0.125 becomes 12.5, which rounds to 12 cents.
    /// </summary>
    [BindProperty] public decimal OpeningAmount { get; set; }
    [BindProperty] public decimal ClosingAmount { get; set; }
    [BindProperty] public string Note { get; set; } = "";
    [BindProperty] public Guid ShiftId { get; set; }
    [BindProperty] public Guid AdminShiftId { get; set; }
    [BindProperty] public DateTime AdminOpenedAt { get; set; }
    [BindProperty] public DateTime AdminClosedAt { get; set; }
    [BindProperty] public decimal AdminOpeningAmount { get; set; }
    [BindProperty] public decimal AdminClosingAmount { get; set; }

    public async Task OnGetAsync(bool required = false)
    {
        // The warning is put in TempData before loading, so it appears on this same render.
        if (required) TempData["ToastWarning"] = "Abre una caja y un turno antes de comenzar a vender.";
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostOpenAsync()
    {
        // A signed-in name with no matching Operator row is answered with 401 rather than an error
        // toast.
        var user = await CurrentUserAsync(); if (user is null) return Unauthorized();
        // The 100,000,000 cap keeps cents at or below 10^10, well inside a long.
        if (OpeningAmount < 0 || OpeningAmount > 100_000_000m)
        {
            ModelState.AddModelError(nameof(OpeningAmount), "Ingresa un valor de apertura válido.");
            await LoadAsync(); return Page();
        }
        // Allows only one open shift per operator, regardless of which shift is being submitted.
        if (await db.CashShifts.AnyAsync(x => x.OperatorId == user.Id && x.Status == "Abierto"))
        {
            ModelState.AddModelError("", "Ya tienes un turno abierto."); await LoadAsync(); return Page();
        }
        db.CashShifts.Add(new CashShift
        {
            TenantId = db.CurrentTenantId,
            OperatorId = user.Id, OperatorName = user.Username,
            OpeningAmountCents = (long)Math.Round(OpeningAmount * 100m),
            Note = (Note ?? "").Trim()
        });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Caja y turno abiertos correctamente.";
        // Redirecting after a successful save means a browser refresh does not post the form
        // again.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCloseAsync()
    {
        var user = await CurrentUserAsync(); if (user is null) return Unauthorized();
        // The shift must match the posted id, belong to the current operator and still be open. A
        // second close or another user's shift fails here.
        var shift = await db.CashShifts.SingleOrDefaultAsync(x => x.Id == ShiftId && x.OperatorId == user.Id && x.Status == "Abierto");
        if (shift is null) { ModelState.AddModelError("", "El turno ya fue cerrado o no te pertenece."); await LoadAsync(); return Page(); }
        if (ClosingAmount < 0 || ClosingAmount > 100_000_000m)
        {
            ModelState.AddModelError(nameof(ClosingAmount), "Ingresa un valor de cierre válido.");
            await LoadAsync(); return Page();
        }

        // The difference is measured against Summary.ExpectedCashCents as it stands after this
        // load, taken just before the close is saved.
        await LoadAsync();
        var closingCents = (long)Math.Round(ClosingAmount * 100m);
        var differenceCents = closingCents - Summary.ExpectedCashCents;
        var closedAt = DateTime.UtcNow;

        // Settlements are only added to the context here. They are written by the SaveChangesAsync
        // below together with the shift change, so a failed save writes neither.
        await AddBarberSettlementsAsync(shift, closedAt, user);

        shift.ClosingAmountCents = closingCents;
        shift.ClosedUtc = closedAt;
        shift.Status = "Cerrado";
        // A blank note keeps the note entered at opening.
        shift.Note = string.IsNullOrWhiteSpace(Note) ? shift.Note : Note.Trim();
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Clearing the tracker drops the pending shift edits and the settlement and expense
            // rows added above, so nothing from the failed attempt lingers for later saves in this
            // request.
            db.ChangeTracker.Clear();
            ModelState.AddModelError("", "El turno cambió mientras se cerraba. Actualiza los valores y vuelve a confirmar el cierre.");
            await LoadAsync();
            return Page();
        }
        // Picks one of six messages by the sign of the difference and by whether commissions were
        // settled. A balanced close with commissions reports only the commissions. For example,
        // -5,000 cents shows a 50 COP shortfall.
        TempData["ToastSuccess"] = differenceCents == 0
            ? BarberCommissionsTotalCents > 0
                ? $"Caja y turno cerrados. Se liquidaron {BarberCommissions.Count} comisión(es) de barberos por {BarberCommissionsTotalCents / 100m:N0} COP."
                : "Caja y turno cerrados. El efectivo cuadra exactamente."
            : differenceCents > 0
                ? BarberCommissionsTotalCents > 0
                    ? $"Caja y turno cerrados. Sobrante: {differenceCents / 100m:N0} COP. Se liquidaron comisiones por {BarberCommissionsTotalCents / 100m:N0} COP."
                    : $"Caja y turno cerrados. Sobrante: {differenceCents / 100m:N0} COP."
                : BarberCommissionsTotalCents > 0
                    ? $"Caja y turno cerrados. Faltante: {Math.Abs(differenceCents) / 100m:N0} COP. Se liquidaron comisiones por {BarberCommissionsTotalCents / 100m:N0} COP."
                    : $"Caja y turno cerrados. Faltante: {Math.Abs(differenceCents) / 100m:N0} COP.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAdminEditAsync()
    {
        // Non-administrators get 403. Validation failures below go through Error, which redirects
        // with a toast, so the typed values are not redisplayed.
        if (!await IsAdminAsync()) return Forbid();
        // Finds the shift by id alone, so an open shift can also be edited and is forced to closed
        // below.
        var shift = await db.CashShifts.SingleOrDefaultAsync(x => x.Id == AdminShiftId);
        if (shift is null) return Error("El turno seleccionado no existe o ya fue eliminado.");
        // Compares the submitted values before conversion, and both are treated as being in the
        // same zone.
        if (AdminOpenedAt >= AdminClosedAt) return Error("La apertura debe ser anterior al cierre.");
        if (AdminOpeningAmount < 0 || AdminOpeningAmount > 100_000_000m) return Error("Ingresa un efectivo inicial válido.");
        if (AdminClosingAmount < 0 || AdminClosingAmount > 100_000_000m) return Error("Ingresa un efectivo final válido.");

        // The submitted times are read as the server's local time and stored in UTC.
        shift.OpenedUtc = DateTime.SpecifyKind(AdminOpenedAt, DateTimeKind.Local).ToUniversalTime();
        shift.OpeningAmountCents = (long)Math.Round(AdminOpeningAmount * 100m);
        shift.ClosedUtc = DateTime.SpecifyKind(AdminClosedAt, DateTimeKind.Local).ToUniversalTime();
        shift.Status = "Cerrado";
        shift.ClosingAmountCents = (long)Math.Round(AdminClosingAmount * 100m);
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Cierre actualizado. Las horas de nómina fueron recalculadas.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAdminDeleteAsync()
    {
        if (!await IsAdminAsync()) return Forbid();
        // Only closed shifts can be deleted, so a posted id of an open shift reports "not found".
        var shift = await db.CashShifts.SingleOrDefaultAsync(x => x.Id == AdminShiftId && x.Status == "Cerrado");
        if (shift is null) return Error("El cierre seleccionado no existe o ya fue eliminado.");
        db.CashShifts.Remove(shift);
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Cierre eliminado. El turno ya no cuenta para nómina.";
        return RedirectToPage();
    }

    private async Task<Operator?> CurrentUserAsync()
    {
        // A null identity name is compared as an empty string, which normally matches no operator.
        return await db.Operators.SingleOrDefaultAsync(x => x.Username == (User.Identity!.Name ?? ""));
    }

    private async Task AddBarberSettlementsAsync(CashShift shift, DateTime closedAt, Operator user)
    {
        // Non-services tenants close with no payroll settlements or expenses.
        if (!IsServices) return;
        // Commissions are computed for the window from the shift's opening to the same closedAt
        // stored on the shift.
        BarberCommissions = await GetBarberCommissionsAsync(shift.OpenedUtc, closedAt);
        // Maps employee profile id to operator id. commission.OperatorId is used as a profile key,
        // and a missing key yields operator id 0.
        var operatorIds = await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.OperatorId);
        // Zero or negative commissions are skipped, so each settlement has exactly one paired cash
        // expense.
        foreach (var commission in BarberCommissions.Where(x => x.AmountCents > 0))
        {
            // The settlement is credited to the barber, while the expense below is recorded under
            // the operator closing the shift. Both carry the shift id in 32-digit "N" form.
            db.PayrollSettlements.Add(new PayrollSettlement
            {
                TenantId = db.CurrentTenantId,
                OperatorId = operatorIds.GetValueOrDefault(commission.OperatorId), OperatorName = commission.Name,
                PeriodStartUtc = shift.OpenedUtc, PeriodEndUtc = closedAt,
                GrossCents = commission.AmountCents, PaymentMethod = "Efectivo",
                Note = $"BARBERIA|CAJA|{shift.Id:N}|Comisión integrada al cierre"
            });
            db.Expenses.Add(new Expense
            {
                TenantId = db.CurrentTenantId,
                OperatorId = user.Id, OperatorName = user.Username,
                Category = "Nómina", Description = $"Liquidación barbero · {commission.Name}",
                AmountCents = commission.AmountCents, PaymentMethod = "Efectivo",
                Reference = $"Cierre de caja {shift.Id:N}"
            });
        }
    }

    /// <summary>
    /// Requires an operator row plus an active employee profile with the administrator role. A
    /// blank name is rejected without querying.
    /// </summary>
    private async Task<bool> IsAdminAsync()
    {
        var userName = User.Identity?.Name;
        if (string.IsNullOrWhiteSpace(userName)) return false;
        var user = await db.Operators.AsNoTracking().SingleOrDefaultAsync(x => x.Username == userName);
        return user is not null && await db.EmployeeProfiles.AsNoTracking().AnyAsync(x =>
            x.OperatorId == user.Id && x.Active && x.Role == "Administrador");
    }

    /// <summary>
    /// Splits the note on '|', takes the first segment beginning with key followed by ':' in any
    /// letter case, and returns the rest trimmed, or "" when no segment matches. For example, key
    /// "k" in "a|K: v |b" gives "v".
    /// </summary>
    private static string Marker(string note, string key)
        => note.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(x => x.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase))
            ?[(key.Length + 1)..].Trim() ?? "";

    /// <summary>
    /// Errors travel as a TempData toast across the redirect rather than through ModelState.
    /// </summary>
    private IActionResult Error(string message)
    {
        TempData["ToastError"] = message;
        return RedirectToPage();
    }

    /// <summary>
    /// Holds the page's cash breakdown in cents. ExpectedCashCents is what a close is measured
    /// against.
    /// </summary>
    public sealed class CashSummary
    {
        public long OpeningCents { get; set; }
        public long CashSalesCents { get; set; }
        public long CreditSalesCents { get; set; }
        public long CreditCollectedCents { get; set; }
        public long RefundsCents { get; set; }
        public long SupplierPaymentsCents { get; set; }
        public long ExpensesCents { get; set; }
        public long EmployeeLoansIssuedCents { get; set; }
        public long EmployeeLoansCollectedCents { get; set; }
        public long BarberCommissionsCents { get; set; }
        public long BusinessServicesCents { get; set; }
        public long ExpectedCashCents { get; set; }
        public long? ClosingCents { get; set; }
    }
    public sealed record PaymentTotal(string Method, long AmountCents);
    /// <summary>
    /// Direction is kept as text beside an amount in cents.
    /// </summary>
    public sealed record MovementDetail(DateTime CreatedUtc, string Type, string Detail, string Method, long AmountCents, string Direction);
    public sealed partial record BarberCommission(int OperatorId, string Name, long AmountCents);
}
