/*
 * A supplier of one tenant, with its contact data and credit days. Each new instance gets a fresh
 * Version Guid.
 */
namespace SistemaPos.Web.Domain;

/// <summary>A supplier; documents are unique per tenant.</summary>
public class Supplier : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Document { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public int CreditDays { get; set; }
    /// <summary>
    /// There is no initializer, so a new Supplier starts inactive unless the caller sets this.
    /// </summary>
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
