namespace SistemaPos.Web.Domain;

/// <summary>The points programme of a tenant; at most one per tenant.</summary>
public class LoyaltyProgram : ITenantOwned
{
    public Guid TenantId { get; set; }
    public bool Enabled { get; set; }
    public long SpendCentsPerPoint { get; set; }
    public long RewardPoints { get; set; }
    public string Reward { get; set; } = "";
    public Guid Version { get; set; } = Guid.NewGuid();
}
