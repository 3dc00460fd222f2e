namespace SistemaPos.Web.Domain;

/// <summary>Money paid out of the business, with its category and payment method.</summary>
public class Expense : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public long AmountCents { get; set; }
    public string PaymentMethod { get; set; } = "";
    public string Reference { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
