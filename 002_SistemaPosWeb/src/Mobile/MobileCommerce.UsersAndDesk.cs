/*
 * Builds the mobile payloads for staff loan tracking and the expense desk, reading everything
 * without change tracking and returning anonymous objects. UsersAsync lists active employees
 * together with loan movements and per-operator balances. DeskAsync lists recent expenses, active
 * category names and whether an expense may be recorded, based on CurrentShift. Each method checks
 * permissions through the user's Require before querying.
 */
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> UsersAsync(MobileUser user)
    {
        // Administrators pass only "ventas" to Require, while every other role also passes
        // "turnos".
        if (user.Employee.Role == "Administrador") user.Require("ventas"); else user.Require("turnos", "ventas");
        var employees = await _db.EmployeeProfiles.AsNoTracking().Where(x => x.Active).OrderBy(x => x.FullName)
            .Select(x => new { id = x.Id, operator_id = x.OperatorId, name = x.FullName, role = x.Role })
            .ToListAsync();
        var pending = await _db.PayrollSettlements.AsNoTracking()
            .Where(x => x.Status == "Préstamo" || x.Status == "Cobro préstamo")
            .OrderByDescending(x => x.PaidUtc)
            .ToListAsync();
        // Signed sums per operator are floored at zero, so amounts of 5000 and -3000 give 2000,
        // while a total of -1000 shows as 0.
        var balances = pending.GroupBy(x => x.OperatorId)
            .ToDictionary(g => g.Key, g => Math.Max(0L, g.Sum(x => x.GrossCents)));
        // Movements carry unsigned amounts, so kind is the only indication of direction.
        var movements = pending.Select(x => new
        {
            id = x.Id,
            operator_id = x.OperatorId,
            operator_name = x.OperatorName,
            kind = x.Status,
            amount_cents = Math.Abs(x.GrossCents),
            method = x.PaymentMethod,
            period_end = Utc(x.PeriodEndUtc),
            created_utc = Utc(x.PaidUtc),
            note = x.Note
        }).ToArray();
        // net_balance_cents adds the floored balances rather than the signed movements.
        return new
        {
            employees,
            balances = balances.Select(x => new { operator_id = x.Key, balance_cents = x.Value }).ToArray(),
            movements,
            summary = new
            {
                advances_cents = movements.Where(x => x.kind == "Préstamo").Sum(x => x.amount_cents),
                collections_cents = movements.Where(x => x.kind == "Cobro préstamo").Sum(x => x.amount_cents),
                net_balance_cents = balances.Values.Sum()
            }
        };
    }

    public async Task<object> DeskAsync(MobileUser user)
    {
        user.Require("ventas");
        var shift = await CurrentShift(user);
        // Only the 100 newest expenses are loaded, so total_expenses_cents covers just those.
        var expenses = await _db.Expenses.AsNoTracking().OrderByDescending(x => x.CreatedUtc).Take(100)
            .Select(x => new { id = x.Id, created_utc = x.CreatedUtc, category = x.Category, description = x.Description, payment_method = x.PaymentMethod, amount_cents = x.AmountCents, reference = x.Reference, operator_name = x.OperatorName })
            .ToListAsync();
        var categories = await _db.ExpenseCategories.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).Select(x => x.Name).ToListAsync();
        // can_record_expense is true only when CurrentShift returned a shift.
        return new
        {
            expenses,
            categories,
            total_expenses_cents = expenses.Sum(x => x.amount_cents),
            can_record_expense = shift is not null
        };
    }
}
