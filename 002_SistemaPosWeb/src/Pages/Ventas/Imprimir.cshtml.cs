/*
 * Loads a sale with its lines and payments for a printable view that is never cached, and resolves
 * the name of the professional shown on it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Ventas;

[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class ImprimirModel(PosDbContext db) : PageModel
{
    public Sale? Sale { get; private set; }
    public string ProfessionalName { get; private set; } = "";
    public List<SalePayment> Payments { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var sale = await db.Sales.AsNoTracking().Include(s => s.Lines).SingleOrDefaultAsync(s => s.Id == id);
        if (sale == null) return NotFound();
        Sale = sale;
        // The professional comes from the sale itself, or else from its linked appointment when
        // the appointment id is positive. With neither, ProfessionalName stays empty.
        var professionalId = sale.ProfessionalId ?? (sale.VeterinaryAppointmentId is > 0
            ? await db.ServiceAppointments.AsNoTracking().Where(x => x.Id == sale.VeterinaryAppointmentId!.Value).Select(x => x.ProfessionalId).SingleOrDefaultAsync()
            : null);
        if (professionalId is > 0)
            ProfessionalName = await db.EmployeeProfiles.AsNoTracking().Where(x => x.Id == professionalId.Value).Select(x => x.FullName).SingleOrDefaultAsync();
        // Payments are loaded without ordering, so their listed order is not fixed.
        Payments = await db.SalePayments.AsNoTracking().Where(p => p.SaleId == id).ToListAsync();
        return Page();
    }
}
