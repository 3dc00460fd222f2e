using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Account;

/// <summary>
/// Acceso directo al registro: redirige al formulario de Account/Register
/// en el dominio raíz.
/// </summary>
public class SetupModel : PageModel
{
    private readonly StoreAddress address;

    public SetupModel(StoreAddress address) => this.address = address;

    /// <summary>
    /// A null slug builds the URL on the root domain, where registration is served.
    /// </summary>
    public IActionResult OnGet() => Redirect(address.Url(Request, null, "/Account/Register"));

    // El formulario de registro postea a Account/Register. Esta página
    // solo existe como acceso directo por URL.
    public IActionResult OnPost() => NotFound();
}
