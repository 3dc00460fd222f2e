namespace SistemaPos.Web.Domain;

/// <summary>Points earned by a sale (positive) or redeemed (negative) by a customer.</summary>
public class LoyaltyMovement : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int CustomerId { get; set; }
    public int? SaleId { get; set; }
    public Sale? Sale { get; set; }
    public long Points { get; set; }
    public string Detail { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
