namespace SistemaPos.Web.Domain;

/// <summary>An idempotent mobile sale request (SolicitudesMovilesDotNet); only the members PosDbContext configures.</summary>
public class MobileSaleRequest : ITenantOwned
{
    public Guid TenantId { get; set; }
    public Guid RequestId { get; set; }
    public int OperatorId { get; set; }
    public string RequestHash { get; set; } = "";
    public string Status { get; set; } = "";
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
