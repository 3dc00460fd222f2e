namespace SistemaPos.Web.Domain;

/// <summary>A kitchen ticket (comanda) for a table or takeaway; car washes use it for a vehicle visit.</summary>
public class RestaurantOrder : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    /// <summary>The table, or null for takeaway.</summary>
    public int? TableId { get; set; }
    /// <summary>Table name copied when the order was opened.</summary>
    public string TableName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Note { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string Status { get; set; } = "Pendiente";
    /// <summary>0 normal, 1 high, 2 urgent.</summary>
    public int Priority { get; set; }
    /// <summary>Left at 0, the database stores its default of 15.</summary>
    public int EstimatedMinutes { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ClosedUtc { get; set; }
    public Guid? RequestId { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
    public List<RestaurantOrderLine> Lines { get; set; } = [];
}
