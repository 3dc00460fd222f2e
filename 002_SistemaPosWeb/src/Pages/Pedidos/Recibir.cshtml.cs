/*
 * Records goods received against an existing purchase order, either paid at once or left on
 * credit. GET loads the order and its lines, the products that do not track stock, the payment
 * methods and the transfer providers. It then fills the form with the order's Version, the payment
 * mode and one row for each line still short of its ordered quantity. POST clears the fields the
 * user did not use, validates, calls PurchasingService.ReceiveAsync and redirects. In
 * CreditPayment mode the redirect goes to the supplier payment page. After a failure the display
 * data is loaded again while the posted Input is kept.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Pedidos;

public class RecibirModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly PurchasingService _purchasing;

    public RecibirModel(PosDbContext db, PurchasingService purchasing)
    {
        _db = db;
        _purchasing = purchasing;
    }

    [BindProperty]
    public ReceiptInput Input { get; set; } = new();

    /// <summary>
    /// Bound from the query on GET and from the form on POST. When true, it switches to the flow
    /// where nothing is paid at receipt.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool CreditPayment { get; set; }

    public PurchaseOrder Order { get; set; } = null!;
    /// <summary>
    /// Ids of this order's products that do not track stock.
    /// </summary>
    public HashSet<int> Uncontrolled { get; set; } = [];
    public List<PaymentChoice> Methods { get; set; } = [];
    public List<TransferChoice> Providers { get; set; } = [];

    /// <summary>
    /// Rebuilt on every access from the current Methods, Providers and the selected method and
    /// provider, with the "Input." field prefix.
    /// </summary>
    public PaymentFields PaymentFields => new("Input.", Methods, Providers, Input.Method, Input.TransferProviderId, false);

    /// <summary>
    /// Returns false when the id matches no order, and both handlers turn that into 404. Only Lines
    /// are included, because the receipt form needs nothing else.
    /// </summary>
    private async Task<bool> LoadAsync(int id)
    {
        var order = await _db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == id);
        if (order == null)
        {
            return false;
        }

        Order = order;
        var ids = order.Lines.Select(x => x.ProductId).ToArray();
        // Contains on the id array becomes a set lookup in the database. Repeated product ids
        // across lines do no harm.
        Uncontrolled = (await _db.Products.AsNoTracking().Where(x => ids.Contains(x.Id) && !x.TrackStock)
            .Select(x => x.Id).ToListAsync()).ToHashSet();
        Methods = await PaymentConfiguration.MethodsAsync(_db);
        Providers = await PaymentConfiguration.ProvidersAsync(_db);
        return true;
    }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var loaded = await LoadAsync(id);
        if (!loaded)
        {
            return NotFound();
        }

        // A fully received order has nothing left to receive, so the user is sent to the credit
        // detail or the order detail, depending on the mode.
        if (Order.FullyReceived)
        {
            return CreditPayment
                ? RedirectToPage("/CreditosProveedores/Detalle", new { id })
                : RedirectToPage("Detalle", new { id });
        }

        // Version goes into the form and is passed back to ReceiveAsync with the post.
        Input.Version = Order.Version;
        Input.PayNow = !Order.Credit;
        // Credit orders keep their own term; for example, a 15-day order shows 15. Cash orders
        // start at 30 in case the user switches to credit.
        Input.CreditDays = Order.Credit ? Order.CreditDays : 30;
        if (CreditPayment)
        {
            Input.PayNow = false;
        }
        // Only lines with a pending quantity are listed. In normal mode, ordered 10 and received 4
        // gives a ticked row of 6. In credit mode each row starts unticked with 0.
        Input.Lines = Order.Lines.Where(x => x.ReceivedQuantity < x.Quantity)
            .Select(x => new LineInput
            {
                LineId = x.Id,
                Received = !CreditPayment,
                Quantity = CreditPayment ? 0 : x.Quantity - x.ReceivedQuantity
            }).ToList();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(int id)
    {
        // The posted PayNow is overridden, and its model state entry is dropped so it cannot add
        // an error.
        if (CreditPayment)
        {
            Input.PayNow = false;
            ModelState.Remove("Input.PayNow");
        }
        // Unticked rows are set to 0 and their Quantity errors are removed, so bad values in rows
        // the user skipped do not block the post. These rows still reach the service with quantity
        // 0.
        for (var i = 0; i < Input.Lines.Count; i++)
        {
            if (!Input.Lines[i].Received)
            {
                Input.Lines[i].Quantity = 0;
                ModelState.Remove($"Input.Lines[{i}].Quantity");
            }
        }

        if (ModelState.IsValid)
        {
            try
            {
                await _purchasing.ReceiveAsync(
                    id,
                    Input.Version,
                    Input.RequestId,
                    Input.Lines.Select(x => new ReceiptItem(x.LineId, x.Quantity)).ToList(),
                    Input.PayNow,
                    Input.CreditDays,
                    Input.Method,
                    Input.Reference,
                    Input.PaymentReference,
                    User.Identity?.Name ?? "",
                    Input.TransferProviderId);
                // The message reflects whether payment was recorded with the receipt.
                TempData["ToastSuccess"] = Input.PayNow
                    ? "Mercancía recibida y pago registrado. Inventario actualizado."
                    : "Mercancía recibida. Inventario y saldo a crédito actualizados.";
                // Replaces the message above and continues to the supplier payment page, with this
                // post's RequestId as the id.
                if (CreditPayment)
                {
                    TempData["ToastSuccess"] = "Entrada registrada. Ahora indica cuánto vas a abonar a esta recepción.";
                    return RedirectToPage("/PagosProveedores/Pagar", new { id = Input.RequestId, creditPayment = true });
                }
                return RedirectToPage("Detalle", new { id });
            }
            catch (InvalidOperationException ex)
            {
                ModelState.AddModelError("", ex.Message);
            }
            catch (DbUpdateException)
            {
                ModelState.AddModelError("", "No se pudo registrar la entrada. Recarga y revisa las recepciones antes de repetirla; pudo haber cambios de otro usuario.");
            }
        }
        // Reached after invalid input or a caught exception. LoadAsync does not touch Input, so
        // the posted rows and values are shown again.
        var loaded = await LoadAsync(id);
        if (!loaded)
        {
            return NotFound();
        }

        return Page();
    }

    public sealed class ReceiptInput
    {
        /// <summary>
        /// Each new instance gets a fresh Guid. On POST, model binding replaces it when a value is
        /// posted.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();
        public Guid Version { get; set; }
        public bool PayNow { get; set; }
        public int CreditDays { get; set; } = 30;
        /// <summary>
        /// The default method is "cash" unless the form posts another one.
        /// </summary>
        public string Method { get; set; } = "cash";
        [StringLength(100)]
        public string? Reference { get; set; }
        public Guid? TransferProviderId { get; set; }
        [StringLength(100)]
        public string? PaymentReference { get; set; }
        public List<LineInput> Lines { get; set; } = [];
    }

    public sealed class LineInput
    {
        public int LineId { get; set; }
        /// <summary>
        /// Rows start ticked. Quantity allows 0, which is what unticked rows are set to.
        /// </summary>
        public bool Received { get; set; } = true;
        [Range(0, 1000000)]
        public int Quantity { get; set; }
    }
}
