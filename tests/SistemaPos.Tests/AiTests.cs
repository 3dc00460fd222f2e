/*
 * Covers the AI features of a business and of the platform over HTTP. Each test starts a local
 * model provider on a loopback port, with one key and the models modelo-rapido and modelo-grande.
 * A business admin saves the provider, key and model on the intelligence settings page, and the
 * business's two chats, the admin assistant and the staff assistant, then send questions there.
 * The platform owner can instead set a provider for businesses without one, and can set
 * per-business daily limits. Helpers register and sign in the admin, sign in the platform owner
 * with credentials set once per class through environment variables, and parse the JSON replies,
 * which carry either an answer or a message.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Draredor.Stubs.AiProvider;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace SistemaPos.Tests;

/// <summary>
/// The business's and the platform's AI settings, both chats, the daily quota and the AI alerts,
/// against the provider stand-in (stubs/AiProvider) on a free loopback port.
/// </summary>
public sealed class AiTests : IAsyncLifetime
{
    /// <summary>
    /// The key the provider is started with and that every save sends.
    /// </summary>
    private const string ProviderKey = "clave-del-proveedor";
    private WebApplication provider = null!;
    private string baseUrl = "";

    /// <summary>
    /// Runs before the first test creates a WebStart. The double underscore maps these variables to
    /// the Platform:OwnerUsername and Platform:OwnerPassword configuration keys, which OwnerAsync
    /// signs in with.
    /// </summary>
    static AiTests()
    {
        Environment.SetEnvironmentVariable("Platform__OwnerUsername", "propietario");
        Environment.SetEnvironmentVariable("Platform__OwnerPassword", "clave-del-propietario");
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts its own provider. Port 0 lets the
    /// system pick a free port, and the bound address read from Urls after StartAsync, plus /v1, is
    /// the base URL saved in the settings.
    /// </summary>
    public async Task InitializeAsync()
    {
        provider = AiProviderStub.Create(["--urls=http://127.0.0.1:0", "--ApiKey=" + ProviderKey, "--Models=modelo-rapido,modelo-grande"]);
        await provider.StartAsync();
        baseUrl = provider.Urls.Single() + "/v1";
    }

    public async Task DisposeAsync() => await provider.DisposeAsync();

    /// <summary>
    /// Registers the slug with the default owner credentials and returns a client signed in to that
    /// store as its admin.
    /// </summary>
    private static async Task<HttpClient> AdminAsync(WebStart web, string slug)
    {
        await AccountTests.RegisterAsync(web, slug);
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        return store;
    }

    /// <summary>
    /// Signs in on the root address with the credentials from the static constructor; success
    /// redirects to /Platform.
    /// </summary>
    private static async Task<HttpClient> OwnerAsync(WebStart web)
    {
        var owner = web.Browser();
        Assert.Equal("/Platform", (await owner.PostFormAsync("/Platform/Login", new() { ["Username"] = "propietario", ["Password"] = "clave-del-propietario" })).Location());
        return owner;
    }

    /// <summary>
    /// Saves the business's own provider with the local base URL, the key and the chosen model.
    /// </summary>
    private Task<HttpResponseMessage> SaveProviderAsync(HttpClient store, string model = "modelo-rapido") =>
        store.PostFormAsync("/Configuracion/Inteligencia", new() { ["provider"] = "openai", ["baseUrl"] = baseUrl, ["apiKey"] = ProviderKey, ["model"] = model }, "/Configuracion/Inteligencia?handler=Save");

    private static Task<HttpResponseMessage> AskAsync(HttpClient store, string page, string message) =>
        store.PostFormAsync(page, new() { ["message"] = message });

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task A_business_saves_its_provider_with_a_protected_key_lists_its_models_and_clears_it()
    {
        using var web = new WebStart();
        var store = await AdminAsync(web, "ia-proveedor");

        var saved = await SaveProviderAsync(store);
        Assert.True((await JsonAsync(saved)).GetProperty("saved").GetBoolean());
        // The settings are kept as one file under the app's App_Data/ai-settings, and that file
        // must not contain the key as typed.
        var root = web.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        var file = Assert.Single(Directory.GetFiles(Path.Combine(root, "App_Data", "ai-settings")));
        Assert.DoesNotContain(ProviderKey, await File.ReadAllTextAsync(file));
        // The settings page then reports the key as saved.
        Assert.Contains("Guardada", await (await store.GetAsync("/Configuracion/Inteligencia")).TextAsync());

        // Without a typed key the stored one is used, so it reached the provider unprotected.
        var models = await store.PostFormAsync("/Configuracion/Inteligencia", new() { ["baseUrl"] = baseUrl }, "/Configuracion/Inteligencia?handler=Models");
        Assert.Equal(HttpStatusCode.OK, models.StatusCode);
        // The models come back under models, in the order the provider was started with, each with
        // an id.
        Assert.Equal(["modelo-rapido", "modelo-grande"], (await JsonAsync(models)).GetProperty("models").EnumerateArray().Select(m => m.GetProperty("id").GetString()));

        // Clear deletes the settings file, so the next Models call has no stored key and gets 400.
        await store.PostFormAsync("/Configuracion/Inteligencia", [], "/Configuracion/Inteligencia?handler=Clear");
        Assert.False(File.Exists(file));
        var refused = await store.PostFormAsync("/Configuracion/Inteligencia", new() { ["baseUrl"] = baseUrl }, "/Configuracion/Inteligencia?handler=Models");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("Primero guarda la API key.", (await JsonAsync(refused)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task The_admin_assistant_answers_from_the_business_summary()
    {
        using var web = new WebStart();
        var store = await AdminAsync(web, "ia-asistente");
        await SaveProviderAsync(store);
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync("/Configuracion/Asistente")).StatusCode);

        // The reply is expected to contain both the question and ventas_hoy, taken from the
        // business summary.
        var answer = await AskAsync(store, "/Configuracion/Asistente", "¿Cuánto vendí hoy?");
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var text = (await JsonAsync(answer)).GetProperty("answer").GetString()!;
        Assert.Contains("¿Cuánto vendí hoy?", text);
        Assert.Contains("ventas_hoy", text);
        // A model the provider does not have is passed to it and refused there.
        var unknown = await store.PostFormAsync("/Configuracion/Asistente", new() { ["message"] = "Hola", ["model"] = "modelo-viejo" });
        // The page passes the provider's 404 back unchanged.
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task The_staff_assistant_answers_an_employee_and_refuses_a_cashier()
    {
        using var web = new WebStart();
        var admin = await AdminAsync(web, "ia-empleados");
        await SaveProviderAsync(admin);
        // An Encargado may use the staff assistant and a Cajero may not; both sign in with
        // clave123.
        await StaffTests.AddEmployeeAsync(web, "ia-empleados", "ana", "Encargado");
        await StaffTests.AddEmployeeAsync(web, "ia-empleados", "luis", "Cajero");
        var ana = web.Browser("ia-empleados");
        await AccountTests.SignInAsync(ana, "ana", "clave123");
        var luis = web.Browser("ia-empleados");
        await AccountTests.SignInAsync(luis, "luis", "clave123");

        var answer = await AskAsync(ana, "/Configuracion/AsistenteEmpleados", "¿Cómo cierro la caja?");
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        // The reply reports one message: the single question sent.
        Assert.StartsWith("Respuesta a «¿Cómo cierro la caja?» con 1 mensaje(s)", (await JsonAsync(answer)).GetProperty("answer").GetString());
        // The cashier is refused at the page itself with 403, before any question is asked.
        Assert.Equal(HttpStatusCode.Forbidden, (await luis.GetAsync("/Configuracion/AsistenteEmpleados")).StatusCode);
    }

    [Fact]
    public async Task The_platform_provider_serves_a_business_without_its_own()
    {
        using var web = new WebStart();
        // This business never saves a provider of its own.
        var store = await AdminAsync(web, "ia-plataforma");
        var owner = await OwnerAsync(web);

        // The platform's Models handler returns the provider's list under data, not under models
        // as the business page does.
        var models = await owner.PostFormAsync("/Platform/AiModel", new() { ["provider"] = "openai", ["baseUrl"] = baseUrl, ["apiKey"] = ProviderKey }, "/Platform/AiModel?handler=Models");
        Assert.Contains("modelo-grande", (await JsonAsync(models)).GetProperty("data").EnumerateArray().Select(m => m.GetProperty("id").GetString()));
        // Saving with enabled set to true turns the platform provider on and redirects back to the
        // page.
        var saved = await owner.PostFormAsync("/Platform/AiModel", new() { ["provider"] = "openai", ["model"] = "modelo-grande", ["baseUrl"] = baseUrl, ["apiKey"] = ProviderKey, ["enabled"] = "true" }, "/Platform/AiModel?handler=Save");
        Assert.Equal("/Platform/AiModel", saved.Location());
        Assert.Contains("Guardada", await (await owner.GetAsync("/Platform/AiModel")).TextAsync());

        // With no provider of its own, the business's assistant is answered through the platform's
        // provider.
        var answer = await AskAsync(store, "/Configuracion/Asistente", "¿Qué producto se vende más?");
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Contains("¿Qué producto se vende más?", (await JsonAsync(answer)).GetProperty("answer").GetString());
    }

    [Fact]
    public async Task The_daily_quota_set_on_the_platform_refuses_the_call_after_the_limit()
    {
        using var web = new WebStart();
        var store = await AdminAsync(web, "ia-cuota");
        await SaveProviderAsync(store);
        var owner = await OwnerAsync(web);
        var id = Guid.Empty;
        // Reads the tenant's id directly from the database; IgnoreQueryFilters turns off the
        // model's global filters for this query.
        await web.RunAsync(async db => id = (await db.Tenants.IgnoreQueryFilters().SingleAsync(t => t.Slug == "ia-cuota")).Id);
        // Allows this business one query per day with a high token ceiling, so only the query
        // count can stop it.
        await owner.PostFormAsync("/Platform/AiLimits", new() { ["tenantId"] = id.ToString(), ["enabled"] = "true", ["maxQueriesPerDay"] = "1", ["maxTokensPerDay"] = "100000" }, "/Platform/AiLimits?handler=Save");

        // The first question goes to the admin assistant and the second to the staff assistant.
        // Both draw on the same daily count: after the first, 1 of 1 is used, so the second gets
        // 429.
        Assert.Equal(HttpStatusCode.OK, (await AskAsync(store, "/Configuracion/Asistente", "Primera")).StatusCode);
        var refused = await AskAsync(store, "/Configuracion/AsistenteEmpleados", "Segunda");
        Assert.Equal(HttpStatusCode.TooManyRequests, refused.StatusCode);
        Assert.Equal("Has alcanzado el límite diario de consultas o tokens para este negocio.", (await JsonAsync(refused)).GetProperty("message").GetString());
        // The owner's limits page for this tenant shows the use as 1 / 1.
        Assert.Contains("1 / 1", await (await owner.GetAsync($"/Platform/AiLimits?TenantId={id}")).TextAsync());

        // Switched off, the business is told so rather than that it used its quota.
        await owner.PostFormAsync($"/Platform/AiLimits?TenantId={id}", new() { ["tenantId"] = id.ToString(), ["enabled"] = "false", ["maxQueriesPerDay"] = "10", ["maxTokensPerDay"] = "100000" }, "/Platform/AiLimits?handler=Save");
        // With the AI switched off, the refusal says so, even though the limit is now 10 and only
        // 1 query was used.
        var off = await AskAsync(store, "/Configuracion/Asistente", "Tercera");
        Assert.Equal("La IA está desactivada para este negocio.", (await JsonAsync(off)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task An_empty_question_is_refused_and_not_charged()
    {
        using var web = new WebStart();
        var store = await AdminAsync(web, "ia-vacia");
        await SaveProviderAsync(store);

        // A question of only spaces counts as empty on the admin assistant; the staff assistant
        // refuses an empty one with its own wording.
        var empty = await AskAsync(store, "/Configuracion/Asistente", "   ");
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("Escribe una consulta.", (await JsonAsync(empty)).GetProperty("message").GetString());
        var staff = await AskAsync(store, "/Configuracion/AsistenteEmpleados", "");
        Assert.Equal("Escribe una pregunta.", (await JsonAsync(staff)).GetProperty("message").GetString());
        var owner = await OwnerAsync(web);
        // The limits page shows 0 / 100, so neither refusal was counted as a query.
        Assert.Contains("0 / 100", await (await owner.GetAsync("/Platform/AiLimits")).TextAsync());
    }

    [Fact]
    public async Task An_alert_review_writes_a_notification_that_the_layout_reads_for_that_user_only()
    {
        using var web = new WebStart();
        var store = await AdminAsync(web, "ia-alertas");
        await StaffTests.AddEmployeeAsync(web, "ia-alertas", "ana", "Encargado");
        var ana = web.Browser("ia-alertas");
        await AccountTests.SignInAsync(ana, "ana", "clave123");

        // Review saves the alert preferences, with sales alerts on and inventory alerts off, and
        // produces the notice checked below.
        var reviewed = await store.PostFormAsync("/Configuracion/Alertas", new()
        {
            ["Input.Enabled"] = "true", ["Input.FrequencyMinutes"] = "60", ["Input.LowStockThreshold"] = "5", ["Input.SalesDropPercent"] = "30",
            ["Input.ExpenseIncreasePercent"] = "25", ["Input.InventoryEnabled"] = "false", ["Input.SalesEnabled"] = "true"
        }, "/Configuracion/Alertas?handler=Review");
        Assert.Equal("/Configuracion/Alertas", reviewed.Location());
        // The preferences were saved: inventory stays unchecked.
        var inventory = Regex.Match(await (await store.GetAsync("/Configuracion/Alertas")).TextAsync(), "<input[^>]*name=\"Input.InventoryEnabled\"[^>]*>").Value;
        Assert.NotEmpty(inventory);
        Assert.DoesNotContain("checked", inventory);

        var notices = await JsonAsync(await store.GetAsync("/api/notificaciones"));
        // The new store has no sales, so the review leaves a single unread notice, Sin ventas hoy,
        // linking to /Ventas.
        Assert.Equal(1, notices.GetProperty("noLeidos").GetInt32());
        var notice = Assert.Single(notices.GetProperty("eventos").EnumerateArray());
        Assert.Equal(("Sin ventas hoy", "/Ventas"), (notice.GetProperty("titulo").GetString(), notice.GetProperty("enlace").GetString()));
        // Ana belongs to the same store but sees no events, as the notice was written for the
        // admin who ran the review.
        Assert.Empty((await JsonAsync(await ana.GetAsync("/api/notificaciones"))).GetProperty("eventos").EnumerateArray());
    }
}
