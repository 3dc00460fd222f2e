/*
 * Shows the services landing page only to services tenants; others get 404.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed class IndexModel(TenantContext tenant) : PageModel
{
    public IActionResult OnGet() => tenant.IsServices ? Page() : NotFound();
}
