/*
 * Signs an operator into the current store from a handoff token. The token is exchanged through
 * handoff.Take for a grant scoped to the tenant. The operator must then exist in that tenant, hold
 * an active Administrador profile and still have the password stamp the grant recorded; any
 * failure sends the user to the normal login page. Success issues a persistent cookie with the
 * operator, role and tenant claims.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopImportLoginModel : PageModel
{
    private readonly LocalLoginHandoff handoff;
    private readonly PosDbContext db;
    private readonly TenantContext tenant;

    public DesktopImportLoginModel(LocalLoginHandoff handoff, PosDbContext db, TenantContext tenant)
    {
        this.handoff = handoff;
        this.db = db;
        this.tenant = tenant;
    }

    public async Task<IActionResult> OnGetAsync(string? token)
    {
        // Keeps the token in the query string from reaching other sites through the Referer
        // header.
        Response.Headers["Referrer-Policy"] = "no-referrer";
        if (tenant.Current is null) return Redirect("/Desktop");
        var grant = handoff.Take(token, tenant.Id);
        if (grant is null) return LocalRedirect("/Account/Login");

        var result = await db.Operators.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == grant.Operator && row.TenantId == tenant.Id);
        var profile = await db.EmployeeProfiles.AsNoTracking().FirstOrDefaultAsync(row =>
            row.OperatorId == grant.Operator && row.TenantId == tenant.Id &&
            row.Active && row.Role == "Administrador");
        // Stamp is recomputed from the current hash, so a password changed after the grant was
        // issued makes the stamps differ.
        if (result is null || profile is null ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(grant.PasswordStamp),
                Encoding.UTF8.GetBytes(LocalLoginHandoff.Stamp(result.PasswordHash))))
            return LocalRedirect("/Account/Login");

        const string scheme = CookieAuthenticationDefaults.AuthenticationScheme;
        ClaimsPrincipal principal = new(new ClaimsIdentity([
            new(ClaimTypes.NameIdentifier, result.Id.ToString()),
            new(ClaimTypes.Name, result.Username),
            new(ClaimTypes.Role, profile.Role),
            new("tenant_id", tenant.Id.ToString())
        ], scheme));
        // A persistent cookie outlives the browser session.
        await HttpContext.SignInAsync(scheme, principal, new AuthenticationProperties
        { IsPersistent = true, AllowRefresh = true });
        return LocalRedirect("/PuntoVenta");
    }
}
