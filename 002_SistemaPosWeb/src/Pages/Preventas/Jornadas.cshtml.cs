/*
 * Runs an administrator-only daily close of a preventista's collections. GET builds a summary of
 * the day's movements and confirmed closes through PreorderDayClose. POST confirms a close with
 * the counted cash, and the export turns the same summary into a spreadsheet. Day and UserKey bind
 * from the query on every request, so the close post and its redirect keep the selected day and
 * operator.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Preventas;

public sealed class JornadasModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public DateTime Day { get; set; } = DeliveryService.LocalToday;
    [BindProperty(SupportsGet = true)] public string? UserKey { get; set; }
    public List<string> Operators { get; private set; } = [];
    public PreorderDaySummary? Summary { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!User.IsInRole("Administrador")) return Forbid();
        if (!ModelState.IsValid) return BadRequest("Fecha no válida.");
        Operators = await db.Operators.AsNoTracking().OrderBy(o => o.Username).Select(o => o.Username).ToListAsync();
        // With no operator chosen, the summary defaults to the signed-in user's own day.
        UserKey ??= User.Identity!.Name!;
        try { Summary = await new PreorderDayClose(db).Summary(Day, UserKey); }
        catch (CheckoutException error) { return BadRequest(error.Message); }
        return Page();
    }

    public async Task<IActionResult> OnPostCloseAsync(Guid requestId, string revision, decimal counted, string? note)
    {
        if (!User.IsInRole("Administrador")) return Forbid();
        try
        {
            // Counted must lie between 0 and one billion with at most two decimals, so multiplying
            // by 100 gives an exact cent count: 1520.75 becomes 152075.
            if (!ModelState.IsValid || string.IsNullOrWhiteSpace(UserKey) || counted < 0 || counted > 1_000_000_000 || decimal.Round(counted, 2) != counted) throw new CheckoutException("Revisa la fecha, el preventista y el valor recibido.");
            await new PreorderDayClose(db).Close(requestId, Day, UserKey, revision, decimal.ToInt64(counted * 100m), note, User.Identity!.Name!);
            TempData["ToastSuccess"] = "Cierre confirmado. El preventista lo verá en su jornada al actualizar.";
        }
        catch (CheckoutException error) { db.ChangeTracker.Clear(); TempData["ToastError"] = error.Message; }
        catch (DbUpdateException) { db.ChangeTracker.Clear(); TempData["ToastError"] = "Los movimientos cambiaron. Actualiza y verifica el cierre antes de reintentar."; }
        // The redirect after post reloads the summary for the same day and operator, with the
        // outcome carried in TempData.
        return RedirectToPage(new { Day = Day.ToString("yyyy-MM-dd"), UserKey });
    }

    public async Task<IActionResult> OnGetExportarAsync()
    {
        if (!User.IsInRole("Administrador")) return Forbid();
        IActionResult result = await OnGetAsync();
        // When no summary was built, the result of OnGetAsync, such as Forbid or BadRequest, is
        // returned instead of a file.
        if (Summary is null) return result;
        var rows = new List<IReadOnlyList<string>>();
        // Movement rows come first, then confirmed closes, under one nine-column header. A
        // movement without a settlement id shows as pending.
        rows.AddRange(Summary.Movements.Select(m => (IReadOnlyList<string>)new[] { "Movimiento", Display.LocalDate(m.CreatedUtc), $"#{m.OrderId:D5}", m.Customer, m.Refund ? "Reembolso" : "Cobro", m.Method, Money(m.AmountCents), m.Cash ? "Efectivo" : "No efectivo", m.SettlementId is null ? "Pendiente" : "Liquidado" }));
        rows.AddRange(Summary.History.Select(h => (IReadOnlyList<string>)new[] { "Cierre confirmado", Display.LocalDate(h.CreatedUtc), "—", h.UserKey, "Liquidación", h.Actor, Money(h.CountedCashCents), "Efectivo conciliado", "Diferencia: " + Money(h.DifferenceCents) }));
        byte[] bytes = ReportExcelService.Create("JornadaPreventa", ["Registro", "Fecha", "Pedido", "Cliente / preventista", "Tipo", "Medio / responsable", "Valor", "Clasificación", "Estado / diferencia"], rows);
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"jornada-preventa-{Day:yyyyMMdd}-{UserKey}.xlsx");
    }
    internal static string Money(long cents) => ((decimal)cents / 100m).ToString("C0", CultureInfo.GetCultureInfo("es-CO"));
}
