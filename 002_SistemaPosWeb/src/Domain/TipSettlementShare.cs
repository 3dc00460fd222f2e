namespace SistemaPos.Web.Domain;

/// <summary>The amount of a tip settlement paid to one employee.</summary>
public class TipSettlementShare : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid SettlementId { get; set; }
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    public long AmountCents { get; set; }
}
