namespace SistemaPos.Web.Domain;

/// <summary>One product line of an online order; product name and code are copied onto it.</summary>
public class OnlineOrderLine : ITenantOwned
{
    public Guid TenantId { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public long UnitPriceCents { get; set; }
    public int Quantity { get; set; }
    public long TotalCents { get; set; }
}
