/*
 * Builds a supplier's purchase history for the mobile API. After a permission check and id
 * validation, it loads the supplier, its 50 newest purchase orders and its 50 most-purchased
 * products, and returns them with an outstanding balance.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Application;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> SupplierHistoryAsync(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        // A missing, non-numeric, zero or negative id is rejected with 422 before any query runs.
        if (!int.TryParse(query["id"], out var id) || id <= 0) throw new MobileError(422, "invalid_input", "Selecciona un proveedor válido.");
        var supplier = await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "supplier_not_found", "El proveedor no existe.");
        var purchases = await db.PurchaseOrders.AsNoTracking()
            .Where(x => x.SupplierId == id).OrderByDescending(x => x.CreatedUtc).Take(50)
            .Select(x => new { id = x.Id, created_at = Utc(x.CreatedUtc), credit = x.Credit, total_cents = x.TotalCents, received_cents = x.ReceivedCents, paid_cents = x.PaidCents, fully_received = x.FullyReceived, note = x.Note }).ToListAsync();
        // Quantities are summed over every order of this supplier, not just the 50 listed, and
        // rows with a different stored name or code count as separate items.
        var lines = await db.PurchaseOrderLines.AsNoTracking()
            .Where(x => db.PurchaseOrders.Any(o => o.Id == x.PurchaseOrderId && o.SupplierId == id))
            .GroupBy(x => new { x.ProductId, x.ProductName, x.ProductCode })
            .Select(g => new { product_id = g.Key.ProductId, name = g.Key.ProductName, code = g.Key.ProductCode, purchases = g.Sum(x => x.Quantity) })
            .OrderByDescending(x => x.purchases).Take(50).ToListAsync();
        // The balance covers only the loaded orders; for example, a total of 10000 with 4000 paid
        // adds 6000.
        return new
        {
            supplier = new { supplier.Id, supplier.Name, supplier.Document, supplier.Contact, supplier.Phone, supplier.Email, supplier.Address, supplier.CreditDays, supplier.Active, supplier.Version },
            purchases,
            purchased_items = lines,
            balance_due_cents = purchases.Sum(x => x.total_cents - x.paid_cents)
        };
    }
}
