namespace SistemaPos.Web.Domain;

/// <summary>A product category; names are unique per tenant on NormalizedName.</summary>
public class Category : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string NormalizedName { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
