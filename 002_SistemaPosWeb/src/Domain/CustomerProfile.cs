namespace SistemaPos.Web.Domain;

/// <summary>A customer's loyalty balance, preferences and notes; one per customer per tenant.</summary>
public class CustomerProfile : ITenantOwned
{
    public Guid TenantId { get; set; }
    public int CustomerId { get; set; }
    public long Points { get; set; }
    public string Preferences { get; set; } = "";
    public string Notes { get; set; } = "";
    public Guid Version { get; set; } = Guid.NewGuid();
}
