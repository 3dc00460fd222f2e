/*
 * Lists the tenant's payment methods. An optional search term is normalized and matched as a
 * substring of each normalized name. The user can sort by name, kind or active, and TableState
 * turns the result into the page's list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public class MediosModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    public List<PaymentChoice> Methods { get; set; } = [];
    public TableState Table { get; set; } = null!;

    public async Task OnGetAsync()
    {
        // "name" is the default sort, and only name, kind and active are allowed as sort keys.
        Table = new TableState(Request, "name", ["name", "kind", "active"], false);
        var query = await PaymentConfiguration.MethodsAsync(db, true);
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var term = PaymentConfiguration.Normalize(Search);
            query = query.Where(x => PaymentConfiguration.Normalize(x.Name).Contains(term)).ToList();
        }
        // Ties on the chosen column are broken by Code, so the order stays the same from one
        // request to the next.
        var ordered = (Table.Sort switch
        {
            "kind" => Table.Desc ? query.OrderByDescending(x => x.Kind) : query.OrderBy(x => x.Kind),
            "active" => Table.Desc ? query.OrderByDescending(x => x.Active) : query.OrderBy(x => x.Active),
            _ => Table.Desc ? query.OrderByDescending(x => x.Name) : query.OrderBy(x => x.Name)
        }).ThenBy(x => x.Code);
        Methods = Table.LoadInMemory(query, ordered);
    }
}
