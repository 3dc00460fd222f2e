/*
 * Lets a platform owner set per-tenant caps on users and registers through
 * PlatformBusinessLimitsService. The GET handler lists all tenants, ignoring query filters, and
 * loads the selected tenant's caps, defaulting to the first tenant by name. The save handler
 * writes a new Settings object and redirects back to that tenant.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Platform;

[Authorize(Policy = "PlatformOwner")]
public sealed class BusinessLimitsModel(PosDbContext db, PlatformBusinessLimitsService limits) : PageModel
{
    public IReadOnlyList<TenantRow> Businesses { get; private set; } = Array.Empty<TenantRow>();
    public PlatformBusinessLimitsService.Settings Current { get; private set; } = new();
    [BindProperty(SupportsGet = true)] public Guid TenantId { get; set; }

    public async Task OnGetAsync()
    {
        Businesses = await db.Tenants
            .IgnoreQueryFilters()
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new TenantRow(x.Id, x.Name))
            .ToListAsync();

        if (TenantId == Guid.Empty)
        {
            TenantId = Businesses.FirstOrDefault()?.Id ?? Guid.Empty;
        }

        if (TenantId != Guid.Empty)
        {
            Current = await limits.LoadAsync(TenantId);
        }
    }

    public async Task<IActionResult> OnPostSaveAsync(Guid tenantId, int maxUsers, int maxRegisters)
    {
        // An empty tenant id skips the save but still redirects, and the GET fallback then selects
        // the first tenant.
        if (tenantId != Guid.Empty)
        {
            // The new Settings object replaces whatever was stored. Both caps have a minimum of 1:
            // 0 users becomes 1, and 5000 registers becomes 1000.
            await limits.SaveAsync(tenantId, new PlatformBusinessLimitsService.Settings
            {
                MaxUsers = Math.Clamp(maxUsers, 1, 100000),
                MaxRegisters = Math.Clamp(maxRegisters, 1, 1000)
            });
        }

        return RedirectToPage(new { tenantId });
    }

    public sealed record TenantRow(Guid Id, string Name);
}
