/*
 * Reads and writes each tenant's contracted user and register limits as one JSON file per tenant
 * id under App_Data/business-limits. A tenant with no file, or with a file that fails to parse,
 * gets the defaults of 10 users and 1 register. Saving overwrites that tenant's file.
 */
using System.Text.Json;

namespace SistemaPos.Web.Services;

/// <summary>Límites contratados de cada negocio/tenant.</summary>
public sealed class PlatformBusinessLimitsService
{
    private readonly IWebHostEnvironment env;
    public PlatformBusinessLimitsService(IWebHostEnvironment environment) => env = environment;
    private string PathFor(Guid id) => Path.Combine(env.ContentRootPath, "App_Data", "business-limits", $"{id:N}.json");
    public async Task<Settings> LoadAsync(Guid id)
    {
        var file = PathFor(id); if (!File.Exists(file)) return new();
        try { return JsonSerializer.Deserialize<Settings>(await File.ReadAllTextAsync(file)) ?? new(); } catch { return new(); }
    }
    public async Task SaveAsync(Guid id, Settings value) { var file = PathFor(id); Directory.CreateDirectory(Path.GetDirectoryName(file)!); await File.WriteAllTextAsync(file, JsonSerializer.Serialize(value)); }
    public sealed class Settings { public int MaxUsers { get; set; } = 10; public int MaxRegisters { get; set; } = 1; }
}
