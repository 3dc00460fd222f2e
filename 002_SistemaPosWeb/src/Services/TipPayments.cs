/*
 * Reports tip totals per local calendar day over a date range, and pays out one day's pending tips
 * to active employees. DaysAsync sums tips per day from sales and subtracts the amounts already
 * recorded as settlement sources. SettleAsync splits the day's unsettled tips equally or by manual
 * amounts. It records an expense, a settlement, its source sales and its employee shares in one
 * transaction. The request id becomes both the settlement id and the expense id, so a repeated
 * request is checked against the stored settlement and is not paid twice.
 */
namespace SistemaPos.Web.Services;

using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

/// <summary>Daily tip settlement.</summary>
public static class TipPayments
{
    /// <summary>
    /// Checks the range with DeliveryService.ValidatePeriod, then limits it to 31 calendar days
    /// inclusive; for example, Jan 1 to Jan 31 is a 30-day difference and passes.
    /// </summary>
    public static void Period(DateTime from, DateTime to)
    {
        DeliveryService.ValidatePeriod(from, to);
        if ((to.Date - from.Date).Days > 30) throw new CheckoutException("Consulta un período de hasta 31 días.");
    }

    /// <summary>
    /// Returns one TipDay per day in the range, newest first. Days without tips appear with zeros,
    /// and the pending amount is the total minus what was paid.
    /// </summary>
    public static async Task<List<TipDay>> DaysAsync(PosDbContext db, DateTime from, DateTime to)
    {
        Period(from, to);
        // Local midnights are converted to UTC, and the end bound is the exclusive start of the
        // day after `to`.
        var start = DeliveryService.ToUtc(from.Date); var end = DeliveryService.ToUtc(to.Date.AddDays(1));
        var rows = await db.Sales.AsNoTracking().Where(s => s.TipCents > 0 && s.CreatedUtc >= start && s.CreatedUtc < end)
            .Select(s => new { s.Id, s.CreatedUtc, s.TipCents }).ToListAsync();
        // Paid amounts are attributed to the day of the originating sale, not to the day the
        // settlement was made.
        var paid = await db.TipSettlementSources.AsNoTracking().Join(db.Sales.AsNoTracking(), source => source.SaleId, sale => sale.Id, (source, sale) => new { sale.CreatedUtc, source.AmountCents })
            .Where(a => a.CreatedUtc >= start && a.CreatedUtc < end).ToListAsync();
        // Sales are grouped by their local date, so the UTC query window and the day keys agree.
        var totals = rows.GroupBy(s => DeliveryService.LocalTime(s.CreatedUtc).Date).ToDictionary(g => g.Key, g => new { Total = g.Sum(s => s.TipCents), Count = g.Count() });
        var paidByDay = paid.GroupBy(s => DeliveryService.LocalTime(s.CreatedUtc).Date).ToDictionary(g => g.Key, g => g.Sum(s => s.AmountCents));
        // The count is the day difference plus one; Mar 1 to Mar 3 yields three days.
        return Enumerable.Range(0, (to.Date - from.Date).Days + 1).Select(i => from.Date.AddDays(i)).OrderByDescending(d => d)
            .Select(d => new TipDay(d, totals.GetValueOrDefault(d)?.Total ?? 0, paidByDay.GetValueOrDefault(d), (totals.GetValueOrDefault(d)?.Total ?? 0) - paidByDay.GetValueOrDefault(d), totals.GetValueOrDefault(d)?.Count ?? 0)).ToList();
    }

