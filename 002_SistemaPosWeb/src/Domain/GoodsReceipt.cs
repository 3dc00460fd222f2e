namespace SistemaPos.Web.Domain;

/// <summary>A receipt of goods against a purchase order; its Id is the request id.</summary>
public class GoodsReceipt : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int PurchaseOrderId { get; set; }
    public PurchaseOrder Order { get; set; } = null!;
    public string Reference { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime DueDate { get; set; }
    public long TotalCents { get; set; }
    public long PaidCents { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
    public List<GoodsReceiptLine> Lines { get; set; } = [];
}
