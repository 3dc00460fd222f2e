/*
 * A warranty replacement voucher. It links to the warranty case, the stock movement and the
 * product, and optionally to a customer and a sale. Store, customer, product and sale details are
 * copied as text, so the voucher keeps its own values. The quantity is stored together with the
 * stock before and after.
 */
namespace SistemaPos.Web.Domain;

/// <summary>The voucher issued when a warranty replacement is delivered to a customer.</summary>
public class WarrantyInvoice : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid WarrantyCaseId { get; set; }
    public Guid MovementId { get; set; }
    public int ProductId { get; set; }
    public int? CustomerId { get; set; }
    public int? SaleId { get; set; }
    public string StoreName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerDocument { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string SaleReference { get; set; } = "";
    public int Quantity { get; set; }
    /// <summary>
    /// Stock counts stored with the voucher, around the delivered Quantity.
    /// </summary>
    public int StockBefore { get; set; }
    public int StockAfter { get; set; }
    public string Actor { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime IssuedUtc { get; set; } = DateTime.UtcNow;
}
