namespace SistemaPos.Web.Domain;

/// <summary>A day's tip payout; shares its id with the expense it creates.</summary>
public class TipSettlement : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public DateTime Day { get; set; }
    public long TotalCents { get; set; }
    public string Method { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Note { get; set; } = "";
    public Guid ExpenseId { get; set; }
    public List<TipSettlementSource> Sources { get; set; } = [];
    public List<TipSettlementShare> Shares { get; set; } = [];
}
