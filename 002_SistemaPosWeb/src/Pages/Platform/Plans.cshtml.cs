/*
 * Razor page handlers let the platform owner list plans, create, edit and delete them, and assign
 * a plan to a business, with storage handled by PlatformPlansService. The GET handler fills Plans,
 * Assignments and Businesses. Every POST handler ends with a redirect to this page, so the browser
 * reloads it and GET runs again. Numeric inputs are clamped before saving: price and AI queries to
 * at least zero, users and registers to at least one.
 */
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Pages.Platform;

/// <summary>Gestión de planes y asignación a negocios.</summary>
[Authorize(Policy = "PlatformOwner")]
public sealed class PlansModel : PageModel
{
    public IReadOnlyList<PlatformPlansService.Plan> Plans { get; private set; } = Array.Empty<PlatformPlansService.Plan>();
    public IReadOnlyList<TenantRow> Businesses { get; private set; } = Array.Empty<TenantRow>();
    public IReadOnlyList<PlatformPlansService.StoreAssignment> Assignments { get; private set; } = Array.Empty<PlatformPlansService.StoreAssignment>();

    private readonly PosDbContext _db;
    private readonly PlatformPlansService _plans;

    public PlansModel(PosDbContext db, PlatformPlansService plans)
    {
        _db = db; _plans = plans;
    }

    public async Task OnGetAsync()
    {
        (Plans, Assignments) = await _plans.LoadAsync();
        // Skips the context's global query filters so every tenant appears for assignment. No
        // tracking is used because the rows are only shown.
        Businesses = await _db.Tenants.IgnoreQueryFilters().AsNoTracking()
            .OrderBy(x => x.Name).Select(x => new TenantRow(x.Id, x.Name, x.Slug)).ToListAsync();
    }

    public async Task<IActionResult> OnPostCreateAsync(string name, string? description, decimal price, int maxUsers, int maxRegisters, int maxAiQueries)
    {
        // A blank or whitespace name skips creation but still redirects. Otherwise the values are
        // clamped, so maxUsers 0 becomes 1 and price -5 becomes 0.
        if (!string.IsNullOrWhiteSpace(name))
            await _plans.AddAsync(new PlatformPlansService.Plan
            {
                Name = name.Trim(), Description = description?.Trim() ?? "", Price = Math.Max(0, price),
                MaxUsers = Math.Max(1, maxUsers), MaxRegisters = Math.Max(1, maxRegisters), MaxAiQueries = Math.Max(0, maxAiQueries),
            });
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAssignAsync(Guid tenantId, Guid planId)
    {
        // A missing or unparsable id binds as Guid.Empty, so such posts make no assignment.
        if (tenantId != Guid.Empty && planId != Guid.Empty)
            await _plans.AssignAsync(tenantId, planId);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditAsync(Guid id, string name, string? description, decimal price, int maxUsers, int maxRegisters, int maxAiQueries)
    {
        // A blank name leaves the stored plan unchanged.
        if (string.IsNullOrWhiteSpace(name))
            return RedirectToPage();
        await _plans.UpdateAsync(new PlatformPlansService.Plan
        {
            Id = id, Name = name.Trim(), Description = description?.Trim() ?? "", Price = Math.Max(0, price),
            MaxUsers = Math.Max(1, maxUsers), MaxRegisters = Math.Max(1, maxRegisters), MaxAiQueries = Math.Max(0, maxAiQueries),
        });
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id)
    {
        await _plans.DeleteAsync(id);
        return RedirectToPage();
    }

    /// <summary>
    /// A projection of a tenant that carries only the fields the page shows.
    /// </summary>
    public sealed record TenantRow(Guid Id, string Name, string Slug);
}
