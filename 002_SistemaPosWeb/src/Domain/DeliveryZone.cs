namespace SistemaPos.Web.Domain;

/// <summary>A delivery zone with the fee charged to the customer and, optionally, the courier pay per delivery.</summary>
public class DeliveryZone : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public long FeeCents { get; set; }
    public long? CourierFeeCents { get; set; }
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public Guid Version { get; set; } = Guid.NewGuid();
}
