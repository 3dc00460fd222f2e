using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Restaurante;

/// <summary>
/// Comanda lista para imprimir: todas las líneas o solo las de una estación
/// (<c>?station=</c>).
/// </summary>
[ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
public sealed class ImprimirComandaModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;

    public ImprimirComandaModel(PosDbContext db, TenantContext tenant)
    {
        this.db = db;
        this.tenant = tenant;
    }

    public RestaurantOrder Order { get; private set; } = null!;
    /// <summary>
    /// Falls back to a fixed name when no current tenant is resolved.
    /// </summary>
    public string StoreName => tenant.Current?.Name ?? "Draredor";
    public string? Station { get; private set; }
    /// <summary>
    /// A null Station shows every line. Otherwise only lines whose Station equals it exactly are
    /// shown.
    /// </summary>
    public IEnumerable<RestaurantOrderLine> Lines => Order.Lines.Where(l => Station is null || l.Station == Station);

    public async Task<IActionResult> OnGetAsync(Guid id, string? station)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        // A blank station means no filter. Any other value must be one of CocinaModel.Stations, or
        // the request gets 400.
        Station = string.IsNullOrWhiteSpace(station) ? null : station;
        if (Station is not null && !CocinaModel.Stations.Contains(Station))
        {
            return BadRequest();
        }

        // Order must be assigned before Lines is read, because Lines dereferences it.
        var order = await db.RestaurantOrders.AsNoTracking().Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == id);
        if (order is null) return NotFound();
        Order = order;
        // Una comanda por estación que no contiene líneas de esa estación no debe resolver
        // como «sin líneas que mostrar», sino como no encontrada.
        return Lines.Any() ? Page() : NotFound();
    }
}
