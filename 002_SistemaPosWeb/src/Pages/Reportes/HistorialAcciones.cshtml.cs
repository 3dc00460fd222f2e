/*
 * Shows one page of the current tenant's administrative action history to administrators, filtered
 * by query-string values bound on GET. OnGetAsync normalizes and validates the filters, builds an
 * untracked query from those that are set, and loads up to 51 rows, newest first, so the page can
 * tell whether another page follows. Label turns stored action codes into display text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Reportes;

/// <summary>
/// Historial de acciones administrables: consultar cambios de precio,
/// inventario, anulaciones y reembolsos ya registrados.
/// </summary>
[Authorize(Roles = "Administrador")]
public sealed class HistorialAccionesModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Query { get; set; }
    [BindProperty(SupportsGet = true)] public string? ActionType { get; set; }
    [BindProperty(SupportsGet = true)] public string? Source { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? From { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? To { get; set; }
    [BindProperty(SupportsGet = true)] public int PageNumber { get; set; } = 1;

    public List<ActionHistoryEntry> Entries { get; private set; } = [];
    public bool HasNext { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // A tenant id of Guid.Empty returns 404 before any filter is read.
        if (db.CurrentTenantId == Guid.Empty)
            return NotFound();
        // Out-of-range page numbers are coerced, not rejected: 0 becomes 1 and 20000 becomes
        // 10000.
        PageNumber = Math.Clamp(PageNumber, 1, 10000);
        Query = Query?.Trim();
        // A binding error, such as a date that cannot be parsed, leaves ModelState invalid and
        // returns the page with no entries.
        if (!ModelState.IsValid)
        {
            ModelState.AddModelError("", "Revisa las fechas y los filtros.");
            return Page();
        }
        // Years above 9998 are rejected so that AddDays(1) on To cannot pass DateTime.MaxValue and
        // throw.
        if (Query?.Length > 120 || From is not null && To is not null && From.Value.Date > To.Value.Date ||
            To?.Year > 9998 || From?.Year > 9998)
        {
            ModelState.AddModelError("", "Revisa la búsqueda y el rango de fechas.");
            return Page();
        }
        var q = db.ActionHistory.AsNoTracking();
        if (!string.IsNullOrEmpty(Query))
            q = q.Where(e => e.Actor.Contains(Query) || e.Target.Contains(Query) || e.Note.Contains(Query));
        // Values outside these lists apply no filter rather than an error.
        if (ActionType is "Precio" or "PrecioVenta" or "Inventario" or "Anulacion" or "Reembolso")
            q = q.Where(e => e.Action == ActionType);
        if (Source is "Web" or "Escritorio" or "Móvil")
            q = q.Where(e => e.Source == Source);
        if (From is { } f)
        {
            // A day D maps to D at 05:00 UTC.
            var start = DateTime.SpecifyKind(f.Date.AddHours(5), DateTimeKind.Utc);
            q = q.Where(e => e.CreatedUtc >= start);
        }
        if (To is { } t)
        {
            // The upper bound is D+1 at 05:00 UTC and is exclusive, so From equal to To covers one
            // full 24-hour window.
            var end = DateTime.SpecifyKind(t.Date.AddDays(1).AddHours(5), DateTimeKind.Utc);
            q = q.Where(e => e.CreatedUtc < end);
        }
        // Id breaks ties between equal timestamps so paging stays stable. Page 3 skips 100 rows,
        // and the 51st row only sets HasNext before it is removed.
        Entries = await q.OrderByDescending(e => e.CreatedUtc).ThenByDescending(e => e.Id)
            .Skip((PageNumber - 1) * 50).Take(51).ToListAsync();
        HasNext = Entries.Count > 50;
        if (HasNext) Entries.RemoveAt(50);
        return Page();
    }

    /// <summary>
    /// Unknown codes are returned unchanged.
    /// </summary>
    public static string Label(string action) => action switch
    {
        "Precio" => "Precio de catálogo",
        "PrecioVenta" => "Precio en venta",
        "Inventario" => "Inventario",
        "Anulacion" => "Anulación",
        "Reembolso" => "Reembolso",
        _ => action,
    };
}
