/*
 * Chooses the store for each request from the host name before the rest of the pipeline runs.
 * Paths under /descargas/escritorio pass straight through, /Platform runs with no store, and other
 * hosts map to a slug through StoreAddress. Store rows are cached per process for five minutes
 * under the lowercased slug, and the active flag is read again on every cache hit. Unknown stores
 * get a 404 and inactive stores a 423 page. After TenantContext is set, a signed-in user whose
 * tenant_id claim does not match is signed out and sent to login.
 */
using System.Collections.Concurrent;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using System.Security.Claims;
using System.Security.Claims;
namespace SistemaPos.Web.Tenancy;

/// <summary>
/// RootDomain is localhost unless it is set.
/// </summary>
public sealed class SaasOptions { public string RootDomain { get; set; } = "localhost"; }
public sealed class TenantMiddleware
{
    private RequestDelegate next;
    public TenantMiddleware(RequestDelegate next) => this.next = next;
    /// <summary>
    /// Only found stores are cached, because both writes pass a non-null store, so an unknown slug
    /// is looked up again on every request.
    /// </summary>
    private sealed record TenantCacheEntry(SistemaPos.Web.Domain.Tenant? Store, System.DateTime ExpiresUtc);
    /// <summary>
    /// Static, so it is shared by every request in this process; keys compare without regard to
    /// case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TenantCacheEntry> TenantCache = new ConcurrentDictionary<string, TenantCacheEntry>(System.StringComparer.OrdinalIgnoreCase);

    // Quita la tienda del caché de este proceso para que la siguiente petición
    // la vuelva a leer de la base de datos sin esperar los 5 min del caché.
    public static void Invalidate(string? slug)
    {
        // Normalizes the key the same way InvokeAsync does; blank slugs are ignored.
        if (!string.IsNullOrWhiteSpace(slug)) TenantCache.TryRemove(slug.Trim().ToLowerInvariant(), out _);
    }
    /// <summary>
    /// Static page sent as the body of the 423 response for an inactive store.
    /// </summary>
    private const string InactiveBusinessHtml = """
<!doctype html>
<html lang="es">
<head>
  <meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
  <title>Negocio temporalmente desactivado · Draredor</title>
  <style>
    :root{font-family:Inter,Segoe UI,Arial,sans-serif;color:#10263a;background:#f3f7f7}*{box-sizing:border-box}
    body{margin:0;min-height:100vh;display:grid;place-items:center;padding:24px;background:radial-gradient(circle at 15% 10%,#e3f6f1 0,transparent 38%),#f3f7f7}
    .backdrop{position:fixed;inset:0;background:rgba(16,38,58,.12);backdrop-filter:blur(7px)}
    .modal{position:relative;width:min(470px,100%);background:#fff;border:1px solid #e3eceb;border-radius:22px;padding:24px;box-shadow:0 24px 60px rgba(16,38,58,.16);animation:appear .3s ease-out}
    .brand{display:flex;align-items:center;gap:9px;margin-bottom:18px}.brand img{width:38px;height:38px;object-fit:contain}.brand strong{font-size:18px}.eyebrow{margin:0 0 7px;color:#0d9f7e;font-size:10px;font-weight:800;letter-spacing:.11em;text-transform:uppercase}
    .modal h1{margin:0;color:#10263a;font-size:24px;line-height:1.15;letter-spacing:-.03em}.modal p{color:#627486;line-height:1.45;margin:10px 0 17px;font-size:13px}
    .contact-grid{display:grid;grid-template-columns:repeat(4,1fr);gap:7px}.contact{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:5px;padding:9px 5px;border:1px solid #e2ecea;border-radius:12px;color:#284153;text-decoration:none;font-size:11px;transition:.2s ease}.contact:hover{border-color:#0d9f7e;transform:translateY(-1px);box-shadow:0 6px 14px rgba(13,159,126,.1)}.contact span{width:24px;height:24px;border-radius:7px;display:grid;place-items:center;background:#e3f5f0;color:#0d9f7e;font-weight:800;font-size:11px}
    .foot{margin-top:17px;padding-top:13px;border-top:1px solid #edf1f1;color:#8a99a2;font-size:11px}.foot a{color:#0d9f7e;text-decoration:none;font-weight:700}@keyframes appear{from{opacity:0;transform:translateY(8px) scale(.99)}to{opacity:1;transform:none}}@media(max-width:560px){.modal{padding:21px;border-radius:20px}.modal h1{font-size:22px}.contact-grid{grid-template-columns:repeat(2,1fr)}}
  </style>
</head>
<body>
  <div class="backdrop" aria-hidden="true"></div>
  <main class="modal" role="dialog" aria-modal="true" aria-labelledby="title">
    <div class="brand"><img src="https://draredor.example/images/draredor-platform.png" alt="Draredor"><strong>Draredor</strong></div>
    <p class="eyebrow">Aviso del negocio</p>
    <h1 id="title">Este negocio está temporalmente desactivado</h1>
    <p>El acceso se encuentra pausado por el momento. Para solicitar la activación o resolver cualquier inquietud, comunícate con el equipo de Draredor.</p>
    <div class="contact-grid">
      <a class="contact" href="mailto:soporte@evsatra.example"><span>✉</span><b>Correo</b></a>
      <a class="contact" href="https://wa.me/570000000000" target="_blank" rel="noopener"><span>◔</span><b>WhatsApp</b></a>
      <a class="contact" href="https://www.linkedin.com/in/soporte-ejemplo/" target="_blank" rel="noopener"><span>in</span><b>LinkedIn</b></a>
      <a class="contact" href="https://evsatra.example/" target="_blank" rel="noopener"><span>↗</span><b>EvsaTra</b></a>
    </div>
    <div class="foot">¿Necesitas ayuda? Escríbenos a <a href="mailto:soporte@evsatra.example">soporte@evsatra.example</a></div>
  </main>
</body>
</html>
""";

