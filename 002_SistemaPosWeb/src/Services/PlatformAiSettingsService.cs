/*
 * Stores a single platform-wide AI provider configuration as a JSON file under App_Data, with the
 * API key encrypted through ASP.NET Core Data Protection before it is written. SaveAsync trims the
 * inputs, protects the key and overwrites the whole file. LoadAsync and GetApiKeyAsync each
 * re-read the file on their own, and only GetApiKeyAsync decrypts the key. A missing, unreadable
 * or malformed file yields null rather than an exception, and ClearAsync deletes the file.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace SistemaPos.Web.Services;

/// <summary>
/// Configuración global del panel de IA (z.ai, etc.).
/// </summary>
public sealed class PlatformAiSettingsService
{
    private readonly IWebHostEnvironment env;
    private readonly IDataProtector protector;

    public PlatformAiSettingsService(IWebHostEnvironment environment, IDataProtectionProvider protection)
    {
        env = environment;
        // Data protected under one purpose string cannot be unprotected under another, so changing
        // this string makes stored keys unreadable and GetApiKeyAsync then returns null.
        protector = protection.CreateProtector("Draredor.PlatformAiSettings.v1");
    }

    private string FilePath => Path.Combine(env.ContentRootPath, "App_Data", "platform-ai-settings.json");

    public sealed record Settings(string Provider, string Model, string BaseUrl, bool Enabled);

    // ── Public API ──────────────────────────────────────────────

    public async Task<Settings?> LoadAsync()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(FilePath);
            var stored = JsonSerializer.Deserialize<Stored>(json);
            // Enabled is reported as false whenever no protected key is stored, even if the file
            // itself says enabled.
            return stored is null ? null : new Settings(stored.Provider, stored.Model, stored.BaseUrl, stored.Enabled && !string.IsNullOrWhiteSpace(stored.ProtectedApiKey));
        }
        catch { return null; }
    }

    public async Task<string?> GetApiKeyAsync()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(FilePath);
            var stored = JsonSerializer.Deserialize<Stored>(json);
            // Unprotect throws when the payload cannot be decrypted, for example after the key
            // ring changes; the catch turns that into null.
            return string.IsNullOrWhiteSpace(stored?.ProtectedApiKey) ? null : protector.Unprotect(stored.ProtectedApiKey);
        }
        catch { return null; }
    }

    public async Task SaveAsync(string provider, string model, string baseUrl, string apiKey, bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var stored = new Stored
        {
            Provider = provider.Trim(),
            Model = model.Trim(),
            BaseUrl = baseUrl.Trim().TrimEnd('/'),
            ProtectedApiKey = protector.Protect(apiKey.Trim()),
            Enabled = enabled
        };
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(stored));
    }

    public Task ClearAsync()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
        return Task.CompletedTask;
    }

    private sealed class Stored
    {
        public string Provider { get; set; } = "zai";
        public string Model { get; set; } = "";
        public string BaseUrl { get; set; } = "https://api.z.ai/api/paas/v4";
        public string ProtectedApiKey { get; set; } = "";
        public bool Enabled { get; set; }
    }
}
