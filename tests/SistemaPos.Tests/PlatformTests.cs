/*
 * Drives the platform owner's web area end to end through the test host and checks the result in
 * the pages and in the database. Each test builds its own WebStart, registers a business through
 * the AccountTests helpers and signs in the platform owner with OwnerAsync. Posts carry the
 * handler in the target address, such as "?handler=Toggle". TenantIdAsync reads a business's id
 * straight from the database so that it can be put into those posts. The four tests cover the
 * owner's sign-in, switching a business off and on, plan assignment with a user limit, and a
 * business's landing page.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace SistemaPos.Tests;

public sealed class PlatformTests
{
    /// <summary>
    /// A static constructor runs before the first test of this class, so both values are set before
    /// any WebStart here is built. Environment variables are process-wide, so other test classes in
    /// the same run see them too.
    /// </summary>
    static PlatformTests()
    {
        // The owner's credentials come from configuration (here the environment of the web start).
        Environment.SetEnvironmentVariable("Platform__OwnerUsername", "propietario");
        Environment.SetEnvironmentVariable("Platform__OwnerPassword", "clave-del-propietario");
    }

    /// <summary>
    /// Signs in with the configured values and requires a redirect to exactly "/Platform". The same
    /// client is returned, and later requests on it reach the owner pages.
    /// </summary>
    private static async Task<HttpClient> OwnerAsync(WebStart web)
    {
        var owner = web.Browser();
        Assert.Equal("/Platform", (await owner.PostFormAsync("/Platform/Login", new() { ["Username"] = "propietario", ["Password"] = "clave-del-propietario" })).Location());
        return owner;
    }

    /// <summary>
    /// Query filters are ignored so that the lookup by slug is not narrowed by them. SingleAsync
    /// throws when no tenant, or more than one, has the slug. The id is carried out of the lambda
    /// through the captured local.
    /// </summary>
    private static async Task<Guid> TenantIdAsync(WebStart web, string slug)
    {
        var id = Guid.Empty;
        await web.RunAsync(async db => id = (await db.Tenants.IgnoreQueryFilters().SingleAsync(t => t.Slug == slug)).Id);
        return id;
    }

    [Fact]
    public async Task The_owner_signs_in_with_the_configured_password_only()
    {
        using var web = new WebStart();
        var visitor = web.Browser();
        // A visitor who is not signed in is sent to the login page. A wrong password then shows
        // the error text on the page and gives no redirect.
        Assert.Contains("/Platform/Login", (await visitor.GetAsync("/Platform")).Location());
        var refused = await visitor.PostFormAsync("/Platform/Login", new() { ["Username"] = "propietario", ["Password"] = "otra" });
        Assert.Contains("Usuario o contraseña incorrectos.", await refused.TextAsync());

        var owner = await OwnerAsync(web);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Platform")).StatusCode);
    }

    [Fact]
    public async Task A_business_switched_off_shows_its_staff_the_locked_page_until_switched_on()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "plataforma-apagada");
        var store = web.Browser("plataforma-apagada");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        var owner = await OwnerAsync(web);
        var id = await TenantIdAsync(web, "plataforma-apagada");
        Assert.Contains("plataforma-apagada", await (await owner.GetAsync("/Platform")).TextAsync());

        // The same Toggle post is sent twice, first to switch the business off and then to switch
        // it back on. Between the two, the already signed-in store gets status 423 with the locked
        // page.
        await owner.PostFormAsync("/Platform", new() { ["page"] = "1" }, $"/Platform?handler=Toggle&id={id}");
        var locked = await store.GetAsync("/PuntoVenta");
        Assert.Equal((HttpStatusCode)423, locked.StatusCode);
        Assert.Contains("Este negocio está temporalmente desactivado", await locked.TextAsync());

        await owner.PostFormAsync("/Platform", new() { ["page"] = "1" }, $"/Platform?handler=Toggle&id={id}");
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync("/PuntoVenta")).StatusCode);
    }

    [Fact]
    public async Task A_plan_is_created_and_assigned_and_the_business_limit_refuses_a_user_beyond_it()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "plataforma-limite");
        var store = web.Browser("plataforma-limite");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        var owner = await OwnerAsync(web);
        var id = await TenantIdAsync(web, "plataforma-limite");

        await owner.PostFormAsync("/Platform/Plans", new() { ["name"] = "Básico", ["description"] = "Un punto", ["price"] = "50000", ["maxUsers"] = "2", ["maxRegisters"] = "1", ["maxAiQueries"] = "10" }, "/Platform/Plans?handler=Create");
        // Takes the first 36-character option value of hex digits and dashes that follows the
        // planId field. Only the "Básico" plan is created in this fresh host, and that value is
        // assigned as its id.
        var plan = Regex.Match(await owner.GetStringAsync("/Platform/Plans"), "name=\"planId\"[\\s\\S]*?<option value=\"([0-9a-f-]{36})\"").Groups[1].Value;
        await owner.PostFormAsync("/Platform/Plans", new() { ["tenantId"] = id.ToString(), ["planId"] = plan }, "/Platform/Plans?handler=Assign");
        await owner.PostFormAsync("/Platform/BusinessLimits", new() { ["tenantId"] = id.ToString(), ["maxUsers"] = "2", ["maxRegisters"] = "1" }, "/Platform/BusinessLimits?handler=Save");
        var plans = await (await owner.GetAsync("/Platform/Plans")).TextAsync();
        Assert.Contains("Básico", plans);
        Assert.Contains("Tienda plataforma-limite", plans);

        // The owner is the first user; a courier login is the second, and a third is refused.
        await Courier("Mario", "mario");
        await Courier("Rosa", "rosa");
        // The owner plus the first courier reach the limit of 2 users, so this second courier post
        // is refused.
        Assert.Contains("El plan del negocio permite hasta 2 usuarios.", await (await store.GetAsync("/Domicilios/Repartidores")).TextAsync());
        // After ordering, the operators are exactly the owner and the first courier, so the
        // refused courier left no login behind.
        await web.RunAsync(async db => Assert.Equal(["dueno", "mario"], (await db.Operators.IgnoreQueryFilters().Select(o => o.Username).ToListAsync()).Order()));

        // A local function can be called above its declaration. An empty Guid as id asks for a new
        // courier, and the username and password give it a login.
        Task<HttpResponseMessage> Courier(string name, string username) => store.PostFormAsync("/Domicilios/Repartidores", new()
        {
            ["id"] = Guid.Empty.ToString(), ["name"] = name, ["phone"] = "3001112233", ["payKind"] = "Entrega", ["rate"] = "3000",
            ["active"] = "true", ["username"] = username, ["password"] = "clave1"
        }, "/Domicilios/Repartidores?handler=Courier");
    }

    [Fact]
    public async Task The_landing_texts_and_image_edited_by_a_business_show_on_the_root_address()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "plataforma-landing");
        var store = web.Browser("plataforma-landing");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // These bytes are sent as the hero image and later compared byte for byte with what the
        // upload address serves.
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        var saved = await store.PostMultipartAsync("/Configuracion/Landing", new()
        {
            ["Input.BrandName"] = "Caja Clara", ["Input.Eyebrow"] = "PARA TIENDAS", ["Input.HeroTitle"] = "Cobra sin filas.",
            ["Input.HeroEmphasis"] = "Cuadra la caja.", ["Input.HeroDescription"] = "Todo tu negocio en una pantalla.",
            ["Input.AccentColor"] = "#123456", ["Input.InkColor"] = "#101010"
        }, ("HeroImage", "portada.png", png));
        Assert.Equal("/Configuracion/Landing", saved.Location());

        var landing = await (await web.Browser().GetAsync("/")).TextAsync();
        Assert.Contains("Caja Clara", landing);
        Assert.Contains("Cobra sin filas.", landing);
        Assert.Contains("#123456", landing);
        // The stored file name is matched as "hero-" plus 32 hex digits; the anonymous client then
        // downloads it.
        var image = Regex.Match(landing, "/uploads/landing/hero-[0-9a-f]{32}\\.png").Value;
        Assert.Equal(png, await web.Browser().GetByteArrayAsync(image));
        // A store's own root still leads to its point of sale.
        Assert.Equal("/PuntoVenta", (await store.GetAsync("/")).Location());
    }
}
