namespace SistemaPos.Web.Domain;

/// <summary>The staff record of an operator: name, role, contact and hourly pay.</summary>
public class EmployeeProfile : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string FullName { get; set; } = "";
    public string Document { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Role { get; set; } = "";
    public long HourlyRateCents { get; set; }
    // Usuarios/Editar creates a missing profile without setting it; an operator with no profile
    // counts as active, so a new profile starts active too.
    public bool Active { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
