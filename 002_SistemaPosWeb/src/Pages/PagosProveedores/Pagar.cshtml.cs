/*
 * Shows one goods receipt with its payment history and records supplier payments through
 * PurchasingService. LoadAsync fills the payment method and provider choices, the receipt with its
 * order and lines, and a sorted, paged list of payments. Both GET and a failed POST call it, so
 * the form can be shown again. On GET, the receipt's Version is copied into the form and posted
 * back to PayAsync along with RequestId. A successful post redirects, either to this page or to
 * the credit detail page of the order.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.PagosProveedores;

public class PagarModel(PosDbContext db, PurchasingService purchasing) : PageModel
{
    [BindProperty] public PaymentInput Input {get;set;}=new();
    [BindProperty(SupportsGet=true)] public bool CreditPayment {get;set;}
    public GoodsReceipt Receipt {get;set;}=null!; public List<SupplierPayment> Payments {get;set;}=[];
    public TableState Table {get;set;}=null!;
    public List<PaymentChoice> Methods { get; set; } = [];
    public List<TransferChoice> Providers { get; set; } = [];
    public PaymentFields PaymentFields => new("Input.", Methods, Providers,
        Input.Method, Input.TransferProviderId);

    public sealed class PaymentInput
    {
        public Guid Version { get; set; }
        /// <summary>
        /// The amount is in currency units, not cents. The minimum of 0.01 rejects zero and
        /// negative values, and the limits are parsed in the invariant culture.
        /// </summary>
        [Range(typeof(decimal), "0.01", "10000000000000000", ParseLimitsInInvariantCulture=true, ErrorMessage = "Ingresa el valor del pago.")]
        public decimal Amount { get; set; }
        public string Method { get; set; } = "cash";
        public Guid? TransferProviderId { get; set; }
        [StringLength(100)]
        public string? Reference { get; set; }
        /// <summary>
        /// Each new PaymentInput gets a fresh id. A posted form binds the value it sent instead.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.NewGuid();
    }

    /// <summary>
    /// Returns false when no receipt has this id, and both handlers then answer NotFound. Methods
    /// and providers are loaded before the lookup.
    /// </summary>
    private async Task<bool> LoadAsync(Guid id)
    {
        Methods = await PaymentConfiguration.MethodsAsync(db, false);
        Providers = await PaymentConfiguration.ProvidersAsync(db, false);
        var loaded=await db.GoodsReceipts.AsNoTracking().Include(x=>x.Order).ThenInclude(x=>x.Lines)
            .Include(x=>x.Lines).SingleOrDefaultAsync(x=>x.Id==id);
        if(loaded==null)return false;
        Receipt=loaded;
        Table=new(Request,"date",new[]{"date","amount","method","reference","actor"},true);
        var pays=db.SupplierPayments.AsNoTracking().Where(x=>x.GoodsReceiptId==id);
        var orderedPayments=Table.Sort switch{"amount"=>Table.Order(pays,x=>x.AmountCents),
            "method"=>Table.Order(pays,x=>x.Method),"reference"=>Table.Order(pays,x=>x.Reference),
            "actor"=>Table.Order(pays,x=>x.Actor),_=>Table.Order(pays,x=>x.CreatedUtc)};
        Payments=await Table.LoadAsync(pays,orderedPayments.ThenBy(x=>x.Id));
        return true;
    }
    public async Task<IActionResult> OnGetAsync(Guid id){
        if(!await LoadAsync(id))return NotFound();Input.Version=Receipt.Version;
        // The default amount is the remaining balance converted from cents. For example, total
        // 12345 and paid 2345 gives 100.00.
        Input.Amount = (decimal)(Receipt.TotalCents - Receipt.PaidCents) / 100m;
        return Page();}
    public async Task<IActionResult> OnPostAsync(Guid id){
        // A payment is only attempted when validation passes. The actor is an empty string when
        // the user has no name.
        if(ModelState.IsValid){try{await purchasing.PayAsync(id,Input.Version,Input.RequestId,Input.Amount,Input.Method,Input.Reference,User.Identity?.Name??"",Input.TransferProviderId);
            TempData["ToastSuccess"]="Pago registrado. El saldo del pedido se actualizó correctamente.";
            // When CreditPayment is set, the redirect goes to the credit detail page of the
            // receipt's purchase order rather than back to this receipt.
            if(CreditPayment){var order=await db.GoodsReceipts.Where(x=>x.Id==id).Select(x=>x.PurchaseOrderId).SingleAsync();
                return RedirectToPage("/CreditosProveedores/Detalle",new{id=order});}
            return RedirectToPage(new{id});}
        catch(InvalidOperationException ex){ModelState.AddModelError("",ex.Message);}catch(DbUpdateException){ModelState.AddModelError("","No se pudo registrar el pago. Recarga y revisa el historial antes de repetirlo; el saldo pudo haber cambiado.");}}
        // Reloads the display data after a failed post. Input keeps the values that were posted.
        if(!await LoadAsync(id))return NotFound();return Page();}
}
