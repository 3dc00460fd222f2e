/*
 * This page lists tenants whose replica state is marked hidden and lets the user show one again.
 * The list joins stored states with the tenants table. The POST handler delegates to
 * BusinessVisibility and turns an InvalidOperationException into a 400 response.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using Microsoft.EntityFrameworkCore;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopRestoreModel : PageModel
{
    private readonly PosDbContext db;
    private readonly BusinessVisibility visibility;

    public DesktopRestoreModel(PosDbContext db, BusinessVisibility visibility)
    {
        this.db = db;
        this.visibility = visibility;
        Stores = new();
    }

    public List<Tenant> Stores { get; private set; }

    public async Task OnGetAsync()
    {
        var states = await new StateStore(db).ListAsync();
        // Only the exact value "true" counts as hidden.
        var hidden = states.Where(state => state.Meta.GetValueOrDefault("hidden") == "true")
            .Select(state => state.Tenant).ToHashSet();
        var stores = await db.Tenants.AsNoTracking().OrderBy(row => row.Name).ToListAsync();
        // The tenants are already ordered by name, and this filter keeps that order.
        Stores = stores.Where(store => hidden.Contains(store.Id)).ToList();
    }

    public async Task<IActionResult> OnPostAsync(Guid id)
    {
        // Whatever SetAsync returns becomes the notice shown on /Desktop.
        try { TempData["Notice"] = await visibility.SetAsync(id, false); return RedirectToPage("/Desktop"); }
        catch (InvalidOperationException error) { return BadRequest(error.Message); }
    }
}
