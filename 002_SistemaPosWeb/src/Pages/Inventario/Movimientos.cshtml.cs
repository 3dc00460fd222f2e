/*
 * Lists inventory movements, with optional filters by product, by exact movement kind and by a
 * free-text term. It then sorts by the chosen column and loads the rows through TableState, newest
 * first by default. The Kinds array supplies the selectable kind values, placing
 * InventoryService.WithdrawalKinds right after Venta among the fixed labels.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Inventario;

public class MovimientosModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public int? ProductId { get; set; }
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public string? Kind { get; set; }
    /// <summary>
    /// Kind filtering is an exact string match, so only labels that equal the stored Kind values,
    /// accents included, return rows.
    /// </summary>
    public string[] Kinds => ["Inicial", "Entrada", "Venta", .. InventoryService.WithdrawalKinds, "Garantía cliente", "Reposición cliente", "Reposición proveedor", "Cierre garantía", "Cierre inventario", "Validación garantía", "Rechazo garantía", "Reintegro garantía", "Baja garantía", "Devolución garantía cliente"];
    public List<InventoryMovement> Movements { get; set; } = [];
    public TableState Table { get; private set; } = default!;

    public async Task OnGetAsync()
    {
        Table = new TableState(Request, "date", ["date", "product", "kind", "quantity", "balance", "note", "actor", "warrantyquantity", "warrantybalance"], defaultDescending: true);
        var query = db.InventoryMovements.AsNoTracking().AsQueryable();
        if (ProductId is not null) query = query.Where(m => m.ProductId == ProductId);
        if (!string.IsNullOrWhiteSpace(Kind)) query = query.Where(m => m.Kind == Kind);
        // Search upper-cases both the term and each field for a case-insensitive contains.
        // Supplier name and reference may be null, so they are checked before use.
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var term = Search.Trim().ToUpperInvariant();
            query = query.Where(m => m.ProductName.ToUpper().Contains(term) || m.ProductCode.ToUpper().Contains(term) ||
                m.Note.ToUpper().Contains(term) || m.Actor.ToUpper().Contains(term) ||
                (m.SupplierName != null && m.SupplierName.ToUpper().Contains(term)) ||
                (m.SupplierReference != null && m.SupplierReference.ToUpper().Contains(term)));
        }
        // The date column and any other key fall to the default branch, which orders by
        // CreatedUtc.
        var ordered = Table.Sort switch
        {
            "product" => Table.Order(query, m => m.ProductName),
            "kind" => Table.Order(query, m => m.Kind),
            "quantity" => Table.Order(query, m => m.QuantityDelta),
            "balance" => Table.Order(query, m => m.StockAfter),
            "warrantyquantity" => Table.Order(query, m => m.WarrantyQuantityDelta),
            "warrantybalance" => Table.Order(query, m => m.WarrantyStockAfter),
            "note" => Table.Order(query, m => m.Note),
            "actor" => Table.Order(query, m => m.Actor),
            _ => Table.Order(query, m => m.CreatedUtc)
        };
        // Id as a tie-breaker keeps movements with the same sort value, such as equal timestamps,
        // in a fixed order.
        Movements = await Table.LoadAsync(query, ordered.ThenBy(m => m.Id));
    }
}
