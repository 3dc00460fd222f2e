/*
 * Drives the kitchen screen. It loads orders in one of the four kitchen states, with their lines,
 * optionally narrowed to one station. Staff can change an order's status or set its priority,
 * estimated minutes and each line's station. A SHA-256 fingerprint of the loaded orders goes out
 * with the page, and the changes handler recomputes it over all active orders to say whether it
 * differs from the client's copy. Each handler answers 404 for non-restaurant tenants.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Restaurante;

public sealed partial class CocinaModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;
    public CocinaModel(PosDbContext db, TenantContext tenant) { this.db = db; this.tenant = tenant; }
    public static readonly string[] States = ["Pendiente", "En preparación", "Lista", "Entregada"];
    public List<RestaurantOrder> Orders { get; private set; } = [];
    /// <summary>
    /// With no station every order shows; otherwise only orders having at least one line at that
    /// station are shown.
    /// </summary>
    public List<RestaurantOrder> VisibleOrders => Orders.Where(o => Station == null || o.Lines.Any(l => l.Station == Station)).ToList();
    public string Fingerprint { get; private set; } = "";
    public IEnumerable<RestaurantOrderLine> VisibleLines(RestaurantOrder order) => order.Lines.Where(l => Station == null || l.Station == Station);
    /// <summary>
    /// A priority of 2 is Urgente and 1 is Alta; any other value, negative ones included, is
    /// Normal.
    /// </summary>
    public static string PriorityName(int priority) => priority == 2 ? "Urgente" : priority == 1 ? "Alta" : "Normal";
    public static DateTime Colombia(DateTime date) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById("America/Bogota"));
    [BindProperty(SupportsGet = true)]
    public string? Station { get; set; }
    public static readonly string[] Stations = ["Cocina", "Bebidas", "Postres"];

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsRestaurant) return NotFound();
        // A blank query value means all stations, while a name outside Stations gets 400.
        if (string.IsNullOrWhiteSpace(Station)) Station = null;
        if (Station != null && !Stations.Contains(Station))
        {
            return BadRequest();
        }

        // Highest priority comes first, then the oldest orders.
        Orders = await ActiveOrders().OrderByDescending(o => o.Priority).ThenBy(o => o.CreatedUtc).ToListAsync();
        Fingerprint = BuildFingerprint(Orders);
        return Page();
    }

    public async Task<IActionResult> OnGetChangesAsync(string? fingerprint)
    {
        if (!tenant.IsRestaurant) return NotFound();
        // The station filter is ignored here, so a change at any station sets changed; a missing
        // client fingerprint never equals the computed one, so it also reads as changed.
        var list = await ActiveOrders().ToListAsync();
        var current = BuildFingerprint(list);
        return new JsonResult(new { changed = !string.Equals(current, fingerprint, StringComparison.Ordinal), fingerprint = current });
    }

    public async Task<IActionResult> OnPostStatusAsync(Guid id, string status)
    {
        if (!tenant.IsRestaurant) return NotFound();
        if (!States.Contains(status))
        {
            return BadRequest();
        }

        var order = await db.RestaurantOrders.SingleOrDefaultAsync(o => o.Id == id);
        if (order is null)
        {
            return NotFound();
        }

        // Only orders whose current status is a kitchen state may move; any other status gets 409.
        if (!States.Contains(order.Status))
        {
            return Conflict("La comanda ya fue cerrada o cobrada. Recarga la pantalla.");
        }

        order.Status = status;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Pedido #{order.Id.ToString("N")[..6].ToUpperInvariant()}: {status.ToLowerInvariant()}.";
        return RedirectToPage(new { station = ValidStation() });
    }

    public async Task<IActionResult> OnPostProductionAsync(Guid id, int priority, int estimatedMinutes, List<Guid> lineIds, List<string> stations)
    {
        if (!tenant.IsRestaurant) return NotFound();
        if (!ModelState.IsValid || priority is < 0 or > 2 || estimatedMinutes is < 1 or > 240 || lineIds.Count != stations.Count || lineIds.Count != lineIds.Distinct().Count() || stations.Any(s => !Stations.Contains(s)))
        {
            return BadRequest();
        }

        var order = await db.RestaurantOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == id);
        if (order is null) return NotFound();
        if (!States.Contains(order.Status))
        {
            return Conflict("La comanda ya fue cerrada o cobrada.");
        }
        // The ids were already checked to be distinct, so an equal count plus every id belonging
        // to the order means the submitted set is exactly the order's lines, and the mapped lookup
        // below cannot miss.
        if (lineIds.Count != order.Lines.Count || lineIds.Any(id => order.Lines.All(l => l.Id != id)))
        {
            return Conflict("Los productos cambiaron. Recarga la comanda antes de guardar.");
        }
        order.Priority = priority; order.EstimatedMinutes = estimatedMinutes;
        var mapped = lineIds.Select((id, i) => (id, station: stations[i])).ToDictionary(x => x.id, x => x.station);
        foreach (var line in order.Lines) line.Station = mapped[line.Id];
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Prioridad, tiempo y estaciones actualizados.";
        return RedirectToPage(new { station = ValidStation() });
    }

    /// <summary>Orders still in a kitchen state, with their lines.</summary>
    private IQueryable<RestaurantOrder> ActiveOrders() => db.RestaurantOrders.AsNoTracking().Include(o => o.Lines).Where(o => States.Contains(o.Status));

    private ConflictObjectResult Conflict(string message) => new(message);

    /// <summary>
    /// Station ?? "" keeps null out of Contains; an unknown or missing station yields null, so the
    /// redirect drops the filter.
    /// </summary>
    private string? ValidStation() => Stations.Contains(Station ?? "") ? Station : null;

    /// <summary>
    /// Orders and lines are sorted by Id before serializing, so the fingerprint does not depend on
    /// query order; the result is the uppercase hex of the 32-byte hash, 64 characters.
    /// </summary>
    private static string BuildFingerprint(IEnumerable<RestaurantOrder> orders)
    {
        var payload = orders.OrderBy(o => o.Id).Select(o => new
        {
            o.Id,
            o.Status,
            o.Priority,
            o.EstimatedMinutes,
            o.TableName,
            o.CustomerName,
            o.Note,
            o.OperatorName,
            o.CreatedUtc,
            Lines = o.Lines.OrderBy(l => l.Id).Select(l => new { l.Id, l.ProductName, l.Station, l.Quantity, l.Note })
        });
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload)));
    }
}
