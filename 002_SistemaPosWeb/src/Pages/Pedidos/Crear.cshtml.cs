/*
 * Creates a purchase order from a form. GET loads the active suppliers and products, sorted by
 * name, to fill the pickers. POST checks the data annotations on the bound input and passes the
 * header fields and mapped lines to PurchasingService.CreateOrderAsync. On success it redirects to
 * the Detalle page with the returned id. If validation fails or one of the two caught exceptions
 * occurs, it adds the errors to ModelState and reloads the lists before showing the page again,
 * because the lists are not part of the post.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Pedidos;

public class CrearModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly PurchasingService _purchasing;

    public CrearModel(PosDbContext db, PurchasingService purchasing)
    {
        _db = db;
        _purchasing = purchasing;
    }

    /// <summary>
    /// Without SupportsGet this is only bound on POST; on GET it keeps the empty instance.
    /// </summary>
    [BindProperty]
    public OrderInput Input { get; set; } = new();

    /// <summary>
    /// These lists are filled only by LoadAsync, so every path that returns Page() must call it
    /// first.
    /// </summary>
    public List<Supplier> Suppliers { get; set; } = [];
    public List<Product> Products { get; set; } = [];

    private async Task LoadAsync()
    {
        Suppliers = await _db.Suppliers.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        Products = await _db.Products.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
    }

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // When validation fails, the service is never called and the page is shown again with the
        // field messages.
        if (ModelState.IsValid)
        {
            try
            {
                // Lines become OrderItem records one to one, in the posted order. No check here
                // rejects an empty list.
                var id = await _purchasing.CreateOrderAsync(
                    Input.RequestId,
                    Input.SupplierId,
                    Input.Credit,
                    Input.CreditDays,
                    Input.Note,
                    Input.Lines.Select(x => new OrderItem(x.ProductId, x.Quantity, x.UnitCost)).ToList());
                TempData["ToastSuccess"] = "Solicitud creada. Ya puedes registrar la mercancía cuando llegue.";
                return RedirectToPage("Detalle", new { id });
            }
            catch (InvalidOperationException ex)
            {
                // The exception message is shown as is, as a form-level error under the empty key.
                ModelState.AddModelError("", ex.Message);
            }
            catch (DbUpdateException)
            {
                // Save failures get a fixed message that asks the user to check the list before
                // posting again.
                ModelState.AddModelError("", "No se pudo crear el pedido. Recarga y verifica si ya aparece en la lista antes de repetirlo.");
            }
        }
        // Reached after a validation failure or a caught exception.
        await LoadAsync();
        return Page();
    }

    public sealed class OrderInput
    {
        public Guid RequestId { get; set; }
        /// <summary>
        /// The lower bound of 1 rejects 0, which is the int default when no supplier was chosen.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "Selecciona un proveedor.")]
        public int SupplierId { get; set; }
        public bool Credit { get; set; }
        /// <summary>
        /// CreditDays has no range attribute here, so any int passes this model's validation.
        /// </summary>
        public int CreditDays { get; set; }
        [StringLength(250)]
        public string? Note { get; set; }
        public List<LineInput> Lines { get; set; } = [];
    }

    public sealed class LineInput
    {
        [Range(1, int.MaxValue, ErrorMessage = "Selecciona el producto de cada fila.")]
        public int ProductId { get; set; }
        [Range(1, 1000000, ErrorMessage = "Ingresa una cantidad entre 1 y 1.000.000.")]
        public int Quantity { get; set; } = 1;
        /// <summary>
        /// Parsing the limits with the invariant culture makes "0.01" read the same under any
        /// server culture. The minimum rejects the default cost of 0.
        /// </summary>
        [Range(typeof(decimal), "0.01", "10000000", ParseLimitsInInvariantCulture = true,
            ErrorMessage = "Ingresa el costo unitario de compra.")]
        public decimal UnitCost { get; set; }
    }
}
