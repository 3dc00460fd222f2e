/*
 * Answers one employee question by sending a single chat-completion request to an AI provider and
 * returning the reply text as JSON. The question must be non-empty and must fit the tenant's AI
 * quota before anything else runs. Provider, model, base URL and key come from three sources: the
 * tenant's JSON settings file (the same path and protector purpose the Inteligencia page uses),
 * the platform AI settings, and the app configuration key AI:Draredor:ApiKey. Enabled platform
 * settings with a key override the tenant file's provider, model and base URL.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Tenancy;
using Microsoft.Extensions.Configuration;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public sealed class AsistenteEmpleadosModel(
    IWebHostEnvironment env,
    IDataProtectionProvider protection,
    Tenancy.TenantContext tenant,
    IConfiguration configuration,
    PlatformAiSettingsService platformAi,
    PlatformAiTenantLimitService aiLimits) : PageModel
{
    /// <summary>
    /// The purpose string must match the one used when the key was saved, otherwise Unprotect
    /// throws and the post returns the configuration error.
    /// </summary>
    private readonly IDataProtector protector = protection.CreateProtector("Draredor.AiProvider.v1");
    /// <summary>
    /// There is one file per tenant, named by the tenant id in "N" format (32 hex digits with no
    /// hyphens).
    /// </summary>
    private string FilePath => Path.Combine(env.ContentRootPath, "App_Data", "ai-settings", $"{tenant.Id:N}.json");

    public async Task<IActionResult> OnPostAsync(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return BadRequest(new { message = "Escribe una pregunta." });
        // The quota is charged before any provider call, using an estimate of at least 700 tokens
        // or 4 per character. For example, 100 characters are charged as 700 and 300 characters as
        // 1200. The charge stays even if a later step fails.
        var limit = await aiLimits.TryConsumeAsync(tenant.Id, Math.Max(700, message.Length * 4));
        if (!limit.Allowed)
            return StatusCode(429, new { message = limit.Updated.Enabled ? "Has alcanzado el límite diario de consultas o tokens para este negocio." : "La IA está desactivada para este negocio." });
        // With no settings file, the tenant falls back to the "draredor" provider with the default
        // base URL and no stored key.
        var stored = System.IO.File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Stored>(await System.IO.File.ReadAllTextAsync(FilePath))
            : new Stored { Provider = "draredor", BaseUrl = "https://api.z.ai/api/paas/v4" };
        var platformSettings = await platformAi.LoadAsync();
        var platformKey = platformSettings?.Enabled == true ? await platformAi.GetApiKeyAsync() : null;
        if (platformSettings is not null && !string.IsNullOrWhiteSpace(platformKey))
        {
            stored!.Provider = platformSettings.Provider;
            stored.Model = platformSettings.Model;
            stored.BaseUrl = platformSettings.BaseUrl;
        }
        var provider = stored?.Provider ?? "draredor";
        var configuredClientKey = configuration["AI:Draredor:ApiKey"];
        // The tenant's own stored key is used only when the app configuration has no
        // AI:Draredor:ApiKey and the file holds a key.
        var useClientKey = string.IsNullOrWhiteSpace(configuredClientKey) && !string.IsNullOrWhiteSpace(stored?.ApiKey);
        // The key is chosen in this order: the platform key, then the configured app key (for
        // "draredor" when the tenant key is not used), then the tenant's stored key.
        var encryptedKey = platformKey ?? (provider == "draredor" && !useClientKey ? configuredClientKey : stored?.ApiKey);
        if (string.IsNullOrWhiteSpace(encryptedKey))
            return BadRequest(new { message = "El asistente de empleados aún no está configurado." });
        string apiKey;
        // The platform key and the configured app key are used as plain text. Only keys read from
        // the tenant file are decrypted. For example, provider "openai" with a stored key goes
        // through Unprotect, and a failure there becomes a 400 response.
        try { apiKey = platformKey is not null ? platformKey : useClientKey || provider != "draredor" ? protector.Unprotect(encryptedKey) : encryptedKey; }
        catch { return BadRequest(new { message = "No se pudo cargar la configuración de IA." }); }
        var payload = JsonSerializer.Serialize(new
        {
            model = stored?.Model ?? "glm-4.6",
            messages = new object[] {
                new { role = "system", content = "Eres el asistente de empleados de Draredor. Responde en español, con pasos claros y breves. Explica ventas, apertura y cierre de caja, devoluciones, inventario, clientes, créditos e incidencias comunes. No reveles ventas, gastos, márgenes, API keys, configuración de administradores ni datos privados. No ejecutes acciones; solo orienta." },
                new { role = "user", content = message.Trim() }
            }
        });
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
        var usesSystemKey = platformKey is null && provider == "draredor" && !useClientKey;
        // The system key always goes to the fixed default URL, so a stored BaseUrl cannot redirect
        // it.
        var baseUrl = usesSystemKey ? "https://api.z.ai/api/paas/v4" : stored?.BaseUrl ?? "https://api.z.ai/api/paas/v4";
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/chat/completions");
        request.Headers.Authorization = new("Bearer", apiKey);
        request.Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // The provider's status code is passed through with a generic message, and the provider's
        // body is not returned.
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, new { message = "El asistente no pudo responder en este momento." });
        using var document = JsonDocument.Parse(body);
        // Only the first choice's message content is read. If the body lacks that shape, the call
        // throws.
        var answer = document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "No se recibió respuesta.";
        return new JsonResult(new { answer });
    }

    /// <summary>
    /// Mirrors the JSON written by the settings page. ApiKey holds the protected (encrypted) form
    /// of the key.
    /// </summary>
    private sealed class Stored
    {
        public string? ApiKey { get; set; }
        public string? BaseUrl { get; set; }
        public string? Model { get; set; }
        public string? Provider { get; set; }
    }
}
