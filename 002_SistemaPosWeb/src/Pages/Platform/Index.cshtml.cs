/*
 * Serves a dashboard for the platform owner that lists every tenant, ten per page, newest first,
 * together with counts of all, active and inactive tenants and of distinct business types. Each
 * query calls IgnoreQueryFilters, so the context's global filters are skipped and every tenant is
 * visible. Post handlers toggle a tenant's active flag, add a branch site under a parent's
 * organization, edit a site and optionally reset one operator's password, and rebuild a tenant's
 * module permissions. Each post saves once and then redirects, so a page refresh does not resubmit
 * the form.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Platform;

[Authorize(Policy = "PlatformOwner")]
public sealed class IndexModel : PageModel
{
    private readonly PosDbContext db;
    private readonly IPasswordHasher<Operator> passwordHasher;

    /// <summary>
    /// Module keys paired with display names. OnPostConfigureModulesAsync accepts only these keys,
    /// matched case-insensitively, and stores them in OperatorPermission.Module.
    /// </summary>
    public static readonly (string Key, string Name)[] AvailableModules =
    [
        ("ventas", "Ventas"), ("productos", "Productos y categorías"), ("inventario", "Inventario"),
        ("cocina", "Cocina"), ("clientes", "Clientes"), ("garantias", "Garantías"),
        ("compras", "Compras y proveedores"), ("creditos", "Créditos"), ("turnos", "Turnos y caja"),
        ("gastos", "Gastos"), ("nomina", "Nómina"), ("reportes", "Reportes"), ("configuracion", "Configuración")
    ];

    /// <summary>
    /// Modules that operators whose employee profile role is "Cajero" never receive, even when
    /// selected.
    /// </summary>
    private static readonly HashSet<string> CashierRestrictedModules =
        ["nomina", "reportes", "configuracion"];

    public IndexModel(PosDbContext db, IPasswordHasher<Operator> passwordHasher)
    {
        this.db = db;
        this.passwordHasher = passwordHasher;
        CurrentPage = 1;
        Businesses = [];
        Name = "";
        BusinessType = "Tienda";
        SelectedModules = [];
    }

    public int CurrentPage { get; private set; }

    /// <summary>
    /// Always at least 1, so an empty table still has one page; for example, 21 tenants give
    /// ceil(2.1) = 3 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(TotalBusinesses / (double)PageSize));

    public int TotalBusinesses { get; private set; }

    public int ActiveBusinesses { get; private set; }

    public int InactiveBusinesses { get; private set; }

    public int BusinessTypes { get; private set; }

    public IReadOnlyList<BusinessRow> Businesses { get; private set; }

    [BindProperty]
    public Guid ParentId { get; set; }

    [BindProperty]
    public string Name { get; set; }

    [BindProperty]
    public string BusinessType { get; set; }

    [BindProperty]
    public List<string> SelectedModules { get; set; }

    public async Task OnGetAsync()
    {
        Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        Response.Headers.Pragma = "no-cache";
        // A missing or non-numeric page falls back to 1. Out-of-range values are clamped later in
        // LoadAsync.
        int page = int.TryParse(Request.Query["page"], out int requestedPage) ? requestedPage : 1;
        await LoadAsync(page);
    }

    public async Task<IActionResult> OnPostToggleAsync(Guid id, int page = 1)
    {
        var tenant = await db.Tenants.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.Id == id);
        if (tenant is not null)
        {
            bool nextState = !tenant.Active;
            tenant.Active = nextState;

            await db.SaveChangesAsync();
        }

        // The stamp is a millisecond timestamp that makes each redirect URL unique; OnGetAsync
        // never reads it.
        return RedirectToPage(new { page = Math.Max(1, page), stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    public async Task<IActionResult> OnPostCreateSiteAsync()
    {
        var parent = await db.Tenants.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.Id == ParentId);
        string name = Name?.Trim() ?? "";
        // A missing parent or a blank name ends the request with no error shown.
        if (parent is null || string.IsNullOrWhiteSpace(name))
        {
            return RedirectToPage();
        }

        // The parent's slug prefixes the suggested slug, for example "centro" plus "norte" gives
        // "centro-norte". An invalid or already used result is dropped silently.
        string slug = $"{parent.Slug}-{StoreAddress.Suggest(name)}";
        if (!StoreAddress.IsValidSlug(slug) ||
            await db.Tenants.IgnoreQueryFilters().AnyAsync(x => x.Slug == slug))
        {
            return RedirectToPage();
        }

        db.Tenants.Add(new Tenant
        {
            Name = name,
            Slug = slug,
            BusinessType = BusinessType,
            OrganizationId = parent.OrganizationId,
            IsHeadquarters = false,
            Active = true
        });

        await db.SaveChangesAsync();
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditSiteAsync(Guid id, string name, string slug, string businessType, string password, int page = 1)
    {
        var tenant = await db.Tenants.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.Id == id);
        var normalizedSlug = StoreAddress.Suggest(slug);
        // If the normalized slug equals the tenant's current slug, ignoring case, the lookup is
        // skipped, so a site can keep its own slug. When the tenant is null, the comparison is
        // against null and the database is still queried.
        var slugTaken = !string.Equals(tenant?.Slug, normalizedSlug, StringComparison.OrdinalIgnoreCase) &&
            await db.Tenants.IgnoreQueryFilters().AnyAsync(x => x.Slug == normalizedSlug);
        if (tenant is not null && !string.IsNullOrWhiteSpace(name) && StoreAddress.IsValidSlug(normalizedSlug) && !slugTaken)
        {
            tenant.Name = name.Trim();
            tenant.Slug = normalizedSlug;
            tenant.BusinessType = businessType;

            // A password outside 6 to 128 characters is ignored, while the other edits are still
            // saved.
            if (!string.IsNullOrWhiteSpace(password) && password.Length is >= 6 and <= 128)
            {
                // The password goes to the tenant operator with the lowest Id. A tenant with no
                // operators gets no password change.
                var owner = await db.Operators.IgnoreQueryFilters()
                    .Where(x => x.TenantId == tenant.Id)
                    .OrderBy(x => x.Id)
                    .FirstOrDefaultAsync();
                if (owner is not null)
                {
                    owner.PasswordHash = passwordHasher.HashPassword(owner, password);
                }
            }

            await db.SaveChangesAsync();
        }

        return RedirectToPage(new { page = Math.Max(1, page), stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    public async Task<IActionResult> OnPostConfigureModulesAsync(Guid tenantId, List<string>? selectedModules)
    {
        var available = AvailableModules.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unknown keys are dropped and duplicates that differ only in case are merged; a null list
        // becomes empty.
        var selected = (selectedModules ?? [])
            .Where(available.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var tenant = await db.Tenants.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.Id == tenantId);
        if (tenant is null)
        {
            return RedirectToPage();
        }

        var operatorIds = await db.Operators.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId)
            .Select(x => x.Id)
            .ToListAsync();

        var cashierIds = await db.EmployeeProfiles.IgnoreQueryFilters()
            .Where(x => operatorIds.Contains(x.OperatorId) && x.Role == "Cajero")
            .Select(x => x.OperatorId)
            .ToHashSetAsync();

        var existing = await db.OperatorPermissions.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId)
            .ToListAsync();
        // Every existing permission of the tenant is deleted and the new set is added, in one
        // SaveChanges. An empty selection therefore leaves the tenant with no permissions.
        db.OperatorPermissions.RemoveRange(existing);
        // Each operator gets one allowed row per selected module, except that cashiers skip the
        // restricted modules. For example, a selection of {ventas, reportes} gives cashiers only
        // ventas and everyone else both.
        db.OperatorPermissions.AddRange(operatorIds.SelectMany(operatorId => selected
            .Where(module => !cashierIds.Contains(operatorId) || !CashierRestrictedModules.Contains(module))
            .Select(module => new OperatorPermission { TenantId = tenantId, OperatorId = operatorId, Module = module, Allowed = true })));

        await db.SaveChangesAsync();
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostLogoutAsync()
    {
        await HttpContext.SignOutAsync("PlatformOwnerCookie");
        return RedirectToPage("/Platform/Login");
    }

    private async Task LoadAsync(int page)
    {
        TotalBusinesses = await db.Tenants.IgnoreQueryFilters().CountAsync();
        ActiveBusinesses = await db.Tenants.IgnoreQueryFilters().CountAsync(x => x.Active);
        InactiveBusinesses = TotalBusinesses - ActiveBusinesses;
        BusinessTypes = await db.Tenants.IgnoreQueryFilters()
            .Select(x => x.BusinessType)
            .Distinct()
            .CountAsync();
        // This must follow the total count because PageCount depends on TotalBusinesses. Page 7
        // with 3 pages becomes 3, and page -2 becomes 1.
        CurrentPage = Math.Clamp(page, 1, PageCount);

        Businesses = await db.Tenants.IgnoreQueryFilters()
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .Select(x => new BusinessRow(x.Id, x.Name, x.Slug, x.BusinessType, x.Active, x.CreatedUtc))
            .ToListAsync();
    }

    public sealed record BusinessRow(Guid Id, string Name, string Slug, string BusinessType, bool Active, DateTime CreatedUtc);

    public const int PageSize = 10;
}
