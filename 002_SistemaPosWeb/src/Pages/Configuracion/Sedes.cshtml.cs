/*
 * Lets administrators see every site with its users plus organization totals, and create a new
 * site with a first user. Both the list and the summary come from the provisioning service and
 * must be reloaded before any page render, since a POST does not restore them. Success redirects,
 * while validation or provisioning errors re-render the form with the message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Configuracion;

[Authorize(Roles = "Administrador")]
public class SedesModel(SiteProvisioningService sites, StoreAddress address, TenantContext tenant) : PageModel
{
    public IReadOnlyList<SiteProvisioningService.SiteRow> Sites { get; private set; } = Array.Empty<SiteProvisioningService.SiteRow>();
    public SiteProvisioningService.OrganizationSummary Summary { get; private set; } = new(0, 0, 0, 0);

    public string RootDomain => address.RootDomain;
    /// <summary>
    /// Falls back to "negocio" when no tenant is resolved.
    /// </summary>
    public string MainSlug => tenant.Current?.Slug ?? "negocio";
    public string SiteUrl(string slug, HttpRequest request) => address.Url(request, slug, "/");

    [BindProperty, Required, StringLength(100, MinimumLength = 2)]
    public string Name { get; set; } = "";

    [BindProperty, Required]
    public string BusinessType { get; set; } = "Tienda";

    [BindProperty, Required, StringLength(80, MinimumLength = 3)]
    public string Username { get; set; } = "";

    [BindProperty, Required, StringLength(128, MinimumLength = 6)]
    public string Password { get; set; } = "";

    public async Task OnGetAsync()
    {
        Sites = await sites.ListWithUsersAsync();
        Summary = await sites.SummaryAsync();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            Sites = await sites.ListWithUsersAsync();
            Summary = await sites.SummaryAsync();
            return Page();
        }
        try
        {
            // This local tenant shadows the injected TenantContext and holds the newly created
            // site.
            var tenant = await sites.CreateAsync(Name, BusinessType, Username, Password);
            TempData["ToastSuccess"] = $"Sede {tenant.Name} creada correctamente.";
            // Redirecting after success keeps a browser refresh from posting the form again; the
            // toast survives the redirect through TempData.
            return RedirectToPage();
        }
        catch (SiteProvisioningException ex)
        {
            ModelState.AddModelError("", ex.Message);
            Sites = await sites.ListWithUsersAsync();
            Summary = await sites.SummaryAsync();
            return Page();
        }
    }
}
