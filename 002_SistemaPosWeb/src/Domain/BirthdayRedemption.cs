namespace SistemaPos.Web.Domain;

/// <summary>A delivered birthday benefit; at most one per customer, offer and birthday year.</summary>
public class BirthdayRedemption : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int CustomerId { get; set; }
    public Guid OfferId { get; set; }
    public int BirthdayYear { get; set; }
    public string Benefit { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
