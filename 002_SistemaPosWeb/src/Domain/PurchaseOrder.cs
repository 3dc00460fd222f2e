namespace SistemaPos.Web.Domain;

/// <summary>A purchase order to a supplier, with running received and paid totals in cents.</summary>
public class PurchaseOrder : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid RequestId { get; set; }
    public int SupplierId { get; set; }

    /// <summary>Assigning a supplier also copies its current name into SupplierName.</summary>
    public Supplier? Supplier { get; set; }

    public string SupplierName { get; set; } = "";
    public bool Credit { get; set; }
    public int CreditDays { get; set; }
    public string Note { get; set; } = "";
    public long TotalCents { get; set; }
    public long ReceivedCents { get; set; }
    public long PaidCents { get; set; }
    public bool FullyReceived { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
    public List<PurchaseOrderLine> Lines { get; set; } = [];
    public List<GoodsReceipt> Receipts { get; set; } = [];
}
