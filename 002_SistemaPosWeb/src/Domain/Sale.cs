using System.ComponentModel.DataAnnotations.Schema;

namespace SistemaPos.Web.Domain;

/// <summary>A completed sale with its totals, payment, credit state and lines.</summary>
public class Sale : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid RequestId { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string PaymentMethod { get; set; } = "";
    public string? PaymentMethodCode { get; set; }
    public string? PaymentKind { get; set; }
    public Guid? TransferProviderId { get; set; }
    public string? TransferProviderName { get; set; }
    public long? SubtotalCents { get; set; }
    public long DiscountCents { get; set; }
    public bool IsDelivery { get; set; }
    public long DeliveryCents { get; set; }
    public bool TaxDelivery { get; set; }
    public bool VatEnabled { get; set; }
    public bool VatIncluded { get; set; }
    public int VatBasisPoints { get; set; }
    public long VatCents { get; set; }
    public long TotalCents { get; set; }
    public long ReceivedCents { get; set; }
    public long ReturnedCents { get; set; }
    public long TipCents { get; set; }
    public bool IsCredit { get; set; }
    public long CreditBalanceCents { get; set; }
    public string CreditStatus { get; set; } = "";
    public DateTime? CreditDueUtc { get; set; }
    public int? CreditTermDays { get; set; }
    public int CreditInstallments { get; set; }
    public int CreditInterestBasisPoints { get; set; }
    public long CreditInterestCents { get; set; }
    /// <summary>Employee profile of the professional who served the sale (services).</summary>
    public int? ProfessionalId { get; set; }
    /// <summary>Chair (restaurant table row) used for the service.</summary>
    public int? ChairId { get; set; }
    /// <summary>Service appointment billed by this sale.</summary>
    public int? AppointmentId { get; set; }
    // VeterinarySchema adds this column as CitaVeterinariaId on both providers.
    [Column("CitaVeterinariaId")]
    public int? VeterinaryAppointmentId { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
    public List<SaleLine> Lines { get; set; } = [];
}
