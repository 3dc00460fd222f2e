namespace SistemaPos.Web.Domain;

/// <summary>One tracking entry of a delivery (status change, collection, incident).</summary>
public class DeliveryEvent : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid DeliveryId { get; set; }
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
