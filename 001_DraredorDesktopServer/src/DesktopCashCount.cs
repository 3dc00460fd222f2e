/*
 * Checks the cash count when a shift is closed, and stores a receipt once the close succeeds. As a
 * page filter it acts only on the Close handler of the shifts page. It reloads the page state and
 * checks the form in a fixed order. Any failed check sets the page as the result and skips the
 * handler. When every check passes, the handler runs inside a transaction that commits only if the
 * shift is stored as closed with the counted amount.
 */
using System.Text.Json;using Microsoft.AspNetCore.Http;using Microsoft.AspNetCore.Mvc;using Microsoft.AspNetCore.Mvc.Filters;using Microsoft.AspNetCore.Mvc.RazorPages;using Microsoft.EntityFrameworkCore;using SistemaPos.Web.Pages.Turnos;using SistemaPos.Web.Data;using SistemaPos.Web.Domain;using Draredor.Sync;
namespace Draredor.Desktop.Server;

/// <summary>
/// Conteo de caja al cerrar el turno. Si se envían denominaciones, se valida su suma y se guarda el detalle.
/// </summary>
public sealed class DesktopCashCount(PosDbContext db) : IAsyncPageFilter
{
    /// <summary>
    /// Prepara la tabla donde se guarda el comprobante del conteo.
    /// </summary>
    public static Task EnsureAsync(PosDbContext db) => new StateStore(db).SqlAsync("""
        CREATE TABLE IF NOT EXISTS DraredorCashCounts(Business TEXT NOT NULL,Shift TEXT NOT NULL,Document TEXT NOT NULL,PRIMARY KEY(Business,Shift));
        """);
    /// <summary>
    /// Values are in cents: B1000 maps to 100_000, which is 1000.00 once ClosingAmount is scaled by
    /// 100.
    /// </summary>
    public static readonly Dictionary<string, long> Denominations = new(StringComparer.Ordinal)
    {["B100000"]=10_000_000,["B50000"]=5_000_000,["B20000"]=2_000_000,["B10000"]=1_000_000,["B5000"]=500_000,["B2000"]=200_000,["B1000"]=100_000,["M1000"]=100_000,["M500"]=50_000,["M200"]=20_000,["M100"]=10_000,["M50"]=5_000};
    /// <inheritdoc/>
    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    /// <inheritdoc/>
    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        if (context.HandlerInstance is not IndexModel model || context.HandlerMethod?.Name != "Close") { await next(); return; }
        // Reloads the current shift and summary, so the checks below compare against server state
        // rather than the posted page.
        await model.OnGetAsync(false);
        var form = await context.HttpContext.Request.ReadFormAsync();
        if(model.Current is null||model.Current.Id!=model.ShiftId){model.ModelState.AddModelError("","El turno ya no está abierto. Actualiza la página.");context.Result=model.Page();return;}
        if(form["DesktopCountConfirmed"]!="true"){model.ModelState.AddModelError("","Confirma que revisaste el conteo antes de cerrar la caja.");context.Result=model.Page();return;}
        // Rejects a stale form when the posted expected cash or shift version differs from the
        // reloaded values.
        if(form["DesktopCashClose"]!="true"||!long.TryParse((string?)form["DesktopExpected"],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var expected)||!Guid.TryParse((string?)form["DesktopShiftVersion"],out var version)||version!=model.Current.Version||expected!=model.Summary.ExpectedCashCents){model.ModelState.AddModelError("","Los movimientos de caja cambiaron. Revisa el nuevo efectivo esperado y confirma nuevamente el conteo.");context.Result=model.Page();return;}
        // The upper bound and the two-decimal rule make the later ClosingAmount*100 cast exact:
        // 1234.56 becomes 123456 cents.
        if(!model.ModelState.IsValid||model.ClosingAmount<0m||model.ClosingAmount>100_000_000m||decimal.Round(model.ClosingAmount,2)!=model.ClosingAmount){model.ModelState.AddModelError("","Revisa el efectivo contado: debe ser un valor válido con máximo dos decimales.");context.Result=model.Page();return;}
        // In total mode, counts stays empty and is saved empty in the receipt.
        string mode=((string?)form["DesktopCountMode"])??"";var counts=new Dictionary<string,int>(StringComparer.Ordinal);
        if(mode=="denominations")
        {
            string json = form["DesktopPieces"].ToString();
            // The length cap is checked before parsing, and a null result counts as unreadable
            // input.
            try { if (json.Length > 4096) throw new JsonException(); counts = JsonSerializer.Deserialize<Dictionary<string, int>>(json)
                ?? throw new JsonException(); }
            catch (JsonException) { model.ModelState.AddModelError("", "No se pudo leer el conteo. Revisa los billetes y monedas.");
                context.Result = model.Page();
                return; }
            // Because of short-circuit evaluation, the sum runs only after every key is known. For
            // example, {"B1000":2,"M500":1} gives 200_000+50_000 = 250_000 cents, which must equal
            // a ClosingAmount of 2500.00.
            if(counts.Any(p=>!Denominations.ContainsKey(p.Key)||p.Value<0||p.Value>1_000_000)||counts.Sum(p=>Denominations[p.Key]*p.Value)!=(long)(model.ClosingAmount*100))
            {model.ModelState.AddModelError("","El total no coincide con el conteo de billetes y monedas.");context.Result=model.Page();return;}
        }
        else if(mode!="total"){model.ModelState.AddModelError("","Selecciona cómo deseas contar el efectivo.");context.Result=model.Page();return;}
        long counted=(long)(model.ClosingAmount*100);string note=model.Note?.Trim()??"";
        // A note is required only when the counted cash differs from the expected cash.
        if(note.Length>250||(counted!=expected&&note.Length==0)){model.ModelState.AddModelError("","Escribe una observación de hasta 250 caracteres para explicar el faltante o sobrante.");context.Result=model.Page();return;}
        var receipt=new CashCountReceipt(model.ShiftId,model.Current.OperatorId,expected,counted,counted-expected,mode,counts,note,DateTimeOffset.UtcNow);
        // The transaction is opened before the handler runs, so the close and the receipt insert
        // commit together.
        await using var transaction=await db.Database.BeginTransactionAsync(CancellationToken.None);
        // If the handler threw, the method returns without committing.
        var executed=await next();if(executed.Exception is not null)return;
        // Confirms that the handler actually closed this shift with the counted amount. Otherwise
        // no receipt is written and nothing is committed.
        if(!await db.CashShifts.AsNoTracking().AnyAsync(s=>s.Id==receipt.Shift&&s.OperatorId==receipt.Operator&&s.Status=="Cerrado"&&s.ClosingAmountCents==counted))return;
        // The primary key on business and shift allows only one receipt per shift.
        await new StateStore(db).SqlAsync("INSERT INTO DraredorCashCounts(Business,Shift,Document) VALUES(@b,@s,@d)",("b",db.CurrentTenantId.ToString("D")),("s",receipt.Shift.ToString("D")),("d",SyncJson.Serialize(receipt)));
        await transaction.CommitAsync(CancellationToken.None);
    }
}
