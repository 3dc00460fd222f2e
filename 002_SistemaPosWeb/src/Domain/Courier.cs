namespace SistemaPos.Web.Domain;

/// <summary>A delivery courier, paid per delivery ("Entrega") or per work day ("Día").</summary>
public class Courier : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string PayKind { get; set; } = "";
    public long RateCents { get; set; }
    public bool Active { get; set; } = true;
    public int? OperatorId { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
