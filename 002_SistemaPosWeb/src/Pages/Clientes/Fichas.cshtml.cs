/*
 * Lists customers with an optional active or inactive filter, a text search and sortable columns.
 * TableState reads the sort settings from the request, orders the filtered query and loads the
 * result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Clientes;

public class FichasModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true)]
    public string Status { get; set; } = "Todos";

    public List<Customer> Customers { get; private set; } = [];

    public TableState Table { get; private set; } = default!;

    public async Task<IActionResult> OnGetAsync()
    {
        // Only the three known status values are accepted. Any other value yields 400.
        if (Status is not ("Todos" or "Activos" or "Inactivos")) return BadRequest();
        Table = new(Request, "name", ["name", "document", "phone", "status"], false);
        IQueryable<Customer> q = db.Customers.AsNoTracking();
        if (Status != "Todos") q = q.Where(c => c.Active == (Status == "Activos"));
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var term = Search.Trim().ToUpperInvariant();
            // Name and document are matched case-insensitively. Phone is matched against the
            // upper-cased term as stored.
            q = q.Where(c => c.Name.ToUpper().Contains(term) || c.Document.ToUpper().Contains(term) || c.Phone.Contains(term));
        }
        var sorted = Table.Sort switch
        {
            "document" => Table.Order(q, c => c.Document),
            "phone" => Table.Order(q, c => c.Phone),
            "status" => Table.Order(q, c => c.Active),
            _ => Table.Order(q, c => c.Name)
        };
        // Ordering by Id after the chosen column keeps rows with equal values in a fixed order.
        Customers = await Table.LoadAsync(q, sorted.ThenBy(c => c.Id));
        return Page();
    }
}
/// <summary>
/// Row shape pairing a customer's identity fields with a point balance and a Version.
/// </summary>
public sealed class LoyaltyRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Document { get; set; } = "";
    public string Phone { get; set; } = "";
    public long Points { get; set; }
    public Guid Version { get; set; }
}
