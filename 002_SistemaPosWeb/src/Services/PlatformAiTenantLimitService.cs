/*
 * Keeps a daily AI quota for each tenant in its own JSON file and counts usage against it.
 * TryConsumeAsync loads the tenant's settings and resets the counters when the stored UTC date is
 * not today. It then checks the query and token limits and writes the file back only when the
 * request is allowed. A missing or unreadable file falls back to the default limits.
 */
using System.Text.Json;

namespace SistemaPos.Web.Services;

public sealed class PlatformAiTenantLimitService
{
    private readonly IWebHostEnvironment env;
    public PlatformAiTenantLimitService(IWebHostEnvironment environment) => env = environment;
    private string PathFor(Guid tenantId) => Path.Combine(env.ContentRootPath, "App_Data", "ai-limits", $"{tenantId:N}.json");
    public async Task<Settings> LoadAsync(Guid tenantId)
    {
        var file = PathFor(tenantId); if (!File.Exists(file)) return new();
        try { return JsonSerializer.Deserialize<Settings>(await File.ReadAllTextAsync(file)) ?? new(); } catch { return new(); }
    }
    public async Task SaveAsync(Guid tenantId, Settings settings)
    { var file = PathFor(tenantId); Directory.CreateDirectory(Path.GetDirectoryName(file)!); await File.WriteAllTextAsync(file, JsonSerializer.Serialize(settings)); }
    public async Task<(bool Allowed, Settings Updated)> TryConsumeAsync(Guid tenantId, int estimatedTokens)
    {
        var settings = await LoadAsync(tenantId); var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (settings.UsageDate != today) { settings.UsageDate = today; settings.QueriesUsed = 0; settings.TokensUsed = 0; }
        // Example: with QueriesUsed at 100 of 100, or TokensUsed at 99,000 plus 2,000 estimated
        // against 100,000, the call is refused; a negative limit is clamped to 0 and blocks every
        // request.
        if (!settings.Enabled || settings.QueriesUsed >= Math.Max(0, settings.MaxQueriesPerDay) || settings.TokensUsed + estimatedTokens > Math.Max(0, settings.MaxTokensPerDay))
            return (false, settings);
        // The file is saved only on success, so a refused call does not persist the daily reset
        // made above.
        settings.QueriesUsed++; settings.TokensUsed += estimatedTokens; await SaveAsync(tenantId, settings); return (true, settings);
    }
    public sealed class Settings
    {
        public bool Enabled { get; set; } = true;
        public int MaxQueriesPerDay { get; set; } = 100;
        public int MaxTokensPerDay { get; set; } = 100_000;
        public DateOnly UsageDate { get; set; } = DateOnly.FromDateTime(DateTime.UtcNow);
        public int QueriesUsed { get; set; }
        public int TokensUsed { get; set; }
    }
}
