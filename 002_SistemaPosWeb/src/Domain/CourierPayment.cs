namespace SistemaPos.Web.Domain;

/// <summary>A payment to a courier covering unpaid deliveries and work days of a period.</summary>
public class CourierPayment : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid CourierId { get; set; }
    /// <summary>Local (Bogota) date the payment was registered.</summary>
    public DateTime Date { get; set; } = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "America/Bogota").Date;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public long TotalCents { get; set; }
    public int DeliveryCount { get; set; }
    public int DayCount { get; set; }
    public string Method { get; set; } = "";
    public string Note { get; set; } = "";
    public string Actor { get; set; } = "";
}
