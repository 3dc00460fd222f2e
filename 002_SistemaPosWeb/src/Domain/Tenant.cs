namespace SistemaPos.Web.Domain;

/// <summary>A business (store or site) of an organization, reached through its slug.</summary>
public class Tenant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string BusinessType { get; set; } = "";
    public bool IsHeadquarters { get; set; }
    // New businesses start enabled: LocalRegistration, BusinessImport and SiteProvisioningService
    // never set it, and TenantMiddleware answers 423 for an inactive one.
    public bool Active { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
