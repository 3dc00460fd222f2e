/*
 * Drives registration and sign-in over HTTP as a browser would. A business is registered on the
 * root address, which redirects to the new store's own subdomain of localhost. Each store is then
 * reached with a client bound to that subdomain. RegisterAsync and SignInAsync are shared with the
 * other test classes, which build their signed-in stores on them. The tests check the redirects,
 * the Spanish messages shown on refusal, and the locked response for an inactive store.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace SistemaPos.Tests;

public sealed class AccountTests
{
    /// <summary>Registers a business on the root address as a visitor does.</summary>
    internal static async Task<HttpResponseMessage> RegisterAsync(WebStart web, string slug, string password = "secreto1", string businessType = "Tienda") =>
        await web.Browser().PostFormAsync("/Account/Register", new()
        {
            ["Input.Name"] = "Tienda " + slug, ["Input.Slug"] = slug, ["Input.Nit"] = "900123456", ["Input.DaneCode"] = "050010",
            ["Input.Email"] = "dueno@example.com", ["Input.Phone"] = "+573001234567",
            ["Input.Username"] = "dueno", ["Input.Password"] = password, ["Input.ConfirmPassword"] = password, ["Input.BusinessType"] = businessType
        });

    /// <summary>
    /// Posts the store's sign-in form. Success answers with a redirect to /PuntoVenta; a refusal
    /// answers with the form again and a message.
    /// </summary>
    internal static Task<HttpResponseMessage> SignInAsync(HttpClient store, string username, string password) =>
        store.PostFormAsync("/Account/Login", new() { ["Username"] = username, ["Password"] = password });

    /// <summary>
    /// Runs once for each database provider given to WebStart, so the same flow covers both.
    /// </summary>
    [Theory]
    [InlineData("Sqlite")]
    [InlineData("MariaDb")]
    public async Task A_business_is_registered_then_its_owner_signs_in_and_out(string provider)
    {
        using var web = new WebStart(provider);
        // The store cache is per process, so each provider gets its own address.
        var slug = "esquina-" + provider.ToLowerInvariant();
        var registered = await RegisterAsync(web, slug);
        // Registering redirects to the sign-in on the store's subdomain, with created=true.
        Assert.Equal($"http://{slug}.localhost/Account/Login?created=true", registered.Location());

        var store = web.Browser(slug);
        Assert.Contains("Tu tienda ya está creada", await store.GetStringAsync("/Account/Login?created=true"));
        var signedIn = await SignInAsync(store, "dueno", "secreto1");
        Assert.Equal("/PuntoVenta", signedIn.Location());
        var pos = await store.GetAsync("/PuntoVenta");
        Assert.Equal(HttpStatusCode.OK, pos.StatusCode);
        Assert.Contains("header-logout-form", await pos.Content.ReadAsStringAsync());

        // Signing out posts to the Logout handler of the sign-in page. Afterwards the point of
        // sale redirects back to the store's sign-in; StartsWith allows anything after the path,
        // such as a query.
        var signedOut = await store.PostFormAsync("/PuntoVenta", [], "/Account/Login?handler=Logout");
        Assert.Equal("/Account/Login", signedOut.Location());
        Assert.StartsWith($"http://{slug}.localhost/Account/Login", (await store.GetAsync("/PuntoVenta")).Location());

        // From the root address, the store's address leads to its sign-in.
        var found = await web.Browser().PostFormAsync("/Account/Login", new() { ["Slug"] = slug.ToUpperInvariant() });
        // The slug was sent in upper case, so this lookup ignores case.
        Assert.Equal($"http://{slug}.localhost/Account/Login", found.Location());
    }

    [Fact]
    public async Task A_wrong_password_an_empty_field_and_a_taken_address_are_refused_with_a_message()
    {
        using var web = new WebStart();
        await RegisterAsync(web, "refugio");
        var store = web.Browser("refugio");

        var wrong = await SignInAsync(store, "dueno", "otra-clave");
        // A wrong password does not redirect: the form comes back with 200 and the message.
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("Usuario o contraseña incorrectos.", await wrong.TextAsync());
        var empty = await SignInAsync(store, "dueno", "");
        Assert.Contains("Ingresa tu usuario y contraseña.", await empty.TextAsync());
        // Neither attempt signed in, so the point of sale still answers with a 302 redirect.
        Assert.Equal(HttpStatusCode.Found, (await store.GetAsync("/PuntoVenta")).StatusCode);

        // Registering the same slug again redisplays the form with 200 rather than creating a
        // store.
        var again = await RegisterAsync(web, "refugio");
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.Contains("Esa dirección ya está en uso.", await again.TextAsync());
        var unknown = await web.Browser().PostFormAsync("/Account/Login", new() { ["Slug"] = "no-existe" });
        Assert.Contains("No encontramos esa tienda.", await unknown.TextAsync());
    }

    [Fact]
    public async Task An_inactive_store_gets_the_locked_page()
    {
        using var web = new WebStart();
        await RegisterAsync(web, "pausada");
        // Deactivates the store directly in the database.
        await web.RunAsync(async db =>
        {
            var store = await db.Tenants.SingleAsync(t => t.Slug == "pausada");
            store.Active = false;
            await db.SaveChangesAsync();
        });

        var locked = await web.Browser("pausada").GetAsync("/Account/Login");
        // 423 is the HTTP Locked status; the store's sign-in answers with it and the deactivation
        // page.
        Assert.Equal((HttpStatusCode)423, locked.StatusCode);
        Assert.Contains("Este negocio está temporalmente desactivado", await locked.Content.ReadAsStringAsync());
    }
}
