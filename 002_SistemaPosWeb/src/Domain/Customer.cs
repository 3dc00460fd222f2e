namespace SistemaPos.Web.Domain;

/// <summary>A customer; documents are unique per tenant and "222222" is the reserved walk-in customer.</summary>
public class Customer : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    public string Document { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public DateTime? BirthDate { get; set; }
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
