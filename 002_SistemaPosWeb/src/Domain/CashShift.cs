namespace SistemaPos.Web.Domain;

/// <summary>A cash register shift of one operator, from opening to closing count.</summary>
public class CashShift : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public DateTime OpenedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ClosedUtc { get; set; }
    public long OpeningAmountCents { get; set; }
    public long? ClosingAmountCents { get; set; }
    public string Status { get; set; } = "Abierto";
    public string Note { get; set; } = "";
    public Guid Version { get; set; } = Guid.NewGuid();
}
