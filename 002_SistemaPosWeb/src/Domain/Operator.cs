namespace SistemaPos.Web.Domain;

/// <summary>A sign-in account of one business.</summary>
public class Operator : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Username { get; set; } = "";
    public string NormalizedUsername { get; set; } = "";
    public string PasswordHash { get; set; } = "";
}
