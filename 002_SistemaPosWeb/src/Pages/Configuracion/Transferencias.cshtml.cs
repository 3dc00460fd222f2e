/*
 * Lists every payment transfer provider, active or not, with optional name search, sorting and
 * in-memory paging.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

public class TransferenciasModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    public List<TransferChoice> Providers { get; set; } = new();
    public TableState Table { get; set; } = null!;

    public async Task OnGetAsync()
    {
        // Sorting is limited to name and active, defaulting to name.
        Table = new TableState(Request, "name", new[] { "name", "active" }, false);
        var items = await PaymentConfiguration.ProvidersAsync(db, all: true);
        if (!string.IsNullOrWhiteSpace(Search))
        {
            // The search term and each provider name are normalized the same way before the
            // substring test.
            var term = PaymentConfiguration.Normalize(Search);
            items = items.Where(x => PaymentConfiguration.Normalize(x.Name).Contains(term)).ToList();
        }
        var ordered = Table.Sort == "active"
            ? Table.Desc ? items.OrderByDescending(x => x.Active) : items.OrderBy(x => x.Active)
            : Table.Desc ? items.OrderByDescending(x => x.Name) : items.OrderBy(x => x.Name);
        // Id breaks ties so rows with equal names or states keep a stable order across pages.
        Providers = Table.LoadInMemory(items, ordered.ThenBy(x => x.Id));
    }
}