    /// <summary>
    /// The scoped services arrive as parameters because the middleware instance is built once and
    /// serves every request.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, StoreAddress address, TenantContext tenant, PosDbContext db)
    {
        // Download paths skip store resolution entirely, so TenantContext stays unresolved for
        // them.
        if (context.Request.Path.StartsWithSegments("/descargas/escritorio"))
        {
            await next(context);
            return;
        }
        // Platform paths resolve to no store, so Id is Guid.Empty further down.
        if (context.Request.Path.StartsWithSegments("/Platform"))
        {
            tenant.Resolve(null);
            await next(context);
            return;
        }
        // A host that StoreAddress rejects ends the request with 404; an accepted host may still
        // give a null slug, which means no store.
        if (!address.TryResolveHost(context.Request.Host.Host, out var slug))
        {
            context.Response.StatusCode = 404;
            await context.Response.WriteAsync("Dirección de tienda no válida.");
            return;
        }

        SistemaPos.Web.Domain.Tenant? store = null;
        if (slug is not null)
        {
            var cacheKey = slug.Trim().ToLowerInvariant();
            // An expired entry falls through to the database read below and is overwritten there.
            if (TenantCache.TryGetValue(cacheKey, out var entry) && entry.ExpiresUtc > System.DateTime.UtcNow)
            {
                store = entry.Store;
                // Incluso con el resultado en caché, se revalida el interruptor "Activo/Inactivo"
                // en vivo: si un operador desactiva la tienda el bloqueo surte efecto en la
                // siguiente petición, sin esperar a que expire el caché (5 min).
                if (store is not null)
                {
                    // IgnoreQueryFilters lets the row be found whatever filters apply to Tenants.
                    // A null result leaves the cached copy as it is.
                    var liveActive = await db.Tenants.IgnoreQueryFilters().AsNoTracking()
                        .Where(t => t.Id == store.Id).Select(t => (bool?)t.Active).SingleOrDefaultAsync();
                    if (liveActive is bool la && la != store.Active)
                    {
                        // This changes the shared cached object, so other requests holding it see
                        // the new flag, and the entry gets a fresh five-minute expiry.
                        store.Active = la;
                        TenantCache[cacheKey] = new TenantCacheEntry(store, System.DateTime.UtcNow.AddMinutes(5));
                    }
                }
            }
            else
            {
                // Unlike the check above, this read applies the normal query filters.
                store = await db.Tenants.AsNoTracking().SingleOrDefaultAsync(t => t.Slug == slug);
                if (store is not null) TenantCache[cacheKey] = new TenantCacheEntry(store, System.DateTime.UtcNow.AddMinutes(5));
            }
        }
        if (slug is not null && store is null)
        {
            // A host that names a store which does not exist gets a 404 instead of falling back to
            // no store.
            context.Response.StatusCode = 404;
            await context.Response.WriteAsync("No encontramos una tienda con esta dirección.");
            return;
        }
        if (store is not null && !store.Active)
        {
            // En lugar de una página sin contexto, se responde con una página que explica
            // la razón y ofrece canales de contacto de EvsaTra para pedir la activación.
            context.Response.StatusCode = 423;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(InactiveBusinessHtml);
            return;
        }
        // Resolve runs only after the checks above, so an unknown or inactive store never reaches
        // TenantContext.
        tenant.Resolve(store);
        // A sign-in made for another store, or any sign-in on a host without a store, is dropped.
        // The claim is compared with the store id in its default string form.
        if ((context.User.Identity?.IsAuthenticated ?? false) && (store is null || context.User.FindFirst("tenant_id")?.Value != store.Id.ToString()))
        {
            await context.SignOutAsync();
            context.User = new ClaimsPrincipal(new ClaimsIdentity());
            context.Response.Redirect("/Account/Login");
            return;
        }
        // /Tienda on a store host redirects to the point of sale or to login, depending on sign-in
        // state.
        if (store is not null && context.Request.Path.StartsWithSegments("/Tienda"))
        {
            context.Response.Redirect(context.User.Identity?.IsAuthenticated ?? false ? "/PuntoVenta" : "/Account/Login");
            return;
        }
        // The store root sends anonymous visitors to login; signed-in visitors continue.
        if (store is not null && context.Request.Path == "/" && context.User.Identity?.IsAuthenticated != true)
        {
            context.Response.Redirect("/Account/Login");
            return;
        }
        await next(context);
    }
}
