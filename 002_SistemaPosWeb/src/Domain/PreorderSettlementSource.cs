namespace SistemaPos.Web.Domain;

/// <summary>Links one settled movement (credit payment or refund) to its preorder settlement.</summary>
public class PreorderSettlementSource : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid SettlementId { get; set; }
    public string SourceKey { get; set; } = "";
    public int? CreditPaymentId { get; set; }
    public Guid? RefundId { get; set; }
}
