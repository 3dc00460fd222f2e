namespace SistemaPos.Web.Domain;

/// <summary>A warranty claim from a customer ("Cliente") or towards a supplier ("Proveedor"); its Id is the request id.</summary>
public class WarrantyCase : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string Source { get; set; } = "";
    public int Quantity { get; set; }
    public int? CustomerId { get; set; }
    public int? SaleLineId { get; set; }
    public int? SupplierId { get; set; }
    public string PartyName { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Note { get; set; } = "";
    public string State { get; set; } = "Pendiente";
    // Same values as the database defaults, so new cases start in these states.
    public string InventoryState { get; set; } = "En garantía";
    public string ValidationState { get; set; } = "Pendiente";
    public bool ReplacementDelivered { get; set; }
    public string Resolution { get; set; } = "";
    public DateTime? ResolvedUtc { get; set; }
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
}
