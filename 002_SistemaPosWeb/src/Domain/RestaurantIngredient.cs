namespace SistemaPos.Web.Domain;

/// <summary>A recipe ingredient with its stock in its own unit (up to 3 decimals).</summary>
public class RestaurantIngredient : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal StockQuantity { get; set; }
    public decimal MinimumQuantity { get; set; }
    /// <summary>Cost of one unit, in cents.</summary>
    public long CostCents { get; set; }
    public bool Active { get; set; } = true;
    public Guid Version { get; set; } = Guid.NewGuid();
}
