/*
 * Shows one purchase order together with its supplier, lines and receipts, read without change
 * tracking. An id that matches no order returns 404.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Pedidos;

public class DetalleModel : PageModel
{
    private readonly PosDbContext _db;

    public DetalleModel(PosDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// null! until OnGetAsync finds the order; Page() is returned only after it is set.
    /// </summary>
    public PurchaseOrder Order { get; set; } = null!;

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var order = await _db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Supplier).Include(x => x.Lines).Include(x => x.Receipts)
            .SingleOrDefaultAsync(x => x.Id == id);
        if (order == null)
        {
            return NotFound();
        }

        Order = order;
        return Page();
    }
}
