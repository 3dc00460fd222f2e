namespace SistemaPos.Web.Domain;

/// <summary>A movement on a credit sale: payment, refinancing, cancellation or refund.</summary>
public class CreditPayment : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int SaleId { get; set; }
    public long AmountCents { get; set; }
    public string Method { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Note { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