    /// <summary>
    /// `expected` is the pending total the caller saw, in cents. If a settlement with this id
    /// exists, the call only verifies that it matches and returns.
    /// </summary>
    public static async Task SettleAsync(PosDbContext db, Guid id, DateTime day, long expected, string distribution, List<TipRecipient> recipients, string method, string note, string actor)
    {
        await Operations.RequireAdministrator(db, actor); Period(day, day);
        // Employee ids must be distinct, with 1 to 500 recipients. A null note counts as length
        // zero.
        if (id == Guid.Empty || distribution is not ("Equitativo" or "Manual") || method is not ("Efectivo" or "Transferencia") || (note?.Length ?? 0) > 250 || recipients.Count is < 1 or > 500 || recipients.Select(r => r.EmployeeId).Distinct().Count() != recipients.Count)
            throw new CheckoutException("Selecciona empleados, forma de reparto y medio de pago válidos.");
        var existing = await db.TipSettlements.AsNoTracking().Include(s => s.Shares).SingleOrDefaultAsync(s => s.Id == id);
        if (existing is not null)
        {
            // Same request id also protects accidental payments from another open page.
            if (existing.Day != day.Date || existing.TotalCents != expected || existing.Method != method || !existing.Shares.Select(s => s.EmployeeId).Order().SequenceEqual(recipients.Select(r => r.EmployeeId).Order())) throw new CheckoutException("Esta solicitud corresponde a otra liquidación. Actualiza la pantalla.");
            // Replaying the request checks the stored shares in employee-id order. An equal split
            // is recomputed, so 1000 cents over 3 shares must be 334, 333, 333. Manual amounts are
            // compared in currency units.
            var oldShares = existing.Shares.OrderBy(s => s.EmployeeId).ToList();
            for (var i = 0; i < oldShares.Count; i++) if (!(distribution == "Manual" ? recipients.Single(r => r.EmployeeId == oldShares[i].EmployeeId).Amount == oldShares[i].AmountCents / 100m : oldShares[i].AmountCents == expected / oldShares.Count + (i < expected % oldShares.Count ? 1 : 0))) throw new CheckoutException("La solicitud ya fue pagada con otro reparto. Revisa su comprobante.");
            return;
        }
        // Sorting by id decides who receives the remainder cents in an equal split, and it matches
        // the replay check above.
        var employees = await db.EmployeeProfiles.AsNoTracking().Where(e => e.Active && recipients.Select(r => r.EmployeeId).Contains(e.Id)).OrderBy(e => e.Id).ToListAsync();
        if (employees.Count != recipients.Count) throw new CheckoutException("Los beneficiarios deben ser empleados activos de este negocio.");
        var operatorId = await db.Operators.Where(u => u.Username == actor).Select(u => u.Id).SingleAsync(); await using var tx = await db.Database.BeginTransactionAsync();
        CashShift? shift = null;
        // Cash payouts need the acting operator's open cash shift.
        if (method == "Efectivo") { shift = await db.CashShifts.SingleOrDefaultAsync(s => s.OperatorId == operatorId && s.Status == "Abierto"); if (shift is null) throw new CheckoutException("Abre tu turno de caja antes de liquidar propinas en efectivo."); }
        var start = DeliveryService.ToUtc(day.Date); var end = DeliveryService.ToUtc(day.Date.AddDays(1));
        // Sales already linked to any settlement are excluded, so the same tips cannot be settled
        // twice. `expected` must still equal this total.
        var pending = await db.Sales.AsNoTracking().Where(s => s.TipCents > 0 && s.CreatedUtc >= start && s.CreatedUtc < end && !db.TipSettlementSources.Any(p => p.SaleId == s.Id)).OrderBy(s => s.Id).ToListAsync();
        var total = pending.Sum(s => s.TipCents);
        if (pending.Count == 0 || expected != total) throw new CheckoutException("El saldo del día cambió o ya fue liquidado. Actualiza antes de confirmar.");
        var amounts = new Dictionary<int, long>();
        for (int i = 0; i < employees.Count; i++)
        {
            // An equal split is already in cents, with the first `total % count` employees getting
            // one extra cent. Manual amounts are in currency units.
            var amount = distribution == "Equitativo" ? total / employees.Count + (i < total % employees.Count ? 1 : 0) : recipients.Single(r => r.EmployeeId == employees[i].Id).Amount;
            if (distribution != "Equitativo" && (amount <= 0 || amount > 1_000_000_000_000m || decimal.Round(amount, 2) != amount)) throw new CheckoutException("Cada valor manual debe ser positivo y tener hasta dos decimales.");
            // A manual 12.35 becomes 1235 cents. The two-decimal check above keeps this conversion
            // exact.
            var cents = distribution == "Equitativo" ? (long)amount : (long)(amount * 100m);
            // An equal split can produce zero, for example 2 cents among 3 employees, which is
            // rejected.
            if (cents <= 0) throw new CheckoutException("El saldo es insuficiente para repartir al menos un centavo a cada empleado.");
            amounts.Add(employees[i].Id, cents);
        }
        // Only manual amounts can miss the total here; an equal split always sums to it.
        if (amounts.Values.Sum() != total) throw new CheckoutException("La suma del reparto debe ser exactamente igual a las propinas pendientes del día.");
        var expense = new Expense { Id = id, TenantId = db.CurrentTenantId, OperatorId = operatorId, OperatorName = actor, Category = "Liquidación de propinas", Description = $"Propinas del {day:dd/MM/yyyy}", AmountCents = total, PaymentMethod = method, Reference = $"PROP-{id:N}" };
        var settlement = new TipSettlement { Id = id, TenantId = db.CurrentTenantId, Day = day.Date, TotalCents = total, Method = method, Actor = actor, Note = (note ?? "").Trim(), ExpenseId = expense.Id };
        foreach (var sale in pending) settlement.Sources.Add(new TipSettlementSource { TenantId = db.CurrentTenantId, SaleId = sale.Id, AmountCents = sale.TipCents });
        foreach (var employee in employees) settlement.Shares.Add(new TipSettlementShare { TenantId = db.CurrentTenantId, EmployeeId = employee.Id, EmployeeName = string.IsNullOrWhiteSpace(employee.FullName) ? $"Empleado #{employee.Id}" : employee.FullName, AmountCents = amounts[employee.Id] });
        // The open shift gets a new Version, so its row is written in the same save as the payout.
        if (shift is not null) shift.Version = Guid.NewGuid();
        // A single SaveChanges inside the transaction stores the expense and the settlement with
        // its sources and shares together before the commit.
        db.Expenses.Add(expense); db.TipSettlements.Add(settlement); await db.SaveChangesAsync(); await tx.CommitAsync();
    }
}
