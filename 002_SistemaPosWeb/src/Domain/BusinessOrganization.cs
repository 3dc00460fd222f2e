namespace SistemaPos.Web.Domain;

/// <summary>The owner of one or more businesses (sites).</summary>
public class BusinessOrganization
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
