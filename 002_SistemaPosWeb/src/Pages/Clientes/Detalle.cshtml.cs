/*
 * Shows one customer's file and runs three posted actions on it. A GET loads the customer,
 * skipping the reserved document 222222. It also loads the profile, the loyalty program, one page
 * of purchases, and recent deliveries, point movements and appointments, all read without
 * tracking. Each POST handler passes its loyalty service call to Run. Run checks role, customer
 * existence and model state before running the call, turns known failures into toast messages and
 * always redirects back with the same Id and Modal values.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Clientes;

public class DetalleModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public int Id { get; set; }

    [BindProperty(SupportsGet = true)]
    public int HistoryPage { get; set; } = 1;

    [BindProperty(SupportsGet = true)]
    public bool Modal { get; set; }

    public Customer? Customer { get; private set; }

    public CustomerProfile Profile { get; private set; } = new();

    public LoyaltyProgram Program { get; private set; } = new();

    public List<Sale> Sales { get; private set; } = [];

    public List<DeliveryJob> Deliveries { get; private set; } = [];

    public List<LoyaltyMovement> Movements { get; private set; } = [];

    public List<AppointmentHistoryRow> Appointments { get; private set; } = [];

    public int OrderCount { get; private set; }

    public long TotalCents { get; private set; }

    /// <summary>
    /// Anyone not in the Cajero role counts as admin here. Run uses this to gate the redeem and
    /// program actions.
    /// </summary>
    public bool Admin => !User.IsInRole("Cajero");

    /// <summary>The customer's file: profile, points, purchases (10 a page), deliveries and appointments.</summary>
    public async Task<IActionResult> OnGetAsync()
    {
        Customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id && c.Document != "222222");
        if (Customer is null) return NotFound();
        // A customer with no stored profile gets an in-memory one whose Version is Guid.Empty, so
        // the form still has a version to post back.
        Profile = await db.CustomerProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == Id) ?? new CustomerProfile { CustomerId = Id, Version = Guid.Empty };
        // Only one loyalty program row is expected: SingleOrDefaultAsync throws if there are
        // several. A missing row falls back to a default program with an empty Version.
        Program = await db.LoyaltyPrograms.AsNoTracking().SingleOrDefaultAsync() ?? new LoyaltyProgram { Version = Guid.Empty };
        var sales = db.Sales.AsNoTracking().Where(s => s.CustomerId == Id);
        OrderCount = await sales.CountAsync();
        // Casting to long? makes the sum of zero sales come back as null, which becomes 0 instead
        // of failing.
        TotalCents = await sales.SumAsync(s => (long?)s.TotalCents) ?? 0;
        // Pages below 1 are clamped, so 0 or -3 becomes 1. Page 3 then skips 20 sales and takes
        // the next 10.
        HistoryPage = Math.Max(1, HistoryPage);
        Sales = await sales.OrderByDescending(s => s.CreatedUtc).Skip((HistoryPage - 1) * 10).Take(10).ToListAsync();
        // Deliveries are matched against all of the customer's sales, not just the current page,
        // and capped at the newest 20.
        Deliveries = await db.DeliveryJobs.AsNoTracking().Where(j => sales.Any(s => s.Id == j.SaleId)).OrderByDescending(j => j.CreatedUtc).Take(20).ToListAsync();
        Movements = await db.LoyaltyMovements.AsNoTracking().Where(m => m.CustomerId == Id).OrderByDescending(m => m.CreatedUtc).Take(20).ToListAsync();
        // The chair name is looked up in RestaurantTables by ChairId inside the same query. A
        // missing service, professional or chair shows as an empty string.
        Appointments = await db.ServiceAppointments.AsNoTracking().Where(a => a.CustomerId == Id).OrderByDescending(a => a.StartsUtc).Take(20)
            .Select(a => new AppointmentHistoryRow(a.Id, a.StartsUtc, a.Service == null ? "" : a.Service.Name, a.Professional == null ? "" : a.Professional.FullName,
                db.RestaurantTables.Where(t => t.Id == a.ChairId).Select(t => t.Name).FirstOrDefault() ?? "", a.Status))
            .ToListAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostProfileAsync(Guid version, string preferences, string notes)
    {
        var result = await Run(() => Services.CustomerLoyalty.SaveProfileAsync(db, Id, version, preferences, notes), "Preferencias y observaciones guardadas.");
        return result;
    }

    public async Task<IActionResult> OnPostRedeemAsync(Guid requestId, Guid profileVersion, Guid programVersion)
    {
        return await Run(() => Services.CustomerLoyalty.RedeemAsync(db, Id, requestId, profileVersion, programVersion, User.Identity?.Name ?? "Sistema"), "Canje registrado y puntos descontados.", true);
    }

    public async Task<IActionResult> OnPostProgramAsync(Guid version, bool enabled, decimal spend, long rewardPoints, string reward)
    {
        return await Run(() => Services.CustomerLoyalty.SaveProgramAsync(db, version, enabled, spend, rewardPoints, reward), "Programa de puntos actualizado para todos los clientes de este negocio.", true);
    }

    public sealed record AppointmentHistoryRow(int Id, DateTime StartsUtc, string Service, string Professional, string Chair, string Status);

    /// <summary>
    /// Shared guard and error handling for every POST. The admin flag is set only by the redeem and
    /// program handlers, so saving the profile is open to cashiers.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task> work, string message, bool admin = false)
    {
        if (admin && !Admin)
        {
            return Forbid();
        }
        // This repeats the GET's exclusion of the reserved document, so a posted Id cannot act on
        // that customer.
        var exists = await db.Customers.AnyAsync(c => c.Id == Id && c.Document != "222222");
        if (!exists)
        {
            return NotFound();
        }
        if (!ModelState.IsValid)
        {
            TempData["ToastError"] = "Revisa los datos del formulario.";
            return RedirectToPage(new { Id, Modal });
        }
        try
        {
            await work();
            TempData["ToastSuccess"] = message;
        }
        catch (Services.CheckoutException ex)
        {
            // Clearing the tracker discards any entities the failed work left tracked before the
            // toast is set.
            db.ChangeTracker.Clear();
            TempData["ToastError"] = ex.Message;
        }
        catch (DbUpdateException)
        {
            db.ChangeTracker.Clear();
            TempData["ToastError"] = "La ficha cambió. Recarga y vuelve a intentarlo.";
        }
        return RedirectToPage(new { Id, Modal });
    }
}
