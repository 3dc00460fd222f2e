namespace SistemaPos.Web.Domain;

/// <summary>A named expense category of a business.</summary>
public class ExpenseCategory : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "";
    // Gastos/Categorias creates categories without setting it, and only active ones can be used.
    public bool Active { get; set; } = true;
    public Guid Version { get; set; } = Guid.NewGuid();
}
