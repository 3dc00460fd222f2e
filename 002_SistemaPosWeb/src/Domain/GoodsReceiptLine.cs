namespace SistemaPos.Web.Domain;

/// <summary>Units of one purchase order line received in a goods receipt.</summary>
public class GoodsReceiptLine : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid GoodsReceiptId { get; set; }
    public int PurchaseOrderLineId { get; set; }
    public int Quantity { get; set; }
    public long UnitCostCents { get; set; }
}
