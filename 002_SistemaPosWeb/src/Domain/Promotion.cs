namespace SistemaPos.Web.Domain;

/// <summary>An offer or discount on one product, optionally limited to a date range.</summary>
public class Promotion : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public string Name { get; set; } = "";
    /// <summary>"Oferta" or "Descuento".</summary>
    public string Kind { get; set; } = "";
    /// <summary>"Porcentaje" (basis points), "Monto" or "Precio" (cents).</summary>
    public string Mode { get; set; } = "";
    public long Value { get; set; }
    public DateTime? StartsOn { get; set; }
    public DateTime? EndsOn { get; set; }
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
