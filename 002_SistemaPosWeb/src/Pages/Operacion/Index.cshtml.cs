using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Operacion;

public class IndexModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public const int PageSize = 20;

    [BindProperty(SupportsGet = true)] public DateTime From { get; set; } = DeliveryService.LocalToday;
    [BindProperty(SupportsGet = true)] public DateTime To { get; set; } = DeliveryService.LocalToday;
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public int PageNumber { get; set; } = 1;
    public int TotalSales { get; private set; }
    /// <summary>
    /// Never below one page: 0 sales gives 1, 41 sales give 3.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalSales / (double)PageSize));
    public bool Restaurant => tenant.IsRestaurant;
    public bool Admin => User.IsInRole("Administrador");
    public List<Sale> Sales { get; private set; } = [];
    public List<SalePayment> Payments { get; private set; } = [];
    public List<RestaurantOrder> Orders { get; private set; } = [];
    public List<OrderCancellation> Requests { get; private set; } = [];
    public List<StationClose> Closes { get; private set; } = [];
    public long Tips { get; private set; }
    public int MixedCount { get; private set; }

    /// <summary>
    /// Every POST goes through here: restaurant tenants only, an optional administrator gate, and
    /// the outcome reported as a toast after a redirect.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task> work, string message, bool admin = false)
    {
        if (!Restaurant) return NotFound();
        if (admin && !Admin) return Forbid();
        if (!ModelState.IsValid) { TempData["ToastError"] = "Revisa los datos del formulario."; return RedirectToPage(); }
        // On failure the change tracker is cleared, so nothing the failed work staged stays
        // pending in this context.
        try { await work(); TempData["ToastSuccess"] = message; }
        catch (CheckoutException exception) { db.ChangeTracker.Clear(); TempData["ToastError"] = exception.Message; }
        catch (DbUpdateException)
        { db.ChangeTracker.Clear(); TempData["ToastError"] = "La comanda o el cierre cambió. Actualiza y vuelve a intentarlo."; }
        // Keeps the date filter as yyyy-MM-dd so the list reopens on the same range.
        return RedirectToPage(new { From = From.ToString("yyyy-MM-dd"), To = To.ToString("yyyy-MM-dd") });
    }

    /// <summary>
    /// Any staff member may request; the order stays active until an administrator resolves it.
    /// </summary>
    public Task<IActionResult> OnPostRequestAsync(Guid requestId, Guid orderId, Guid version, string reason) =>
        Run(() => Operations.RequestCancellationAsync(db, requestId, orderId, version, reason, User.Identity?.Name ?? ""),
            "Solicitud enviada. La comanda sigue activa hasta que sea autorizada.");

    public Task<IActionResult> OnPostResolveAsync(Guid id, Guid version, bool approve) =>
        Run(() => Operations.ResolveCancellationAsync(db, id, version, approve, User.Identity?.Name ?? ""),
            "Solicitud resuelta y registrada.", true);

    /// <summary>
    /// The close covers the bound From and To range.
    /// </summary>
    public Task<IActionResult> OnPostCloseAsync(Guid requestId, string station, string note) =>
        Run(() => Operations.CloseStationAsync(db, requestId, station, From, To, note, User.Identity?.Name ?? ""),
            "Cierre de producción registrado por estación.", true);
}
