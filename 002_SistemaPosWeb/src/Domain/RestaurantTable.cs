namespace SistemaPos.Web.Domain;

/// <summary>A dining table; service businesses reuse it as a chair and car washes as a bay.</summary>
public class RestaurantTable : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Name of the space (area) the table belongs to; spaces are matched by name.</summary>
    public string SpaceName { get; set; } = "";
    public int Capacity { get; set; }
    public string Status { get; set; } = "Disponible";
    public bool Active { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
}
