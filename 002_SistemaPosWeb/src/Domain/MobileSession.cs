namespace SistemaPos.Web.Domain;

/// <summary>A mobile app session (SesionesMovilesDotNet); only the members PosDbContext configures.</summary>
public class MobileSession : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string AccessHash { get; set; } = "";
    public string RefreshHash { get; set; } = "";
    public string PasswordFingerprint { get; set; } = "";
    public Guid Version { get; set; } = Guid.NewGuid();
}
