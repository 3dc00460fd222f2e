namespace SistemaPos.Web.Domain;

/// <summary>One recorded stock change; product name and code are copied as they were at the time.</summary>
public class InventoryMovement : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string Kind { get; set; } = "";
    public int QuantityDelta { get; set; }
    public int StockAfter { get; set; }
    public int? SaleId { get; set; }
    public Sale? Sale { get; set; }
    public Guid? GoodsReceiptId { get; set; }
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierReference { get; set; }
    public Guid? WarrantyCaseId { get; set; }
    public int WarrantyQuantityDelta { get; set; }
    public int? WarrantyStockAfter { get; set; }
    public string Note { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
