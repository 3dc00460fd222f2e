namespace SistemaPos.Web.Domain;

/// <summary>One product line of a sale, with the price and promotion applied at the time.</summary>
public class SaleLine : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int SaleId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public long UnitPriceCents { get; set; }
    public long? OriginalUnitPriceCents { get; set; }
    public long? QuotedUnitPriceCents { get; set; }
    public bool PriceOverridden { get; set; }
    public string? PriceOverrideActor { get; set; }
    public long UnitDiscountCents { get; set; }
    public long DiscountCents { get; set; }
    public Guid? PromotionId { get; set; }
    public string? PromotionName { get; set; }
    public string? PromotionKind { get; set; }
    public string? PromotionMode { get; set; }
    public long? PromotionValue { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
