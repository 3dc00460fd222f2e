/*
 * Manages subscription plans and the plan assigned to each tenant, all held in a single JSON file.
 * Every public operation reads the whole file through LoadDataAsync, changes the in-memory lists
 * and writes the whole file back through SaveDataAsync, so nothing is cached between calls. A
 * missing or malformed file reads as empty lists.
 */
using System.Text.Json;

namespace SistemaPos.Web.Services;

/// <summary>
/// Planes de suscripción — almacenados localmente en App_Data/platform-plans.json.
/// </summary>
public sealed class PlatformPlansService
{
    private readonly IWebHostEnvironment env;

    public PlatformPlansService(IWebHostEnvironment environment) => env = environment;

    private string FilePath => Path.Combine(env.ContentRootPath, "App_Data", "platform-plans.json");

    // ── Schema ──────────────────────────────────────────────────

    public sealed class Plan
    {
        /// <summary>
        /// A fresh Id is generated on construction; when a plan is deserialised, the stored value
        /// then replaces it through the setter.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Price { get; set; }
        public int MaxUsers { get; set; } = 10;
        public int MaxRegisters { get; set; } = 1;
        public int MaxAiQueries { get; set; } = 100;
        public bool Active { get; set; } = true;
    }

    public sealed class StoreAssignment
    {
        public Guid TenantId { get; set; }
        public Guid PlanId { get; set; }
        /// <summary>
        /// AssignAsync relies on this default, so each reassignment records the current UTC time.
        /// </summary>
        public DateTime AssignedUtc { get; set; } = DateTime.UtcNow;
    }

    private sealed class Data
    {
        public List<Plan> Plans { get; set; } = [];
        public List<StoreAssignment> Assignments { get; set; } = [];
    }

    // ── Public API ──────────────────────────────────────────────

    public async Task<(IReadOnlyList<Plan> Plans, IReadOnlyList<StoreAssignment> Assignments)> LoadAsync()
    {
        var data = await LoadDataAsync();
        return (data.Plans, data.Assignments);
    }

    public async Task AddAsync(Plan plan)
    {
        var data = await LoadDataAsync();
        data.Plans.Add(plan);
        await SaveDataAsync(data);
    }

    public async Task UpdateAsync(Plan plan)
    {
        var data = await LoadDataAsync();
        var existing = data.Plans.FirstOrDefault(x => x.Id == plan.Id);
        // An unknown id is ignored and nothing is written.
        if (existing is null) return;

        // Id and Active are not copied, so UpdateAsync cannot change a plan's active flag.
        existing.Name = plan.Name;
        existing.Description = plan.Description;
        existing.Price = plan.Price;
        existing.MaxUsers = plan.MaxUsers;
        existing.MaxRegisters = plan.MaxRegisters;
        existing.MaxAiQueries = plan.MaxAiQueries;
        await SaveDataAsync(data);
    }

    public async Task DeleteAsync(Guid id)
    {
        var data = await LoadDataAsync();
        data.Plans.RemoveAll(x => x.Id == id);
        // Deleting a plan also removes every assignment that points to it, which leaves those
        // tenants without a plan.
        data.Assignments.RemoveAll(x => x.PlanId == id);
        await SaveDataAsync(data);
    }

    public async Task AssignAsync(Guid tenantId, Guid planId)
    {
        var data = await LoadDataAsync();
        // Removing the tenant's previous assignments first keeps at most one assignment per
        // tenant; planId is not checked against the plan list.
        data.Assignments.RemoveAll(x => x.TenantId == tenantId);
        data.Assignments.Add(new StoreAssignment { TenantId = tenantId, PlanId = planId });
        await SaveDataAsync(data);
    }

    // ── Private ─────────────────────────────────────────────────

    private async Task<Data> LoadDataAsync()
    {
        if (!File.Exists(FilePath)) return new Data();
        try
        {
            var json = await File.ReadAllTextAsync(FilePath);
            return JsonSerializer.Deserialize<Data>(json) ?? new Data();
        }
        catch { return new Data(); }
    }

    private async Task SaveDataAsync(Data data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(data));
    }
}
