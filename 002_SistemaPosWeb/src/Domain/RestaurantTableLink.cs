namespace SistemaPos.Web.Domain;

/// <summary>Puts a table in a join group; the key (tenant, table) allows one group per table.</summary>
public class RestaurantTableLink : ITenantOwned
{
    public Guid TenantId { get; set; }
    public int TableId { get; set; }
    public Guid GroupId { get; set; }
}
