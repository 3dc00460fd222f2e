/*
 * Registers a new store from the root domain. On a store subdomain, a GET is redirected to the
 * root form and a POST is refused. Validated input goes to StoreRegistrationService.CreateAsync.
 * On success, the browser lands on the new subdomain's login with created=true, which
 * LoginModel.OnGet turns into its Created flag. StoreRegistrationException messages become form
 * errors.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Account;

/// <summary>
/// Registro de un negocio nuevo en el dominio raíz.
/// </summary>
[AllowAnonymous]
public partial class RegisterModel : PageModel
{
    private readonly StoreRegistrationService registration;
    private readonly TenantContext tenant;
    private readonly StoreAddress address;

    public RegisterModel(StoreRegistrationService registration, TenantContext tenant, StoreAddress address)
    {
        this.registration = registration;
        this.tenant = tenant;
        this.address = address;
    }

    [BindProperty]
    public RegisterInput Input { get; set; } = new();

    public string RootDomain => address.RootDomain;

    public IActionResult OnGet()
    {
        // Si hay un negocio activo, el registro se hace en el dominio raíz.
        if (tenant.Current != null) return Redirect(address.Url(Request, null, "/Account/Register"));
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Refusing here rather than redirecting keeps a posted form from creating a store while on
        // a subdomain.
        if (tenant.Current != null) return BadRequest();
        if (!ModelState.IsValid) return Page();

        try
        {
            // Passes name, slug, username, password and business type in that order. Only
            // StoreRegistrationException is caught; any other exception propagates.
            var created = await registration.CreateAsync(Input.Name, Input.Slug, Input.Username, Input.Password, Input.BusinessType, null, null, null);
            // Negocio nuevo: se le lleva a iniciar sesión en su subdominio.
            return Redirect(address.Url(Request, created.Slug, "/Account/Login") + "?created=true");
        }
        catch (StoreRegistrationException ex)
        {
            ModelState.AddModelError("", ex.Message);
            return Page();
        }
    }
}

/// <summary>The fields of the registration form.</summary>
public sealed class RegisterInput
{
    [Required, StringLength(100, MinimumLength = 2)]
    public string Name { get; set; } = "";

    [Required]
    public string BusinessType { get; set; } = "Tienda";

    /// <summary>
    /// The 63-character ceiling matches the DNS label limit, since the slug becomes a subdomain.
    /// </summary>
    [Required, StringLength(63, MinimumLength = 3)]
    public string Slug { get; set; } = "";

    public string? Nit { get; set; }
    public string? DaneCode { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }

    [Required, StringLength(80, MinimumLength = 3)]
    public string Username { get; set; } = "";

    /// <summary>
    /// The 128 limit matches the Password length accepted by the login form.
    /// </summary>
    [Required, StringLength(128, MinimumLength = 6)]
    public string Password { get; set; } = "";

    /// <summary>
    /// A mismatch makes ModelState invalid, so OnPostAsync returns the page before calling the
    /// service.
    /// </summary>
    [Required, Compare(nameof(Password), ErrorMessage = "Las contraseñas no coinciden.")]
    public string ConfirmPassword { get; set; } = "";
}
