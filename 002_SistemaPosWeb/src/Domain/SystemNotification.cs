namespace SistemaPos.Web.Domain;

/// <summary>A notice for one operator, such as a low-stock or no-sales alert.</summary>
public class SystemNotification : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Link { get; set; } = "";
    public bool Read { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
