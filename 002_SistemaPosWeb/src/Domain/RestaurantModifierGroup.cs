namespace SistemaPos.Web.Domain;

/// <summary>A group of extras offered with dishes, with its selection limits.</summary>
public class RestaurantModifierGroup : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public bool Required { get; set; }
    public int MinimumSelections { get; set; }
    public int MaximumSelections { get; set; }
    public bool Active { get; set; } = true;
    public List<RestaurantModifierOption> Options { get; set; } = [];
}
