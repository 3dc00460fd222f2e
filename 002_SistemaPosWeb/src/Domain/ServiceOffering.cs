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

    /// <summary>
    /// The professional's commission on <paramref name="grossCents"/> sold in
    /// <paramref name="quantity"/> units (one for an appointment): the percentage of the gross,
    /// truncated, or the value per unit.
    /// </summary>
    public long BarberCommission(long grossCents, int quantity) =>
        BarberCommissionMode == "percentage" ? grossCents * BarberCommissionValue / 10000 : BarberCommissionValue * quantity;
    public string BusinessCommissionMode { get; set; } = "";
    public long BusinessCommissionValue { get; set; }
    public string? PhotoFileName { get; set; }
    public bool Active { get; set; } = true;
    public Guid Version { get; set; } = Guid.NewGuid();
}
