/*
 * Lets administrators manage the tenant's AI provider settings, kept as one JSON file per tenant
 * under App_Data/ai-settings. Save overwrites the file with the provider, base URL, model and an
 * encrypted key. The models handler reads that file to pick a key and lists models from the
 * provider's /models endpoint. Clear deletes the file, and GET loads it into the display
 * properties. For provider "draredor" no key is stored: the app configuration key
 * AI:Draredor:ApiKey and the default base URL are used instead.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Tenancy;
using Microsoft.Extensions.Configuration;

namespace SistemaPos.Web.Pages.Configuracion;

[Authorize(Roles = "Administrador")]
public sealed class InteligenciaModel(
    IWebHostEnvironment environment,
    IDataProtectionProvider protection,
    TenantContext tenant,
    IConfiguration configuration)
    : PageModel
{
    /// <summary>
    /// Must match the purpose used by the employee assistant page, which decrypts the same saved
    /// key.
    /// </summary>
    private readonly IDataProtector protector = protection.CreateProtector("Draredor.AiProvider.v1");
    private string FilePath => Path.Combine(environment.ContentRootPath, "App_Data", "ai-settings", $"{tenant.Id:N}.json");
    public bool HasSavedKey { get; private set; }
    public string Provider { get; private set; } = "draredor";
    /// <summary>
    /// This only checks that the configuration value is present, not that the key works.
    /// </summary>
    public bool SystemAiAvailable => !string.IsNullOrWhiteSpace(configuration["AI:Draredor:ApiKey"]);
    public string BaseUrl { get; private set; } = "https://api.z.ai/api/paas/v4";
    public string? SelectedModel { get; private set; }

    public void OnGet() => Load();

    public async Task<IActionResult> OnPostSaveAsync(string apiKey, string? baseUrl, string? model, string? provider)
    {
        // Unknown or missing provider values fall back to "draredor".
        var selectedProvider = NormalizeProvider(provider);
        var systemAi = selectedProvider == "draredor";
        // Rejects an empty tenant id, since it would map every such request to one shared file
        // name.
        if (tenant.Id == Guid.Empty || (!systemAi && string.IsNullOrWhiteSpace(apiKey)))
            return BadRequest(new { message = "Ingresa una API key válida." });
        if (systemAi && !SystemAiAvailable)
            return BadRequest(new { message = "La IA Draredor aún no está configurada en esta aplicación." });

        // The whole file is replaced. Choosing "draredor" drops any previously stored tenant key
        // and forces the default base URL.
        var settings = new StoredSettings
        {
            ApiKey = systemAi ? null : protector.Protect(apiKey.Trim()),
            BaseUrl = systemAi ? NormalizeBase(null, selectedProvider) : NormalizeBase(baseUrl, selectedProvider),
            Model = model?.Trim(),
            Provider = selectedProvider
        };
        // Creates the folder on the first save for any tenant.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await System.IO.File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(settings));
        return new JsonResult(new { saved = true, message = "Clave guardada en la aplicación." });
    }

    public async Task<IActionResult> OnPostModelsAsync(string? apiKey, string? baseUrl)
    {
        var stored = await ReadAsync();

        // The provider comes from the saved file, not from the request. With no file it defaults
        // to "draredor".
        var provider = NormalizeProvider(stored?.Provider);
        // For "draredor", the configured app key is used. Otherwise a key typed in the request
        // wins, and if none is typed the stored key is decrypted.
        var key = provider == "draredor"
            ? configuration["AI:Draredor:ApiKey"]
            : string.IsNullOrWhiteSpace(apiKey)
                ? stored?.ApiKey is null ? null : protector.Unprotect(stored.ApiKey)
                : apiKey.Trim();
        if (string.IsNullOrWhiteSpace(key)) return BadRequest(new { message = "Primero guarda la API key." });

        // A base URL sent in the request overrides the saved one. NormalizeBase removes trailing
        // slashes, so appending "/models" gives a single slash.
        var base_ = provider == "draredor"
            ? NormalizeBase(null, provider)
            : NormalizeBase(baseUrl ?? stored?.BaseUrl, provider);
        // "gemini" and "anthropic" can be saved but are refused here, because model listing is not
        // supported for them.
        if (provider is not ("zai" or "openai" or "deepseek" or "draredor")) return BadRequest(new { message = "La consulta de modelos para este proveedor se habilitará en la siguiente integración." });

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(HttpMethod.Get, base_ + "/models");
        request.Headers.Authorization = new("Bearer", key);
        using var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return StatusCode((int)response.StatusCode, new { message = TryMessage(body) ?? $"Z.ai respondió {(int)response.StatusCode}." });
        using var document = JsonDocument.Parse(body);
        // Accepts a "data" array or a "models" array, else an empty array. Clone keeps the value
        // usable after the document is disposed.
        var models = document.RootElement.TryGetProperty("data", out var data)
            ? data.Clone()
            : document.RootElement.TryGetProperty("models", out var modelList) ? modelList.Clone() : JsonDocument.Parse("[]").RootElement.Clone();
        return new JsonResult(new { models });
    }

    public async Task<IActionResult> OnPostClearAsync()
    {
        if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
        return new JsonResult(new { cleared = true });
    }

    private void Load()
    {
        // With no file, the defaults declared on the properties stay in place.
        if (!System.IO.File.Exists(FilePath)) return;
        try
        {
            var settings = JsonSerializer.Deserialize<StoredSettings>(System.IO.File.ReadAllText(FilePath));
            HasSavedKey = !string.IsNullOrWhiteSpace(settings?.ApiKey);
            BaseUrl = NormalizeBase(settings?.BaseUrl);
            SelectedModel = settings?.Model;
            Provider = NormalizeProvider(settings?.Provider);
        }
        catch { }
    }

    private async Task<StoredSettings?> ReadAsync()
    {
        if (!System.IO.File.Exists(FilePath)) return null;
        var json = await System.IO.File.ReadAllTextAsync(FilePath);
        return JsonSerializer.Deserialize<StoredSettings>(json);
    }

    private static string NormalizeBase(string? value, string provider = "draredor")
        => string.IsNullOrWhiteSpace(value)
            ? provider switch { "openai" => "https://api.openai.com/v1", "deepseek" => "https://api.deepseek.com/v1", "draredor" => "https://api.z.ai/api/paas/v4", _ => "https://api.z.ai/api/paas/v4" }
            : value.Trim().TrimEnd('/');

    /// <summary>
    /// The match is case-sensitive, so "OpenAI" falls back to "draredor".
    /// </summary>
    private static string NormalizeProvider(string? value)
        => value is "draredor" or "zai" or "openai" or "deepseek" or "gemini" or "anthropic" ? value : "draredor";

    /// <summary>
    /// Tries a top-level "message", then "error.message". Returns null for bodies that are not
    /// JSON.
    /// </summary>
    private static string? TryMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString()
                : document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var nested) ? nested.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Shares its shape with the employee assistant's Stored class. ApiKey holds the protected
    /// (encrypted) key, or null for "draredor".
    /// </summary>
    private sealed class StoredSettings
    {
        public string? ApiKey { get; set; }
        public string? BaseUrl { get; set; }
        public string? Model { get; set; }
        public string? Provider { get; set; }
    }
}
