/*
 * Lists every customer of the business, active or not, with an optional search and a sortable,
 * paged table, and lets admins edit the points program. TableState reads the sort and paging from
 * the request and loads the page. The program is only read for admins, who are the only ones
 * allowed to post changes to it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Clientes;

public class IndexModel : PageModel
{
    private readonly PosDbContext _db;
    public IndexModel(PosDbContext db) => _db = db;
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    public List<Customer> Customers { get; set; } = [];
    public TableState Table { get; set; } = null!;
    public bool Admin => !User.IsInRole("Cajero");
    public LoyaltyProgram Program { get; private set; } = new();

    public async Task OnGetAsync()
    {
        // The table defaults to sorting by "name" and accepts only the four listed columns.
        Table = new TableState(Request, "name", ["name", "document", "phone", "status"], false);
        var query = _db.Customers.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var term = Search.Trim().ToUpperInvariant();
            // Name matching is case-insensitive through upper-casing; document and phone are
            // compared as stored.
            query = query.Where(x => x.Name.ToUpper().Contains(term) || x.Document.Contains(term) || x.Phone.Contains(term));
        }
        // Any unrecognised sort falls back to name. ThenBy(Id) keeps the order fixed when sort
        // keys tie, so pages do not shift between requests.
        Customers = await Table.LoadAsync(query, (Table.Sort switch
        {
            "document" => Table.Order(query, x => x.Document),
            "phone" => Table.Order(query, x => x.Phone),
            "status" => Table.Order(query, x => x.Active),
            _ => Table.Order(query, x => x.Name)
        }).ThenBy(x => x.Id));
        // Non-admins keep the blank default program.
        if (Admin) Program = await _db.LoyaltyPrograms.AsNoTracking().SingleOrDefaultAsync() ?? new();
    }
    /// <summary>
    /// Performs the same save as the loyalty page, but a DbUpdateException is reported as a changed
    /// program, and every outcome redirects without the search value.
    /// </summary>
    public async Task<IActionResult> OnPostProgramAsync(Guid version, bool enabled, decimal spend, long rewardPoints, string reward)
    {
        if (!Admin) return Forbid();
        if (!ModelState.IsValid) { TempData["ToastError"] = "Revisa los datos del programa."; return RedirectToPage(); }
        try { await CustomerLoyalty.SaveProgramAsync(_db, version, enabled, spend, rewardPoints, reward); TempData["ToastSuccess"] = "Programa de puntos actualizado para todos los clientes de este negocio."; }
        catch (CheckoutException e) { _db.ChangeTracker.Clear(); TempData["ToastError"] = e.Message; }
        catch (DbUpdateException) { _db.ChangeTracker.Clear(); TempData["ToastError"] = "El programa cambió. Recarga y vuelve a intentarlo."; }
        return RedirectToPage();
    }
}
