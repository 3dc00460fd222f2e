namespace SistemaPos.Web.Domain;

/// <summary>One order counted in a station close, with its units and a JSON detail of its lines.</summary>
public class StationCloseEntry : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid CloseId { get; set; }
    public Guid OrderId { get; set; }
    public string Station { get; set; } = "";
    public long Units { get; set; }
    public string Detail { get; set; } = "";
}
