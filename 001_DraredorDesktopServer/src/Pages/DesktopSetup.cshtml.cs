/*
 * Creates a new local business and its first account from a setup form, then sends the browser to
 * that business's login page. The binding attributes check name, username and password lengths and
 * the matching confirmation before anything is created. The store address is derived from the
 * trimmed name.
 */
#pragma warning disable CA1005
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopSetupModel(LocalRegistration registration, StoreAddress address) : PageModel
{
    [BindProperty, Required, StringLength(100, MinimumLength = 2)] public string Name { get; set; } = "";
    [BindProperty, Required] public string BusinessType { get; set; } = "Tienda";
    [BindProperty, Required, StringLength(80, MinimumLength = 3)] public string Username { get; set; } = "";
    [BindProperty, Required, StringLength(128, MinimumLength = 6, ErrorMessage = "La contraseña debe tener mínimo 6 caracteres.")] public string Password { get; set; } = "";
    [BindProperty, Required, Compare(nameof(Password), ErrorMessage = "Las contraseñas no coinciden.")] public string Confirmation { get; set; } = "";

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        try
        {
            var suggested = StoreAddress.Suggest(Name.Trim());
            // If the suggestion is too short or reserved, a suffix is added; for example, a
            // suggested "ab" becomes "ab-negocio".
            if (suggested.Length < 3 || StoreAddress.Reserved.Contains(suggested))
            {
                suggested += "-negocio";
            }

            // The name is passed untrimmed; only the address suggestion used the trimmed form.
            var tenant = await registration.CreateAsync(Name, suggested, Username, Password, BusinessType);
            return Redirect(address.Url(Request, tenant.Slug, "/Account/Login"));
        }
        catch (InvalidOperationException exception)
        {
            ModelState.AddModelError("", exception.Message);
            return Page();
        }
        catch (DbUpdateException)
        {
            ModelState.AddModelError("", "No se pudo crear el negocio. Revisa el identificador e inténtalo de nuevo.");
            return Page();
        }
    }
}
