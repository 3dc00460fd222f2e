namespace SistemaPos.Web.Domain;

/// <summary>One product of a kitchen ticket, routed to a preparation station.</summary>
public class RestaurantOrderLine : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid RestaurantOrderId { get; set; }
    public int? ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    /// <summary>Cocina, Bebidas or Postres (car washes: Lavados, Adicionales).</summary>
    public string Station { get; set; } = "Cocina";
    public string Note { get; set; } = "";
}
