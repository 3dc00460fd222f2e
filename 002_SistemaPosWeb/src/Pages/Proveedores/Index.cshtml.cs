/*
 * Lists the current suppliers with an optional search and a sortable column, and loads the rows
 * through TableState. The search upper-cases the term and matches name and contact without regard
 * to case, but compares document and phone as stored. Sorting uses the key TableState reads from
 * the request and falls back to name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Proveedores;

public class IndexModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    public List<Supplier> Suppliers { get; set; } = [];
    public TableState Table { get; set; } = null!;

    public async Task OnGetAsync()
    {
        Table = new TableState(Request, "name", ["name", "document", "contact", "days", "status"], false);
        var q = db.Suppliers.AsNoTracking();
        // Only name and contact are upper-cased in the query, so document and phone match just
        // when their stored case equals the upper-cased term.
        if (!string.IsNullOrWhiteSpace(Search)) { var term = Search.Trim().ToUpper(); q = q.Where(x => x.Name.ToUpper().Contains(term) || x.Document.Contains(term) || x.Contact.ToUpper().Contains(term) || x.Phone.Contains(term)); }
        var ordered = Table.Sort switch { "document" => Table.Order(q, x => x.Document), "contact" => Table.Order(q, x => x.Contact), "days" => Table.Order(q, x => x.CreditDays), "status" => Table.Order(q, x => x.Active), _ => Table.Order(q, x => x.Name) };
        // Ordering by Id after the chosen column keeps rows with equal sort values in a fixed
        // order.
        Suppliers = await Table.LoadAsync(q, ordered.ThenBy(x => x.Id));
    }
}
