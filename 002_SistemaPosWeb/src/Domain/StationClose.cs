namespace SistemaPos.Web.Domain;

/// <summary>A production close of one station over a period of closed orders.</summary>
public class StationClose : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Station { get; set; } = "";
    public DateTime FromUtc { get; set; }
    /// <summary>Exclusive end of the period.</summary>
    public DateTime ToUtc { get; set; }
    public string Actor { get; set; } = "";
    public string Note { get; set; } = "";
    public List<StationCloseEntry> Entries { get; set; } = [];
}
