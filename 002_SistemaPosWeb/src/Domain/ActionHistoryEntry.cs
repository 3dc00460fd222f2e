namespace SistemaPos.Web.Domain;

/// <summary>An audited change (price, stock, void, refund) with who made it and from where.</summary>
public class ActionHistoryEntry : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Actor { get; set; } = "";
    public string ActorId { get; set; } = "";
    public string Source { get; set; } = "";
    public string Device { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string BeforeValue { get; set; } = "";
    public string AfterValue { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
