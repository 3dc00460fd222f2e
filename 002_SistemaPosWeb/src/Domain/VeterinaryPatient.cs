/*
 * A pet tied to its owner through CustomerId. It has descriptive fields and an optional birth
 * date. New instances start active, with the current UTC time and a fresh Version.
 */
namespace SistemaPos.Web.Domain;

/// <summary>A pet owned by a customer of a veterinary store.</summary>
public class VeterinaryPatient : ITenantOwned
{
    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string Name { get; set; } = "";
    public string Species { get; set; } = "";
    public string Breed { get; set; } = "";
    public string Sex { get; set; } = "";
    /// <summary>
    /// Null when no birth date is recorded.
    /// </summary>
    public DateTime? BirthDate { get; set; }
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid Version { get; set; } = Guid.NewGuid();
}
