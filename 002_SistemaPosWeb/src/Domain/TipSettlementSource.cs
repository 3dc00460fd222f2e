namespace SistemaPos.Web.Domain;

/// <summary>A sale whose tip was paid out by a tip settlement (key: tenant and sale).</summary>
public class TipSettlementSource : ITenantOwned
{
    public Guid TenantId { get; set; }
    public int SaleId { get; set; }
    public Guid SettlementId { get; set; }
    public long AmountCents { get; set; }
}
