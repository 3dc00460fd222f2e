/*
 * A tenant-owned payment that ties one goods receipt to an amount in cents, a method, an optional
 * transfer provider and the acting user. The Id and creation time are set when the object is
 * built.
 */
namespace SistemaPos.Web.Domain;

/// <summary>A payment made to a supplier against one goods receipt.</summary>
public class SupplierPayment : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid GoodsReceiptId { get; set; }
    /// <summary>
    /// This is declared non-nullable through null!, so it stays null until the receipt is loaded or
    /// assigned.
    /// </summary>
    public GoodsReceipt Receipt { get; set; } = null!;
    public long AmountCents { get; set; }
    public string Method { get; set; } = "";
    public string? PaymentMethodCode { get; set; }
    public Guid? TransferProviderId { get; set; }
    public string? TransferProviderName { get; set; }
    public string Reference { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
