namespace SistemaPos.Web.Domain;

/// <summary>A daily cash settlement of a preorder seller's collections and refunds.</summary>
public class PreorderSettlement : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public DateTime Day { get; set; }
    public string UserKey { get; set; } = "";
    public string Actor { get; set; } = "";
    public long CollectedCents { get; set; }
    public long NonCashCents { get; set; }
    public long ExpectedCashCents { get; set; }
    public long CountedCashCents { get; set; }
    public long DifferenceCents { get; set; }
    public string Note { get; set; } = "";
    public string RequestHash { get; set; } = "";
    public string SnapshotJson { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
