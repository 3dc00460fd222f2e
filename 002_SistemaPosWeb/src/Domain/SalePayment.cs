/*
 * One part of a sale's payment, joined to its Sale through SaleId and owned by a tenant. The
 * amount is in cents, and the method and provider names are stored as text next to their codes.
 */
namespace SistemaPos.Web.Domain;

/// <summary>One part of a sale's payment (split payments have several).</summary>
public class SalePayment : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public string MethodCode { get; set; } = "";
    public string MethodName { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Whole cents of this part only.
    /// </summary>
    public long AmountCents { get; set; }
    public Guid? TransferProviderId { get; set; }
    public string? TransferProviderName { get; set; }
}
