/*
 * Razor page model for the desktop start page. It lists local stores from the tenant table,
 * leaving out any store whose replica state carries a "hidden" flag of "true". It builds login and
 * sync links for each store, hides a store through the visibility service, and answers JSON polls
 * about a store's restore progress. OnGetAsync fills the state map, so HiddenCount and Restoring
 * only hold real values after it runs; in the POST and status handlers the map stays empty.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Draredor.Desktop.Server.Sync;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopModel(PosDbContext db, StoreAddress address, BusinessVisibility visibility, SyncCoordinator coordinator) : PageModel
{
    [TempData]
    public string? Notice { get; set; }

    public List<Tenant> Stores { get; private set; } = [];
    /// <summary>
    /// Counts every loaded replica state flagged hidden, whether or not its tenant still appears in
    /// the tenant list.
    /// </summary>
    public int HiddenCount => states.Values.Count(state => state.Meta.GetValueOrDefault("hidden") == "true");
    private Dictionary<Guid, ReplicaState> states = [];

    public async Task OnGetAsync()
    {
        var loaded = await new StateStore(db).ListAsync();
        states = loaded.ToDictionary(state => state.Tenant);
        var list = await db.Tenants.AsNoTracking().OrderBy(t => t.Name).ToListAsync();
        // A tenant with no replica state is always shown, and only the exact string "true" hides
        // one.
        Stores = list.Where(store => !states.TryGetValue(store.Id, out var state) || state.Meta.GetValueOrDefault("hidden") != "true").ToList();
    }

    public bool Restoring(Guid id) => states.TryGetValue(id, out var state) && state.Meta.ContainsKey("restoreSync");
    public string SyncUrl(string slug) => address.Url(Request, slug, "/DesktopSync");

    public async Task<IActionResult> OnPostHideAsync(Guid id)
    {
        try
        {
            // Notice is TempData, so the message survives the redirect. An
            // InvalidOperationException becomes a 400 response carrying its message.
            Notice = await visibility.SetAsync(id, true);
            return RedirectToPage();
        }
        catch (InvalidOperationException ex) { return BadRequest(ex.Message); }
    }

    public async Task<IActionResult> OnGetRestoreStatusAsync(Guid id)
    {
        var state = await new StateStore(db).ReadAsync(id);
        // A store with no saved replica state gets a 404 rather than a status.
        if (state is null) return NotFound();
        var restoring = state.Meta.ContainsKey("restoreSync");
        var attention = state.Meta.ContainsKey("conflict") || state.Meta.ContainsKey("attention");
        // Attention wins over restoring: meta with both "restoreSync" and "conflict" shows the
        // review message. While restoring, the coordinator's live message is used, with fixed text
        // when it has none.
        var message = attention
            ? "Hay cambios que requieren revisión."
            : restoring ? coordinator.Status(id)?.Message ?? "Revisando cambios del servidor…" : "Negocio restaurado y actualizado.";
        return new JsonResult(new { restoring, attention, message });
    }

    public string StoreUrl(string slug) => address.Url(Request, slug, "/Account/Login");
}
