namespace SistemaPos.Web.Domain;

/// <summary>A birthday benefit offered to customers in a window around their birthday.</summary>
public class BirthdayOffer : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Benefit { get; set; } = "";
    public string Message { get; set; } = "";
    public int DaysBefore { get; set; }
    public int DaysAfter { get; set; }
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
