/*
 * Handles mobile cash-shift requests. With no body it returns the operator's current shift and the
 * default tip setting. With a body it opens or closes a shift, running the checks and writes in
 * one serializable transaction after locking the operator. Retries are idempotent: an open is
 * matched by its request id and a close by its counted amount.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> CashAsync(MobileUser user, JsonElement? body)
    {
        user.Require("ventas", "turnos");
        if (body is null)
        {
            var currentShift = await CurrentShift(user);
            var settings = await SalePricing.SettingsAsync(db);
            return new
            {
                shift = currentShift is null ? null : await ShiftData(currentShift),
                settings = new Dictionary<string, int> { ["TipDefaultBasisPoints"] = settings.TipDefaultBasisPoints }
            };
        }
        var action = MobileJson.Text(body.Value, "action", 10);
        // The transaction and operator lock are taken before any read, so the checks and writes
        // below run as one unit. Any thrown MobileError disposes the transaction without
        // committing.
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        await LockOperator(user);
        CashShift shift;
        if (action == "open")
        {
            var requestId = MobileJson.Id(body.Value, "request_id");
            var openingCents = MobileJson.Number(body.Value, "opening_cents", 0, 10000000000);
            // The client's request id becomes the shift's primary key. A repeat with the same
            // operator and opening amount returns the stored shift, and any mismatch is a 409.
            var existingShift = await db.CashShifts.SingleOrDefaultAsync(x => x.Id == requestId);
            if (existingShift is not null)
            {
                if (existingShift.OperatorId != user.Operator.Id || existingShift.OpeningAmountCents != openingCents) throw new MobileError(409, "request_conflict", "La solicitud de apertura ya fue utilizada.");
                shift = existingShift;
            }
            else
            {
                // This check runs only for new ids, so a retried open succeeds even though its own
                // shift is now the open one.
                var open = await CurrentShift(user);
                if (open is not null) throw new MobileError(409, "cash_open", "Ya tienes un turno abierto. Actualiza la caja.");
                shift = new CashShift { TenantId = db.CurrentTenantId, Id = requestId, OperatorId = user.Operator.Id, OperatorName = user.Operator.Username, OpeningAmountCents = openingCents, Note = "Apertura desde Draredor móvil" };
                db.CashShifts.Add(shift);
                await db.SaveChangesAsync();
            }
        }
        else if (action == "close")
        {
            user.Require("turnos");
            var shiftId = MobileJson.Id(body.Value, "shift_id");
            var countedCents = MobileJson.Number(body.Value, "counted_cents", 0, 10000000000);
            shift = await db.CashShifts.SingleOrDefaultAsync(x => x.Id == shiftId && x.OperatorId == user.Operator.Id) ?? throw new MobileError(404, "cash_not_found", "El turno no existe o no te pertenece.");
            // Closing an already closed shift with the same counted value does nothing and returns
            // the shift. A different value is rejected.
            if (shift.Status == "Cerrado") { if (shift.ClosingAmountCents != countedCents) throw new MobileError(409, "cash_closed", "El turno ya se cerró con otro valor."); }
            else
            {
                // The shift data is serialized to read summary.expected_cash_cents. The client
                // must send the version and expected amount it saw. For example, if it saw 50000
                // but a later sale made it 52000, the close fails with cash_changed.
                var data = await ShiftData(shift);
                var current = JsonSerializer.SerializeToElement(data, MobileJson.Options);
                var summary = current.GetProperty("summary");
                if (shift.Version != MobileJson.Id(body.Value, "version") || summary.GetProperty("expected_cash_cents").GetInt64() != MobileJson.Number(body.Value, "expected_cash_cents", long.MinValue, 100000000000)) throw new MobileError(409, "cash_changed", "La caja cambió. Actualiza los valores antes de confirmar el cierre.");
                shift.Status = "Cerrado"; shift.ClosingAmountCents = countedCents; shift.ClosedUtc = DateTime.UtcNow; shift.Note = MobileJson.Text(body.Value, "note", 250, true).Trim();
                await db.SaveChangesAsync();
            }
        }
        else throw new MobileError(422, "invalid_action", "La operación de caja no es válida.");
        // The result is built before commit, so a failure here rolls back the open or close.
        var result = new { shift = await ShiftData(shift) };
        await transaction.CommitAsync();
        return result;
    }
}
