namespace SistemaPos.Web.Domain;

/// <summary>A module an operator may use.</summary>
public class OperatorPermission : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string Module { get; set; } = "";
    public bool Allowed { get; set; }
}
