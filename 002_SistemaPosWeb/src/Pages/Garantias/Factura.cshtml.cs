/*
 * Shows one warranty invoice, read without tracking by its integer id, and returns 404 when no
 * invoice has that id. The resolution page redirects here after a replacement invoice is issued.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Garantias;

public class FacturaModel : PageModel
{
    private readonly PosDbContext _db;
    public FacturaModel(PosDbContext db) => _db = db;
    public WarrantyInvoice Invoice { get; set; } = null!;

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var invoice = await _db.WarrantyInvoices.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id);
        if (invoice is null) return NotFound();
        Invoice = invoice;
        return Page();
    }
}
