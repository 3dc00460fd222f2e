namespace SistemaPos.Web.Domain;

/// <summary>A notification about a delivery for the administrator or the customer.</summary>
public class DeliveryNotification : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid DeliveryId { get; set; }
    public string RecipientKind { get; set; } = "";
    public string RecipientKey { get; set; } = "";
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Read { get; set; }
    public DateTime? ReadUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
