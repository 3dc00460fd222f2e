using System.ComponentModel.DataAnnotations.Schema;

namespace SistemaPos.Web.Domain;

/// <summary>A catalogue product with its price in cents and its stock count.</summary>
public class Product : ITenantOwned
{
    // Nullable backing field: the column has the store default true, so an unset value lets the
    // database default apply while an explicit false is still sent on insert.
    private bool? _trackStock;

    public int Id { get; set; }
    public Guid TenantId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Category name copied onto the product.</summary>
    public string Category { get; set; } = "";
    public int? CategoryId { get; set; }
    public Category? CategoryRecord { get; set; }
    public string? PhotoFileName { get; set; }
    public long PriceCents { get; set; }
    public int Stock { get; set; }
    public bool TrackStock { get => _trackStock ?? true; set => _trackStock = value; }
    public bool Active { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();

    /// <summary>The linked category's name when loaded, otherwise the copied Category text.</summary>
    [NotMapped]
    public string CategoryName => CategoryRecord?.Name ?? Category;
}
