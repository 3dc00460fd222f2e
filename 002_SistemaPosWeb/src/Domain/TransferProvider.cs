namespace SistemaPos.Web.Domain;

/// <summary>A transfer service (e.g. Nequi) a business accepts, or its override of a built-in one.</summary>
public class TransferProvider : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string NormalizedName { get; set; } = "";
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
