using System.ComponentModel.DataAnnotations.Schema;

namespace SistemaPos.Web.Domain;

/// <summary>One product line of a purchase order; product name and code are copied onto it.</summary>
public class PurchaseOrderLine : ITenantOwned
{
    private Product? _product;

    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int PurchaseOrderId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public int Quantity { get; set; }
    public int ReceivedQuantity { get; set; }
    public long UnitCostCents { get; set; }

    /// <summary>
    /// Not a mapped navigation (the model links the line to its product by ProductId only).
    /// Assigning a product copies its Id, Name and Code onto the line.
    /// </summary>
    [NotMapped]
    public Product? Product
    {
        get => _product;
        set
        {
            _product = value;
            if (value is null) return;
            ProductId = value.Id;
            ProductName = value.Name;
            ProductCode = value.Code;
        }
    }
}
