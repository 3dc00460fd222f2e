namespace SistemaPos.Web.Domain;

/// <summary>A request to void a kitchen ticket; an administrator approves or rejects it.</summary>
public class OrderCancellation : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid OrderId { get; set; }
    /// <summary>The order's Version when the request was made.</summary>
    public Guid OrderVersion { get; set; }
    public string Reason { get; set; } = "";
    public string RequestedBy { get; set; } = "";
    public string AuthorizedBy { get; set; } = "";
    /// <summary>Pendiente, Aprobada or Rechazada.</summary>
    public string Status { get; set; } = "Pendiente";
    public DateTime? ResolvedUtc { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
