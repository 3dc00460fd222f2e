/*
 * Loads one credit sale by id and answers 404 if there is none or it isn't a credit. Then it reads
 * that sale's payment records, newest first, without tracking either entity.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Creditos;

public sealed class DetalleModel : PageModel
{
    private readonly PosDbContext _db;

    public DetalleModel(PosDbContext db)
    {
        _db = db;
        // Starts as an empty list so the page never sees null, even before the lookup runs.
        Payments = new List<CreditPayment>();
    }

    public Sale? Sale { get; private set; }
    public List<CreditPayment> Payments { get; private set; }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        Sale = await _db.Sales
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.IsCredit);
        if (Sale is null) return NotFound();

        Payments = await _db.CreditPayments
            .AsNoTracking()
            .Where(x => x.SaleId == id)
            .OrderByDescending(x => x.CreatedUtc)
            .ToListAsync();
        return Page();
    }
}
