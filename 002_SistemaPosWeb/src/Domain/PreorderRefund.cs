namespace SistemaPos.Web.Domain;

/// <summary>A refund paid to a preorder customer; shares its id with the expense it creates.</summary>
public class PreorderRefund : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OrderId { get; set; }
    public int SaleId { get; set; }
    public Guid ExpenseId { get; set; }
    public long AmountCents { get; set; }
    public string Method { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Note { get; set; } = "";
    public string RequestHash { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
