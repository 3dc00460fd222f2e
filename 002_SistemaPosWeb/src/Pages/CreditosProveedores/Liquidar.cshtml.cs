/*
 * Settles the whole remaining credit of a purchase order in one post. GET loads the order with its
 * lines, the payment methods and the transfer providers, and stores the order's Version in the
 * form. POST passes that version, a request id, the chosen method and the reference to
 * PurchasingService.SettleOrderAsync, then redirects to the detail page. On failure the page
 * reloads its lists and shows the error.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.CreditosProveedores;

public class LiquidarModel(PosDbContext db, PurchasingService purchasing) : PageModel
{
    [BindProperty] public PaymentInput Input { get; set; } = new();
    public PurchaseOrder Order { get; set; } = null!;
    public List<PaymentChoice> Methods { get; set; } = [];
    public List<TransferChoice> Providers { get; set; } = [];
    /// <summary>
    /// Rebuilt on each access from the current lists and input, with field names prefixed "Input."
    /// to match the bound property.
    /// </summary>
    public PaymentFields PaymentFields => new("Input.", Methods, Providers, Input.Method, Input.TransferProviderId);
    public sealed class PaymentInput
    {
        /// <summary>
        /// Set when the input object is created, then sent back with the form, so a resubmitted
        /// form carries the same value to SettleOrderAsync.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();
        public Guid Version { get; set; }
        public string Method { get; set; } = "cash";
        public Guid? TransferProviderId { get; set; }
        [StringLength(100)] public string? Reference { get; set; }
    }
    /// <summary>
    /// Methods, Providers and Order are not bound, so both GET and a failed POST must call this to
    /// fill them again.
    /// </summary>
    private async Task<bool> LoadAsync(int id)
    {
        Methods = await PaymentConfiguration.MethodsAsync(db);
        Providers = await PaymentConfiguration.ProvidersAsync(db);
        var order = await PurchasingService.CreditOrders(db.PurchaseOrders.AsNoTracking()).Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id);
        if (order == null) return false;
        Order = order;
        return true;
    }
    public async Task<IActionResult> OnGetAsync(int id)
    {
        if (!await LoadAsync(id)) return NotFound();
        // An order that is already fully paid has nothing to settle, so it goes straight to the
        // detail page.
        if (Order.TotalCents == Order.PaidCents) return RedirectToPage("Detalle", new { id });
        Input.Version = Order.Version;
        return Page();
    }
    public async Task<IActionResult> OnPostAsync(int id)
    {
        // When validation fails, the try block is skipped and the page is redisplayed with the
        // errors.
        if (ModelState.IsValid)
        try
        {
            // An unauthenticated user is recorded with an empty name.
            await purchasing.SettleOrderAsync(id, Input.Version, Input.RequestId, Input.Method, Input.Reference, User.Identity?.Name ?? "", Input.TransferProviderId);
            TempData["ToastSuccess"] = "Pedido recibido por completo y crédito liquidado. Inventario y pagos actualizados.";
            return RedirectToPage("Detalle", new { id });
        }
        catch (InvalidOperationException ex) { ModelState.AddModelError("", ex.Message); }
        catch (DbUpdateException)
        {
            ModelState.AddModelError("", "No se pudo liquidar el pedido. Recarga y revisa las entradas y el historial antes de repetir el pago.");
        }
        // Input keeps the posted values, including Version, while the order and the choice lists
        // are read again.
        if (!await LoadAsync(id)) return NotFound();
        return Page();
    }
}
