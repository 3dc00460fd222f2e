namespace SistemaPos.Web.Domain;

/// <summary>One extra of a modifier group, with its added price in cents.</summary>
public class RestaurantModifierOption : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid ModifierGroupId { get; set; }
    public string Name { get; set; } = "";
    public long AdditionalPriceCents { get; set; }
    public bool Active { get; set; } = true;
}
