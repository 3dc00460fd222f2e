/*
 * Shows the current business's active products that came from the sample catalog, and lets the
 * page tell which of them were edited. GET redirects to /Desktop when no business is resolved.
 * Otherwise it reads the seed list first, because both the product query and Changed depend on the
 * originals it fills.
 */
#pragma warning disable CA1005
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Draredor.Desktop.Server;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Pages;

[Authorize(Roles = "Administrador")]
public sealed class DesktopSamplesModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public List<Product> Products { get; private set; } = [];
    Dictionary<int, LocalSampleCatalog.SeededProduct> originals = [];
    [TempData] public string? Notice { get; set; }
    /// <summary>
    /// Returns false for a product missing from the seed list, so only seeded items can count as
    /// changed, and only a name or code difference does.
    /// </summary>
    public bool Changed(Product product) => originals.TryGetValue(product.Id, out var seed) && (product.Name != seed.Name || product.Code != seed.Code);

    public async Task<IActionResult> OnGetAsync()
    {
        if (tenant.Current is null) return Redirect("/Desktop");
        await LoadAsync();
        return Page();
    }

    async Task LoadAsync()
    {
        var samples = await LocalSampleCatalog.ReadAsync(db, tenant.Id);
        originals = samples.ToDictionary(p => p.Id);
        var ids = originals.Keys.ToList();
        // A seeded product that is inactive or belongs to another tenant is left out, and so is
        // never checked by Changed.
        Products = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenant.Id && p.Active && ids.Contains(p.Id))
            .OrderBy(p => p.Id).ToListAsync();
    }
}
