namespace SistemaPos.Web.Domain;

/// <summary>A business's payment method, or its override of a built-in one, keyed by code.</summary>
public class PaymentMethodSetting : ITenantOwned
{
    public Guid TenantId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string NormalizedName { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
