namespace SistemaPos.Web.Domain;

/// <summary>
/// An add-on sold with services. Commission values in "percentage" mode are hundredths of a
/// percent; in "value" mode they are cents.
/// </summary>
public class ServiceComplement : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public long PriceCents { get; set; }
    public string ProfessionalCommissionMode { get; set; } = "";
    public long ProfessionalCommissionValue { get; set; }
    public string BusinessCommissionMode { get; set; } = "";
    public long BusinessCommissionValue { get; set; }
    public bool Active { get; set; } = true;
    public Guid Version { get; set; } = Guid.NewGuid();
}
