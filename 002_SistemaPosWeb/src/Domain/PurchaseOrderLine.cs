namespace SistemaPos.Web.Domain;

/// <summary>One product line of a purchase order; product name and code are copied onto it.</summary>
public class PurchaseOrderLine : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int PurchaseOrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public int Quantity { get; set; }
    public int ReceivedQuantity { get; set; }
    public long UnitCostCents { get; set; }
}
