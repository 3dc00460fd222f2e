namespace SistemaPos.Web.Domain;

/// <summary>
/// A service on the menu (barbershop, car wash, veterinary). Commission values in "percentage"
/// mode are hundredths of a percent (4000 = 40%); in "value" mode they are cents.
/// </summary>
public class ServiceOffering : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public long PriceCents { get; set; }
    public string BarberCommissionMode { get; set; } = "";
    public long BarberCommissionValue { get; set; }
    public string BusinessCommissionMode { get; set; } = "";
    public long BusinessCommissionValue { get; set; }
    public string? PhotoFileName { get; set; }
    public bool Active { get; set; } = true;
    public Guid Version { get; set; } = Guid.NewGuid();
}
