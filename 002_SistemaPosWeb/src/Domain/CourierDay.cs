namespace SistemaPos.Web.Domain;

/// <summary>A work day of a per-day courier, with the rate copied at registration.</summary>
public class CourierDay : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid CourierId { get; set; }
    /// <summary>Local (Bogota) calendar date of the work day.</summary>
    public DateTime WorkDate { get; set; }
    public long RateCents { get; set; }
    public string Note { get; set; } = "";
    public Guid? PaymentId { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
