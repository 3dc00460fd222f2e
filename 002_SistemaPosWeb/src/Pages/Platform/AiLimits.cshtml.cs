/*
 * Lets a user who passes the PlatformOwner policy view and edit each tenant's daily AI usage
 * limits. OnGetAsync lists all tenants, ignoring query filters, and loads the settings of the
 * selected tenant. OnPostSaveAsync loads that tenant's stored settings, overwrites the enabled
 * flag and the clamped limits, saves them and redirects back to the same tenant.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Platform;

[Authorize(Policy = "PlatformOwner")]
public sealed class AiLimitsModel(PosDbContext db, PlatformAiTenantLimitService limits) : PageModel
{
    public IReadOnlyList<TenantRow> Businesses { get; private set; } = Array.Empty<TenantRow>();
    public PlatformAiTenantLimitService.Settings Current { get; private set; } = new();
    [BindProperty(SupportsGet = true)] public Guid TenantId { get; set; }

    public async Task OnGetAsync()
    {
        Businesses = await db.Tenants
            .IgnoreQueryFilters()
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new TenantRow(x.Id, x.Name, x.Slug))
            .ToListAsync();

        // TenantId binds from the query string on GET. When it is absent, it falls back to the
        // first tenant by name, or stays empty if there are no tenants, which leaves Current at
        // its default.
        if (TenantId == Guid.Empty)
        {
            TenantId = Businesses.FirstOrDefault()?.Id ?? Guid.Empty;
        }

        if (TenantId != Guid.Empty)
        {
            Current = await limits.LoadAsync(TenantId);
        }
    }

    public async Task<IActionResult> OnPostSaveAsync(Guid tenantId, bool enabled, int maxQueriesPerDay, int maxTokensPerDay)
    {
        if (tenantId == Guid.Empty)
        {
            return RedirectToPage();
        }

        // Loading first keeps any stored fields that this form does not post.
        var current = await limits.LoadAsync(tenantId);
        current.Enabled = enabled;
        // Out-of-range input is pinned rather than rejected: -5 queries becomes 0, and 2,000,000
        // becomes 1,000,000.
        current.MaxQueriesPerDay = Math.Clamp(maxQueriesPerDay, 0, 1_000_000);
        current.MaxTokensPerDay = Math.Clamp(maxTokensPerDay, 0, 100_000_000);
        await limits.SaveAsync(tenantId, current);
        return RedirectToPage(new { tenantId });
    }

    public sealed record TenantRow(Guid Id, string Name, string Slug);
}
