/*
 * Shows one credit purchase order with its goods receipts and a sortable table of the supplier
 * payments made against those receipts. It also routes a request to pay part of the credit. An
 * order that is not fully received goes to the receiving page, and one with an open receipt goes
 * to the payment page for that receipt. When every receipt is already paid, the request comes back
 * to this page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.CreditosProveedores;

public class DetalleModel(PosDbContext db) : PageModel
{
    public PurchaseOrder Order { get; set; } = null!;
    public List<SupplierPayment> Payments { get; set; } = [];
    public TableState Table { get; set; } = null!;

    public async Task<IActionResult> OnGetAsync(int id)
    {
        // The order is looked up only among the orders that PurchasingService.CreditOrders
        // returns, so an id outside that set gives NotFound.
        var order = await PurchasingService.CreditOrders(db.PurchaseOrders.AsNoTracking())
            .Include(x => x.Receipts)
            .SingleOrDefaultAsync(x => x.Id == id);
        if (order == null) return NotFound();
        Order = order;
        Table = new TableState(Request, "date", ["date", "amount", "method", "reference", "actor"]);
        var query = db.SupplierPayments
            .AsNoTracking()
            .Include(x => x.Receipt)
            .Where(x => x.Receipt.PurchaseOrderId == id);
        // An unknown sort key, and the default "date", both fall through to CreatedUtc. ThenBy(Id)
        // keeps rows with equal keys in a fixed order.
        var ordered = (Table.Sort switch
        {
            "amount" => Table.Order(query, x => x.AmountCents),
            "method" => Table.Order(query, x => x.Method),
            "reference" => Table.Order(query, x => x.Reference),
            "actor" => Table.Order(query, x => x.Actor),
            _ => Table.Order(query, x => x.CreatedUtc)
        }).ThenBy(x => x.Id);
        Payments = await Table.LoadAsync(query, ordered);
        return Page();
    }

    public async Task<IActionResult> OnGetPartialAsync(int id)
    {
        var order = await PurchasingService.CreditOrders(db.PurchaseOrders.AsNoTracking()).SingleOrDefaultAsync(x => x.Id == id);
        if (order == null) return NotFound();
        // A payment needs every item received first, so a partly received order is sent to the
        // receiving page with the creditPayment flag.
        if (!order.FullyReceived)
            return RedirectToPage("/Pedidos/Recibir", new { id, creditPayment = true });
        // Picks the open receipt with the earliest due date, breaking ties by Id. For example,
        // receipts 7 and 5 due on the same day resolve to 5.
        var receipt = await db.GoodsReceipts.AsNoTracking()
            .Where(x => x.PurchaseOrderId == id && x.PaidCents < x.TotalCents)
            .OrderBy(x => x.DueDate).ThenBy(x => x.Id).FirstOrDefaultAsync();
        // With no open receipt left there is nothing to pay, so the request returns to this detail
        // page.
        return receipt is null
            ? RedirectToPage(new { id })
            : RedirectToPage("/PagosProveedores/Pagar", new { id = receipt.Id, creditPayment = true });
    }
}
