namespace SistemaPos.Web.Domain;

/// <summary>An order placed from the public store; the public token is unique across tenants.</summary>
public class OnlineOrder : ITenantOwned
{
    public Guid TenantId { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public string PublicToken { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerAddress { get; set; } = "";
    public string FulfillmentMode { get; set; } = "";
    public string Status { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string Note { get; set; } = "";
    public long TotalCents { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
    public List<OnlineOrderLine> Lines { get; set; } = [];
}
