/*
 * Razor page handler that lists provisioned sites and creates new ones. GET loads the headquarters
 * slug and the sites, narrowed to one site when ScopedSite() returns a positive id. POST validates
 * the input, calls CreateSite, and either redisplays the page with errors or redirects.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Services;
using SistemaPos.Web.Security;

namespace SistemaPos.Web.Pages.Configuracion;

[RequirePermission(AppPermissions.SiteSettings)]
public partial class SedesModel(SiteProvisioningService provisioning, WebOptions options, TenantContext tenants) : PageModel
{
    public IReadOnlyList<SiteProvisioningService.SiteRow> Sites { get; private set; } = [];
    public string MainSlug { get; private set; } = "";
    public string RootDomain { get; private set; } = "";
    [TempData] public string? CreatedUrl { get; set; }
    public async Task OnGetAsync()
    {
        int scopeSite = ScopedSite();
        // First throws if no site is marked as headquarters.
        var main = (await provisioning.GetSites()).First(s => s.Site.IsHeadquarters);
        // A scope of zero or less keeps every site; a scope of 3 keeps only the site with Id 3.
        Sites = (await provisioning.GetSites()).Where(s => scopeSite <= 0 || s.Site.Id == scopeSite).ToArray();
        MainSlug = main.Site.Slug; RootDomain = options.RootDomain;
    }
    public async Task<IActionResult> OnPostAsync()
    {
        // Each error path reruns OnGetAsync so the redisplayed page has its list and slug filled.
        if (!ModelState.IsValid) { await OnGetAsync(); return Page(); }
        if (Username.Contains(' ')) { ModelState.AddModelError(nameof(Username), "El usuario no debe tener espacios"); await OnGetAsync(); return Page(); }
        var result = await provisioning.CreateSite(Name, BusinessType, Username, Password, null);
        if (result.Error is not null) { ModelState.AddModelError("", result.Error); await OnGetAsync(); return Page(); }
        // TempData carries the URL and message across the redirect to the next GET.
        CreatedUrl = result.Site!.Url; TempData["Success"] = $"Sede creada: {result.Site.Url}";
        return RedirectToPage();
    }
}
