namespace SistemaPos.Web.Domain;

/// <summary>A named area (room, terrace, yard) that tables, chairs or bays refer to by name.</summary>
public class RestaurantSpace : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
