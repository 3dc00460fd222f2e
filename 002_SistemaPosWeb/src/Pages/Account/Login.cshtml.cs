/*
 * Handles sign-in on two kinds of host. On the root domain, the posted slug is normalized and
 * checked against stored tenants, and the browser is redirected to that store's own login address.
 * On a store subdomain, the username and password are checked against operators, and a cookie
 * principal is issued with id, name, role and tenant claims. An operator with no cash shift then
 * gets a zero-amount one. IsStore chooses the path, and the same TenantContext supplies the tenant
 * id for the claim and the new shift.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Account;

/// <summary>
/// Login de dos caras: en un subdominio es el acceso de la tienda; en el
/// dominio raíz, lleva al cliente al acceso de su tienda.
/// </summary>
[AllowAnonymous]
public class LoginModel : PageModel
{
    private readonly PosDbContext db;
    private readonly IPasswordHasher<Operator> hasher;
    private readonly TenantContext tenant;
    private readonly StoreAddress address;

    public LoginModel(PosDbContext db, IPasswordHasher<Operator> hasher, TenantContext tenant, StoreAddress address)
    {
        this.db = db;
        this.hasher = hasher;
        this.tenant = tenant;
        this.address = address;
    }

    [BindProperty, System.ComponentModel.DataAnnotations.StringLength(80)] public string Username { get; set; } = "";
    [BindProperty, System.ComponentModel.DataAnnotations.StringLength(128)] public string Password { get; set; } = "";
    [BindProperty, System.ComponentModel.DataAnnotations.StringLength(63)] public string Slug { get; set; } = "";

    /// <summary>
    /// True only when the request resolved to a tenant; every branch of the POST handler depends on
    /// it.
    /// </summary>
    public bool IsStore => tenant.Current != null;
    public string StoreName => tenant.Current?.Name ?? "Tu negocio empieza aquí";
    public string RootDomain => address.RootDomain;
    public bool Created { get; set; }

    public void OnGet(bool created = false) => Created = created;

    public async Task<IActionResult> OnPostAsync(string? returnUrl)
    {
        if (!ModelState.IsValid) return Page();

        // Raíz: no hay cuenta que probar aquí, solo se indica a qué tienda ir.
        if (!IsStore)
        {
            // A binder-supplied null becomes empty, and " MiTienda " is looked up as "mitienda".
            Slug = (Slug ?? "").Trim().ToLowerInvariant();
            // The format check short-circuits, so malformed slugs never reach the database.
            if (!StoreAddress.IsValidSlug(Slug) || !await db.Tenants.AnyAsync(t => t.Slug == Slug))
            {
                ModelState.AddModelError("", "No encontramos esa tienda. Revisa el subdominio o crea tu negocio.");
                return Page();
            }
            // Sends the visitor to this same page on the store's host, where the credential path
            // runs.
            return Redirect(address.Url(Request, Slug, "/Account/Login"));
        }

        // A whitespace-only username is refused, but a password only has to be non-empty.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            ModelState.AddModelError("", "Ingresa tu usuario y contraseña.");
            return Page();
        }

        // Trims and upper-cases the input, so " ana " matches a stored NormalizedUsername of
        // "ANA".
        var normalized = Username.Trim().ToUpperInvariant();
        var user = await db.Operators.SingleOrDefaultAsync(o => o.NormalizedUsername == normalized);
        // Unknown user and wrong password get the same message; only Failed is rejected, so
        // SuccessRehashNeeded still signs in.
        if (user is null ||
            hasher.VerifyHashedPassword(user, user.PasswordHash, Password) == PasswordVerificationResult.Failed)
        {
            ModelState.AddModelError("", "Usuario o contraseña incorrectos.");
            return Page();
        }

        // Primero se intenta resolver el rol y se autentica solo después, para no
        // dejar sesión a medias si algo falla en medio.
        var profileRole = await db.EmployeeProfiles
            .AsNoTracking()
            .Where(x => x.OperatorId == user.Id && x.Active)
            .Select(x => x.Role)
            .FirstOrDefaultAsync();
        // An operator without an active profile signs in as "Cajero".
        var role = profileRole ?? "Cajero";

        // The tenant_id claim binds the cookie session to the store resolved for this request.
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, role),
            new Claim("tenant_id", tenant.Id.ToString())
        };
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));

        // Al primer acceso de cada usuario que todavía no tiene ninguna apertura,
        // se crea una de S/ 0,00.
        var alreadyOpen = await db.CashShifts.AnyAsync(x => x.OperatorId == user.Id);
        // A shift in any status counts, so this runs only when the operator has never had a shift.
        if (!alreadyOpen)
        {
            db.CashShifts.Add(new CashShift
            {
                TenantId = tenant.Id,
                OperatorId = user.Id,
                OperatorName = user.Username,
                OpeningAmountCents = 0,
                Status = "Abierto",
                Note = "Apertura de prueba creada automáticamente en el primer acceso."
            });
            await db.SaveChangesAsync();
            // TempData carries the toast across the redirect below.
            TempData["ToastSuccess"] = "Apertura de prueba creada. Ya puedes explorar el sistema.";
        }

        var destination = Url.IsLocalUrl(returnUrl) && !string.Equals(returnUrl, "/", StringComparison.Ordinal)
            ? returnUrl!
            : "/PuntoVenta";
        return LocalRedirect(destination);
    }

    public async Task<IActionResult> OnPostLogoutAsync()
    {
        // With no scheme named, the configured default sign-out scheme is used.
        await HttpContext.SignOutAsync();
        return RedirectToPage("/Account/Login");
    }
}
