namespace SistemaPos.Web.Domain;

/// <summary>One recorded ingredient stock change; name and unit are copied as they were at the time.</summary>
public class IngredientMovement : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal QuantityDelta { get; set; }
    public decimal StockBefore { get; set; }
    public decimal StockAfter { get; set; }
    public int? SaleId { get; set; }
    public Sale? Sale { get; set; }
    public string Note { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
