/*
 * Cookie authentication events for the desktop server. At sign-in they stamp the identity with a
 * fresh session id and a digest of the operator's password hash. On each request they check that
 * digest against the database. The cookie is rejected when the operator is gone, the profile is
 * inactive or the password hash has changed. Name and role claims are kept in step with the stored
 * username and profile role.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SistemaPos.Web.Data;

namespace Draredor.Desktop.Server;

public sealed class DesktopCookieEvents(PosDbContext db) : CookieAuthenticationEvents
{
    private const string CredentialStamp = "desktop_credential_stamp";

    public override async Task SigningIn(CookieSigningInContext context)
    {
        if (context.Principal?.Identity is not ClaimsIdentity identity) return;
        if (context.Request.HasFormContentType)
        {
            var form = await context.Request.ReadFormAsync();
            // On the /DesktopAccess path the form does not decide persistence, so IsPersistent
            // stays as the caller set it.
            if (!context.Request.Path.Equals("/DesktopAccess", StringComparison.OrdinalIgnoreCase))
                context.Properties.IsPersistent = form["RememberMe"].Any(value => value is "true" or "on");
        }
        context.Properties.AllowRefresh = true;
        // Removing earlier session claims first leaves exactly one desktop_session claim on the
        // identity.
        foreach (var old in identity.FindAll("desktop_session").ToArray()) identity.RemoveClaim(old);
        identity.AddClaim(new Claim("desktop_session", Guid.NewGuid().ToString("N")));
        await context.HttpContext.RequestServices.GetRequiredService<DesktopAccess>().StateAsync(context.Principal, touch: true);
        // A non-persistent sign-in at 10:00 UTC expires at 18:00 UTC, while a persistent one lasts
        // 3650 days.
        context.Properties.ExpiresUtc = DateTimeOffset.UtcNow.Add(context.Properties.IsPersistent ? TimeSpan.FromDays(3650) : TimeSpan.FromHours(8));
        // If the ids don't parse, no stamp is added, and validation later rejects the cookie when
        // the operator has a stored hash.
        if (!int.TryParse(identity.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ||
            !Guid.TryParse(identity.FindFirst("tenant_id")?.Value, out var tenant)) return;
        var hash = await db.Operators.IgnoreQueryFilters()
            .Where(user => user.Id == id && user.TenantId == tenant)
            .Select(user => user.PasswordHash)
            .SingleOrDefaultAsync();
        if (hash is not null) identity.AddClaim(new Claim(CredentialStamp, Stamp(hash)));
    }

    public override async Task ValidatePrincipal(CookieValidatePrincipalContext context)
    {
        // A cookie with no session claim gets one here, and ShouldRenew makes the handler reissue
        // it with the new claim.
        if (context.Principal?.Identity is ClaimsIdentity claimsIdentity &&
            !claimsIdentity.HasClaim(claim => claim.Type == "desktop_session"))
        {
            claimsIdentity.AddClaim(new Claim("desktop_session", Guid.NewGuid().ToString("N")));
            context.ShouldRenew = true;
        }

        // This URI is the value of ClaimTypes.NameIdentifier, so it reads the same claim that
        // SigningIn parsed.
        if (!int.TryParse(context.Principal?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value, out var id) ||
            !Guid.TryParse(context.Principal?.FindFirst("tenant_id")?.Value, out var tenant))
        { await RejectAsync(context); return; }
        var user = await db.Operators.IgnoreQueryFilters()
            .Where(user => user.Id == id && user.TenantId == tenant)
            .Select(user => new { user.PasswordHash, user.Username })
            .SingleOrDefaultAsync();
        var profile = await db.EmployeeProfiles.IgnoreQueryFilters()
            .Where(profile => profile.OperatorId == id && profile.TenantId == tenant)
            .Select(profile => new { profile.Active, profile.Role })
            .FirstOrDefaultAsync();
        var stamp = context.Principal?.FindFirst(CredentialStamp)?.Value;
        // A missing stamp is accepted only while the operator has no stored hash, so cookies are
        // tied to the current password. FixedTimeEquals returns false when the lengths differ.
        if (user is null || profile?.Active == false || (stamp is null ? user.PasswordHash is not null :
            !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(stamp),
                System.Text.Encoding.UTF8.GetBytes(Stamp(user.PasswordHash)))))
        { await RejectAsync(context); return; }
        // A persistent cookie issued 31 days ago gets ShouldRenew set, which refreshes its issue
        // time.
        if (context.Properties.IsPersistent &&
            context.Properties.IssuedUtc is { } issued &&
            DateTimeOffset.UtcNow - issued > TimeSpan.FromDays(30))
            context.ShouldRenew = true;
        // An operator without an employee profile is given the "Cajero" role.
        var role = profile?.Role ?? "Cajero";
        if (context.Principal?.Identity is not ClaimsIdentity identity) return;
        if (identity.FindFirst(ClaimTypes.Name)?.Value != user.Username ||
            identity.FindFirst(ClaimTypes.Role)?.Value != role)
        {
            // The claims are edited on a copy of the identity, and ReplacePrincipal then installs
            // the copy with the current username and role.
            var replacement = new ClaimsIdentity(identity);
            foreach (var old in replacement.FindAll(ClaimTypes.Name).Concat(replacement.FindAll(ClaimTypes.Role)).ToArray()) replacement.RemoveClaim(old);
            replacement.AddClaim(new Claim(ClaimTypes.Name, user.Username));
            replacement.AddClaim(new Claim(ClaimTypes.Role, role));
            context.ReplacePrincipal(new ClaimsPrincipal(replacement));
            context.ShouldRenew = true;
        }
    }
    /// <summary>
    /// Stamp returns the SHA-256 of the UTF-8 hash as 64 uppercase hex characters, so the cookie
    /// holds a digest rather than the hash itself.
    /// </summary>
    private static string Stamp(string hash) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hash)));
    /// <summary>
    /// Signing out of the same scheme after the rejection also clears the cookie from the client.
    /// </summary>
    private static async Task RejectAsync(CookieValidatePrincipalContext context)
    {
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync(context.Scheme.Name);
    }
}
