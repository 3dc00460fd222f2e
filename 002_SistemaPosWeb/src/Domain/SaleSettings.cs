namespace SistemaPos.Web.Domain;

/// <summary>A business's sale options: VAT, delivery, public menu and default tip.</summary>
public class SaleSettings : ITenantOwned
{
    public Guid TenantId { get; set; }
    public bool VatEnabled { get; set; }
    public bool VatIncluded { get; set; }
    public int VatBasisPoints { get; set; }
    public bool TaxDelivery { get; set; }
    public bool DeliveryEnabled { get; set; }
    public long DeliveryBaseCents { get; set; }
    public bool PublicMenuEnabled { get; set; }
    public int TipDefaultBasisPoints { get; set; }
    // No initializer: a business without a row is shown with Guid.Empty, and the edit pages
    // compare a fresh instance's Version with the posted one (Operacion/ConfiguracionPropinas).
    public Guid Version { get; set; }
}
