/*
 * Shows one sale with its lines, delivery, payments, refunds and active customers, and handles
 * linking a customer and recording a refund. The GET handler copies the sale's Version into the
 * bound field. Each POST handler reloads the sale, rejects a mismatched Version, stores a new Guid
 * on success, and redirects back with a toast message in TempData.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Ventas;

public class DetalleModel(PosDbContext db) : PageModel
{
    public Sale? Sale { get; set; }
    public DeliveryJob? Delivery { get; private set; }
    public List<SalePayment> Payments { get; set; } = [];
    public List<CreditPayment> Refunds { get; set; } = [];
    /// <summary>
    /// Any user not in the Cajero role counts as admin, and only admins may post refunds.
    /// </summary>
    public bool Admin => !User.IsInRole("Cajero");
    [BindProperty] public decimal RefundAmount { get; set; }
    [BindProperty] public string RefundMethod { get; set; } = "Efectivo";
    [BindProperty] public string RefundNote { get; set; } = "";
    [BindProperty] public Guid RefundRequestId { get; set; }
    public List<Customer> Customers { get; set; } = [];
    [BindProperty] public int? CustomerId { get; set; }
    [BindProperty] public Guid Version { get; set; }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var sale = await db.Sales.AsNoTracking().Include(s => s.Lines).SingleOrDefaultAsync(s => s.Id == id);
        if (sale == null) return NotFound();
        Sale = sale;
        // The form sends this back, so the POST handlers can tell whether the sale changed in
        // between.
        Version = sale.Version;
        Delivery = await db.DeliveryJobs.AsNoTracking().SingleOrDefaultAsync(j => j.SaleId == id);
        Payments = await db.SalePayments.AsNoTracking().Where(x => x.SaleId == id).OrderBy(x => x.Id).ToListAsync();
        Refunds = await db.CreditPayments.AsNoTracking().Where(x => x.SaleId == id && x.Kind == "Reembolso").OrderByDescending(x => x.CreatedUtc).ToListAsync();
        Customers = await db.Customers.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostCustomerAsync(int id)
    {
        var sale = await db.Sales.SingleOrDefaultAsync(x => x.Id == id);
        if (sale == null) return NotFound();
        var customer = await db.Customers.SingleOrDefaultAsync(x => x.Id == CustomerId && x.Active);
        // A customer can only be set once. A sale that already has a customer, a stale Version, an
        // unknown or inactive customer, or invalid model state all leave the sale untouched.
        if (sale.CustomerId != null || sale.Version != Version || customer == null || ModelState.IsValid is false)
        {
            TempData["ToastWarning"] = "No se cambió el cliente. Verifica que la venta no tenga cliente asignado y selecciona uno activo.";
            return RedirectToPage(new { id });
        }
        sale.CustomerId = customer.Id;
        sale.CustomerName = customer.Name;
        // A fresh Version makes any other form still holding the old one fail its check.
        sale.Version = Guid.NewGuid();
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            TempData["ToastWarning"] = "La venta cambió. Revisa su cliente antes de repetir la asignación.";
            return RedirectToPage(new { id });
        }
        TempData["ToastSuccess"] = "Cliente vinculado a la venta.";
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Returns money of a sale: at most what was paid and not yet returned. The refund is kept as a
    /// CreditPayment of kind "Reembolso", which the action history and the shift close read.
    /// </summary>
    public async Task<IActionResult> OnPostRefundAsync(int id)
    {
        if (!Admin) return Forbid();
        var sale = await db.Sales.SingleOrDefaultAsync(x => x.Id == id);
        if (sale == null) return NotFound();
        // For a credit sale only the settled part counts as paid: a total of 10000 cents with 4000
        // still owed gives 6000, and the floor keeps the result from going negative.
        var paid = sale.IsCredit ? Math.Max(0, sale.TotalCents - sale.CreditBalanceCents) : sale.TotalCents;
        var note = (RefundNote ?? "").Trim();
        var methods = await Services.PaymentConfiguration.MethodsAsync(db);
        const string stale = "La venta cambió. Revisa sus reembolsos antes de repetir.";
        // Only positive amounts with at most two decimals, up to 10,000,000, are accepted. 12.50
        // becomes 1250 cents, while 12.505 or 0 becomes 0 and is rejected below.
        long cents = RefundAmount > 0 && decimal.Round(RefundAmount, 2) == RefundAmount && RefundAmount <= 10_000_000m ? (long)(RefundAmount * 100) : 0;
        // The checks run in order and only the first failure sets a message; nothing is saved
        // unless all of them pass. With 6000 paid and 1500 already returned, at most 4500 cents
        // may be refunded.
        if (sale.Version != Version || RefundRequestId == Guid.Empty)
            TempData["ToastWarning"] = stale;
        else if (cents <= 0 || cents > paid - sale.ReturnedCents)
            TempData["ToastError"] = $"El reembolso debe ser mayor que cero y no superar {Services.Display.Money(Math.Max(0, paid - sale.ReturnedCents))}.";
        else if (note.Length is 0 or > 250 || !methods.Any(m => m.Name == RefundMethod))
            TempData["ToastError"] = "Indica el medio y el motivo del reembolso (máximo 250 caracteres).";
        else
        {
            db.CreditPayments.Add(new CreditPayment { TenantId = db.CurrentTenantId, SaleId = sale.Id, AmountCents = cents, Method = RefundMethod, Kind = "Reembolso", Note = note, Actor = User.Identity?.Name ?? "" });
            // ReturnedCents accumulates across refunds and lowers the limit for the next one.
            sale.ReturnedCents += cents;
            sale.Version = Guid.NewGuid();
            try
            {
                await db.SaveChangesAsync();
                TempData["ToastSuccess"] = $"Reembolso de {Services.Display.Money(cents)} registrado.";
            }
            catch (DbUpdateConcurrencyException) { TempData["ToastWarning"] = stale; }
        }
        return RedirectToPage(new { id });
    }
}
