namespace SistemaPos.Web.Domain;

/// <summary>A history entry of a preorder (MovimientosPreventa); ChangesJson holds the details.</summary>
public class PreorderEvent : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OrderId { get; set; }
    public string Kind { get; set; } = "";
    public string Actor { get; set; } = "";
    public string? Note { get; set; }
    public string ChangesJson { get; set; } = "[]";
    public string? RequestHash { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
