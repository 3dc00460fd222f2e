namespace SistemaPos.Web.Domain;

/// <summary>A return received on a dispatched preorder.</summary>
public class PreorderReturn : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OrderId { get; set; }
    public long TotalCents { get; set; }
    public long VatCents { get; set; }
    public string Reason { get; set; } = "";
    public string Actor { get; set; } = "";
    public string RequestHash { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
