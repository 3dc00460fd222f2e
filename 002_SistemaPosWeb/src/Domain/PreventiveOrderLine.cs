namespace SistemaPos.Web.Domain;

/// <summary>A product line of a preorder, with requested, dispatched, delivered and returned quantities.</summary>
public class PreventiveOrderLine : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public long UnitPriceCents { get; set; }
    public long TotalCents { get; set; }
    public string Reason { get; set; } = "";
    public int? RequestedQuantity { get; set; }
    public long? RequestedUnitPriceCents { get; set; }
    public int DispatchedQuantity { get; set; }
    public int? DeliveredQuantity { get; set; }
    public int ReturnedQuantity { get; set; }
    public int ReturnedDeliveredQuantity { get; set; }
}
