/*
 * Registers a customer's item into the warranty inventory. A GET fills the customer list and, when
 * a customer id is given, that customer's purchases. A separate JSON handler returns purchases for
 * a chosen customer, so the list can change without a full post. The POST passes the validated
 * input to WarrantyService.ReceiveCustomerAsync and redirects to the Gestion page keyed by the
 * input's RequestId. On a service or database error it reloads the lists and shows the page again
 * with the message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using System.ComponentModel.DataAnnotations;

namespace SistemaPos.Web.Pages.Garantias;

public class CrearModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly WarrantyService _warranties;

    public CrearModel(
        PosDbContext db,
        WarrantyService warranties)
    {
        _db = db;
        _warranties = warranties;
        Input = new WarrantyInput();
        Customers = new List<Customer>();
        Purchases = new List<WarrantyPurchase>();
    }

    [BindProperty]
    public WarrantyInput Input { get; set; }

    public List<Customer> Customers { get; set; }
    public List<WarrantyPurchase> Purchases { get; set; }

    /// <summary>
    /// Rebuilds the lists the form needs and is called on every path that renders the page, since
    /// the lists are not posted back. Purchases stay empty until a customer is set.
    /// </summary>
    private async Task LoadAsync()
    {
        Customers = await _db.Customers.AsNoTracking()
            .OrderBy(x => x.Name)
            .ToListAsync();
        if (Input.CustomerId.HasValue)
        {
            Purchases = await _warranties.PurchasesAsync(Input.CustomerId.Value);
        }
    }

    public async Task OnGetAsync(int? customerId)
    {
        Input.CustomerId = customerId;
        await LoadAsync();
    }

    /// <summary>
    /// Named handler (handler=Purchases) that returns the purchases as JSON. The customer id goes
    /// to the service without a range check.
    /// </summary>
    public async Task<IActionResult> OnGetPurchasesAsync(int customerId)
    {
        return new JsonResult(await _warranties.PurchasesAsync(customerId));
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }
        try
        {
            // The null-forgiving Value calls rely on ModelState being valid, where Required has
            // already rejected a missing customer or sale line.
            await _warranties.ReceiveCustomerAsync(
                Input.RequestId,
                Input.CustomerId!.Value,
                Input.SaleLineId!.Value,
                Input.Quantity,
                Input.Note,
                User.Identity?.Name ?? "Sistema");
            TempData["ToastSuccess"] = "Entrada al inventario de garantías registrada. Valida el artículo antes de reintegrarlo a ventas.";
            return RedirectToPage("Gestion", new { id = Input.RequestId });
        }
        catch (InventoryException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
        }
        catch (DbUpdateException)
        {
            ModelState.AddModelError(string.Empty, "La compra cambió o no se pudo registrar. Revisa las garantías antes de repetir la operación.");
        }
        await LoadAsync();
        return Page();
    }

    public sealed class WarrantyInput
    {
        /// <summary>
        /// Generated when the input object is built and posted back with the form. After a
        /// successful post the redirect uses it as the Gestion page id.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();

        [Required(ErrorMessage = "Selecciona primero el cliente.")]
        [Range(1, int.MaxValue)]
        public int? CustomerId { get; set; }

        [Required(ErrorMessage = "Selecciona uno de los productos que compró este cliente.")]
        [Range(1, int.MaxValue)]
        public int? SaleLineId { get; set; }

        [Range(1, 1_000_000)]
        public int Quantity { get; set; } = 1;

        [Required, StringLength(250)]
        public string Note { get; set; } = "";
    }
}
