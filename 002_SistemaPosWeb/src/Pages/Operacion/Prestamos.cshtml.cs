/*
 * Records employee loans and their repayments as PayrollSettlement rows and shows each employee's
 * outstanding balance. A loan is stored with positive GrossCents and status "Préstamo", and a
 * collection with negative GrossCents and status "Cobro préstamo", so a balance is the plain sum
 * of an operator's rows with those two statuses. Both post handlers need an open cash shift for
 * the signed-in user. Each checks the employee and amount, adds one row, saves, and redirects with
 * a TempData toast. Errors also redirect, so the page is always rebuilt by OnGetAsync through
 * LoadAsync.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Operacion;

public sealed class PrestamosModel : PageModel
{
    private readonly PosDbContext _db;

    public PrestamosModel(PosDbContext db)
    {
        ArgumentNullException.ThrowIfNull(db);

        _db = db;
        Loan = new LoanInput();
        Collection = new CollectionInput();
        Employees = [];
        Rows = [];
        Balances = [];
    }

    [BindProperty]
    public LoanInput Loan { get; set; }

    [BindProperty]
    public CollectionInput Collection { get; set; }

    public List<EmployeeOption> Employees { get; private set; }
    public List<LoanRow> Rows { get; private set; }
    public Dictionary<int, long> Balances { get; private set; }

    /// <summary>
    /// Rows hold absolute amounts, so both totals come out positive, and Kind separates issued from
    /// collected.
    /// </summary>
    public long TotalIssued => Rows.Where(x => x.Kind == "Préstamo").Sum(x => x.AmountCents);
    public long TotalCollected => Rows.Where(x => x.Kind == "Cobro préstamo").Sum(x => x.AmountCents);
    /// <summary>
    /// Sums the balances after LoadAsync has clamped each one at zero.
    /// </summary>
    public long TotalOutstanding => Balances.Values.Sum();

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostCreateAsync()
    {
        if (!await HasOpenCashAsync())
            return Error("Abre la caja y el turno antes de registrar un préstamo.");

        var employee = await _db.EmployeeProfiles
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == Loan.EmployeeId && x.Active);
        if (employee is null)
            return Error("Selecciona un empleado activo.");
        if (Loan.Amount <= 0)
            return Error("El valor del préstamo debe ser mayor que cero.");

        var now = DateTime.UtcNow;
        // With no due date the loan falls due today. PeriodEndUtc becomes the last tick of that
        // day, marked as UTC.
        var due = (Loan.DueDate ?? now.Date).Date;
        // Money is stored as whole cents, rounded away from zero. For example, 12.345 becomes
        // 1234.5 cents and then 1235.
        _db.PayrollSettlements.Add(new PayrollSettlement
        {
            TenantId = _db.CurrentTenantId,
            OperatorId = employee.OperatorId,
            OperatorName = employee.FullName,
            PeriodStartUtc = now,
            PeriodEndUtc = DateTime.SpecifyKind(due.AddDays(1).AddTicks(-1), DateTimeKind.Utc),
            GrossCents = (long)Math.Round(Loan.Amount * 100m, MidpointRounding.AwayFromZero),
            PaymentMethod = CleanMethod(Loan.PaymentMethod),
            Status = "Préstamo",
            PaidUtc = now,
            Note = string.IsNullOrWhiteSpace(Loan.Note) ? "Préstamo a empleado" : Loan.Note.Trim()
        });

        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Préstamo registrado para {employee.FullName}.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCollectAsync()
    {
        if (!await HasOpenCashAsync())
            return Error("Abre la caja y el turno antes de registrar un cobro.");

        var employee = await _db.EmployeeProfiles
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == Collection.EmployeeId && x.Active);
        if (employee is null)
            return Error("Selecciona un empleado activo.");
        if (Collection.Amount <= 0)
            return Error("El valor del cobro debe ser mayor que cero.");

        // The cast to long? makes SumAsync return null when there are no rows, and the null
        // becomes 0. For example, a 50,000 loan minus a 20,000 collection leaves 3,000,000 cents.
        // A collection of 30,000.01 would then be rejected.
        var balance = await _db.PayrollSettlements
            .AsNoTracking()
            .Where(x => x.OperatorId == employee.OperatorId &&
                        (x.Status == "Préstamo" || x.Status == "Cobro préstamo"))
            .SumAsync(x => (long?)x.GrossCents) ?? 0;
        var amount = (long)Math.Round(Collection.Amount * 100m, MidpointRounding.AwayFromZero);
        if (balance <= 0)
            return Error("Este empleado no tiene saldo pendiente.");
        if (amount > balance)
            return Error($"El cobro no puede superar el saldo pendiente de {balance / 100m:N2} COP.");

        var now = DateTime.UtcNow;
        // The collection is stored with a negated amount, so it lowers the summed balance.
        // PeriodEndUtc equals the creation time because a repayment has no due date.
        _db.PayrollSettlements.Add(new PayrollSettlement
        {
            TenantId = _db.CurrentTenantId,
            OperatorId = employee.OperatorId,
            OperatorName = employee.FullName,
            PeriodStartUtc = now,
            PeriodEndUtc = now,
            GrossCents = -amount,
            PaymentMethod = CleanMethod(Collection.PaymentMethod),
            Status = "Cobro préstamo",
            PaidUtc = now,
            Note = string.IsNullOrWhiteSpace(Collection.Note) ? "Cobro de préstamo" : Collection.Note.Trim()
        });

        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Cobro registrado para {employee.FullName}.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        Employees = await _db.EmployeeProfiles
            .AsNoTracking()
            .Where(x => x.Active)
            .OrderBy(x => x.FullName)
            .Select(x => new EmployeeOption(x.Id, x.OperatorId, x.FullName, x.Role))
            .ToListAsync();

        var rows = await _db.PayrollSettlements
            .AsNoTracking()
            .Where(x => x.Status == "Préstamo" || x.Status == "Cobro préstamo")
            .OrderByDescending(x => x.PaidUtc)
            .ToListAsync();

        // Math.Abs removes the sign from collections for display. DueUtc is taken from
        // PeriodEndUtc.
        Rows = rows.Select(x => new LoanRow(
                x.Id,
                x.OperatorId,
                x.OperatorName,
                x.Status,
                Math.Abs(x.GrossCents),
                x.PaymentMethod,
                x.PeriodEndUtc,
                x.PaidUtc,
                x.Note))
            .ToList();

        // Keyed by OperatorId, not by the profile Id. Only operators with at least one loan row
        // appear, and an overpaid total shows as 0 rather than a negative value.
        Balances = rows
            .GroupBy(x => x.OperatorId)
            .ToDictionary(g => g.Key, g => Math.Max(0, g.Sum(x => x.GrossCents)));
    }

    /// <summary>
    /// Returns false when the user name is blank, when no operator has that user name, or when that
    /// operator has no shift with status "Abierto".
    /// </summary>
    private async Task<bool> HasOpenCashAsync()
    {
        var username = User.Identity?.Name;
        if (string.IsNullOrWhiteSpace(username))
            return false;

        var user = await _db.Operators.AsNoTracking().SingleOrDefaultAsync(x => x.Username == username);
        return user is not null && await _db.CashShifts.AsNoTracking()
            .AnyAsync(x => x.OperatorId == user.Id && x.Status == "Abierto");
    }

    /// <summary>
    /// Falls back to "Efectivo" for a blank method and trims any other value.
    /// </summary>
    private static string CleanMethod(string method) =>
        string.IsNullOrWhiteSpace(method) ? "Efectivo" : method.Trim();

    /// <summary>
    /// Redirecting after storing the toast drops the posted form values, so the user must fill the
    /// form in again.
    /// </summary>
    private IActionResult Error(string message)
    {
        TempData["ToastError"] = message;
        return RedirectToPage();
    }

    /// <summary>
    /// The handlers never read ModelState. Their own Amount &lt;= 0 check is what actually rejects
    /// bad amounts, and the Range attribute does not.
    /// </summary>
    public sealed class LoanInput
    {
        [Required]
        public int EmployeeId { get; set; }
        [Range(0.01, 100_000_000)]
        public decimal Amount { get; set; }
        [DataType(DataType.Date)]
        public DateTime? DueDate { get; set; }
        [Required]
        public string PaymentMethod { get; set; } = "Efectivo";
        [StringLength(250)]
        public string? Note { get; set; }
    }

    public sealed class CollectionInput
    {
        [Required]
        public int EmployeeId { get; set; }
        [Range(0.01, 100_000_000)]
        public decimal Amount { get; set; }
        [Required]
        public string PaymentMethod { get; set; } = "Efectivo";
        [StringLength(250)]
        public string? Note { get; set; }
    }

    /// <summary>
    /// Id is what the forms post back as EmployeeId, while OperatorId is used to look up the
    /// employee's entry in Balances.
    /// </summary>
    public sealed record EmployeeOption(int Id, int OperatorId, string Name, string Role);

    public sealed record LoanRow(
        Guid Id,
        int OperatorId,
        string Employee,
        string Kind,
        long AmountCents,
        string Method,
        DateTime DueUtc,
        DateTime CreatedUtc,
        string? Note);
}
