namespace SistemaPos.Web.Domain;

/// <summary>The point-of-sale cart a user is working on, one per user key.</summary>
public class SaleDraft : ITenantOwned
{
    public Guid TenantId { get; set; }
    public string UserKey { get; set; } = "";
    public Guid RequestId { get; set; }
    public string CartJson { get; set; } = "";
    public int? CustomerId { get; set; }
    public string PaymentMethod { get; set; } = "";
    public Guid? TransferProviderId { get; set; }
    public bool IsDelivery { get; set; }
    public string? DeliveryJson { get; set; }
    public decimal Received { get; set; }
    public long TipCents { get; set; }
    public string TipMode { get; set; } = "Manual";
    public decimal TipPercent { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
}
