/*
 * Tracks warranty cases for items a customer bought or a supplier handles, and writes a matching
 * inventory movement for every change. PurchasesAsync lists a customer's sale lines that still
 * have unclaimed units. ReceiveCustomerAsync uses those same rules to open a customer case.
 * ResolveAsync then moves a case through validation, restock, replacement, discard or return, and
 * adjusts product stock when needed. Both write methods work inside a transaction and reuse the
 * caller's request id as the id of the new rows. Repeating a request with the same data therefore
 * returns without writing again, and repeating it with different data is refused. ResolveAsync
 * also checks and renews the case's Version token.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

public sealed class WarrantyService(PosDbContext db)
{
    /// <summary>
    /// Trims the value and turns null into an empty string. It throws if the result is longer than
    /// max, or if required is set and the result is empty. For example, "  ok " with max 2 returns
    /// "ok".
    /// </summary>
    private static string Clean(string? value, int max, bool required = false)
    {
        var result = value?.Trim() ?? "";
        if (result.Length > max || (required && result.Length == 0))
            throw new InventoryException("Completa los datos de la garantía y respeta los límites de cada campo.");
        return result;
    }

    /// <summary>
    /// Available is the line quantity minus the units already claimed in customer cases for that
    /// line. A line of 5 with cases of 2 and 1 shows 2 available, and a fully claimed line is
    /// dropped. Filtering and sorting (newest sale first, then line id) run in the database. Only
    /// the final record projection runs in memory.
    /// </summary>
    public async Task<List<WarrantyPurchase>> PurchasesAsync(int customerId) =>
        (await (from line in db.SaleLines.AsNoTracking()
         join sale in db.Sales.AsNoTracking() on line.SaleId equals sale.Id
         where sale.CustomerId == customerId
         select new
         {
             line.Id, line.SaleId, line.ProductName, line.ProductCode, sale.CreatedUtc,
             Available = line.Quantity - (db.WarrantyCases
                 .Where(w => w.Source == "Cliente" && w.SaleLineId == line.Id)
                 .Sum(w => (int?)w.Quantity) ?? 0)
         })
        .Where(x => x.Available > 0)
        .OrderByDescending(x => x.CreatedUtc)
        .ThenBy(x => x.Id)
        .ToListAsync())
        .Select(x => new WarrantyPurchase(x.Id, x.SaleId, x.ProductName, x.ProductCode, x.Available, x.CreatedUtc))
        .ToList();

    public async Task ReceiveCustomerAsync(
        Guid requestId, int customerId, int lineId, int quantity, string? note, string actor)
    {
        // Quantity must lie between 1 and 1,000,000, and the request id is required because it
        // becomes the id of both new rows.
        if (requestId == Guid.Empty || quantity is < 1 or > 1_000_000)
            throw new InventoryException("Revisa la cantidad de unidades recibidas en garantía.");
        note = Clean(note, 250, true);
        actor = Clean(actor, 80);
        // The replay check, the availability check and the inserts share one transaction, so they
        // commit together.
        await using var tx = await db.Database.BeginTransactionAsync();
        var existing = await db.WarrantyCases.AsNoTracking().SingleOrDefaultAsync(x => x.Id == requestId);
        if (existing is not null)
        {
            // A repeat counts as the same request only if customer, line, quantity and the cleaned
            // note all match; the actor is not compared. A match returns without writing anything.
            if (existing.Source != "Cliente" || existing.CustomerId != customerId ||
                existing.SaleLineId != lineId || existing.Quantity != quantity || existing.Note != note)
                throw new InventoryException("Esta solicitud ya se utilizó. Recarga el formulario.");
            return;
        }
        var customer = await db.Customers.SingleOrDefaultAsync(x => x.Id == customerId)
            ?? throw new InventoryException("Selecciona un cliente de tu tienda.");
        var line = await db.SaleLines.SingleOrDefaultAsync(x => x.Id == lineId)
            ?? throw new InventoryException("Selecciona una compra del cliente.");
        // The sale line must come from a sale of this customer, not just exist.
        if (!await db.Sales.AnyAsync(x => x.Id == line.SaleId && x.CustomerId == customerId))
            throw new InventoryException("El producto de esa venta no pertenece al cliente seleccionado.");
        // Summed as long, so many large cases cannot overflow. For example, a line of 4 with 3
        // received rejects a request for 2, because 2 is more than the 1 unit left.
        var received = await db.WarrantyCases
            .Where(x => x.Source == "Cliente" && x.SaleLineId == lineId)
            .SumAsync(x => (long?)x.Quantity) ?? 0;
        if (quantity > line.Quantity - received)
            throw new InventoryException("La cantidad supera las unidades compradas que aún no se han registrado en garantía.");
        var product = await db.Products.SingleAsync(x => x.Id == line.ProductId);
        // The line is tracked, so its new Version is saved along with the case.
        line.Version = Guid.NewGuid();
        var warranty = new WarrantyCase
        {
            Id = requestId,
            TenantId = db.CurrentTenantId,
            ProductId = product.Id,
            Quantity = quantity,
            PartyName = customer.Name,
            CustomerId = customerId,
            SaleLineId = lineId,
            Reference = $"Venta #{line.SaleId}",
            Note = note,
            Actor = actor,
            Source = "Cliente"
        };
        db.WarrantyCases.Add(warranty);
        // The movement shares the request id and leaves sellable stock unchanged: its delta is 0
        // and StockAfter is the current stock. The warranty fields record the units now held in
        // warranty.
        db.InventoryMovements.Add(new InventoryMovement
        {
            Id = requestId,
            TenantId = db.CurrentTenantId,
            Product = product,
            ProductName = product.Name,
            ProductCode = product.Code,
            Kind = "Garantía cliente",
            QuantityDelta = 0,
            StockAfter = product.Stock,
            WarrantyCaseId = warranty.Id,
            SaleId = line.SaleId,
            WarrantyQuantityDelta = quantity,
            WarrantyStockAfter = quantity,
            Note = note,
            Actor = actor
        });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Applies one action to a case. It returns the id of the invoice created for a customer
    /// replacement, or null when no invoice is made.
    /// </summary>
    public async Task<int?> ResolveAsync(
        Guid id, Guid version, Guid requestId, string action, string? note, string actor)
    {
        if (requestId == Guid.Empty) throw new InventoryException("Recarga el formulario de gestión.");
        note = Clean(note, 250, true);
        actor = Clean(actor, 80);
        await using var tx = await db.Database.BeginTransactionAsync();
        var warranty = await db.WarrantyCases.Include(x => x.Product).SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new InventoryException("No se encontró la garantía.");
        var fromClient = warranty.Source == "Cliente";
        // The action is mapped to a movement kind before the replay check, so a replay must also
        // match the kind. An unknown action fails before any movement lookup.
        var movementKind = action switch
        {
            "Reponer" => fromClient ? "Reposición cliente" : "Reposición proveedor",
            "Cerrar" => "Cierre garantía",
            "Validar" => "Validación garantía",
            "Rechazar" => "Rechazo garantía",
            "Reintegrar" => "Reintegro garantía",
            "Descartar" => "Baja garantía",
            "Devolver" => "Devolución garantía cliente",
            _ => throw new InventoryException("Selecciona una acción válida.")
        };
        // A movement with this request id means the request already ran. If the case, note and
        // kind match, it returns that run's invoice id, or null, without any further checks.
        var existing = await db.InventoryMovements.AsNoTracking().SingleOrDefaultAsync(x => x.Id == requestId);
        if (existing is not null)
        {
            if (existing.WarrantyCaseId != id || existing.Note != note || existing.Kind != movementKind)
                throw new InventoryException("Esta solicitud ya se utilizó con otros datos.");
            var savedInvoice = await db.WarrantyInvoices.AsNoTracking()
                .Where(x => x.MovementId == requestId)
                .Select(x => (int?)x.Id)
                .SingleOrDefaultAsync();
            return savedInvoice;
        }
        // The version is checked only after the replay path, so a repeated request still succeeds
        // once its version is stale.
        if (warranty.Version != version)
            throw new InventoryException("La garantía cambió. Recarga antes de continuar.");
        var product = warranty.Product;
        var stockBefore = product.Stock;
        var stockDelta = 0;
        var savedWarrantyDelta = 0;
        if (fromClient)
        {
            if (warranty.InventoryState != "En garantía")
                throw new InventoryException("El artículo ya salió del inventario de garantías.");
            // A case already in state Repuesta gets its replacement flag set, which makes the
            // Reponer branch below refuse it.
            if (warranty.State == "Repuesta") warranty.ReplacementDelivered = true;
            switch (action)
            {
                case "Validar" or "Rechazar":
                    // Validation runs once, from Pendiente: Validar leads to Aprobada/Validada,
                    // and Rechazar leads to Rechazada/Rechazada.
                    if (warranty.ValidationState != "Pendiente")
                        throw new InventoryException("La garantía ya fue validada.");
                    warranty.ValidationState = action == "Validar"
                        ? "Aprobada" : "Rechazada";
                    warranty.State = action == "Validar" ? "Validada" : "Rechazada";
                    break;
                case "Reintegrar":
                    if (warranty.ValidationState != "Aprobada")
                        throw new InventoryException("Primero valida y aprueba el artículo antes de ingresarlo a ventas.");
                    // For example, with a quantity of 3 and stock of 10, a tracked product goes to
                    // 13. The warranty holding drops by 3 either way.
                    stockDelta = product.TrackStock ? warranty.Quantity : 0;
                    savedWarrantyDelta = -warranty.Quantity;
                    warranty.InventoryState = "Reintegrado";
                    warranty.State = "Reintegrada";
                    break;
                case "Reponer":
                    if (warranty.ValidationState != "Aprobada" || warranty.ReplacementDelivered)
                        throw new InventoryException("Primero aprueba la garantía y verifica que no se haya entregado un reemplazo.");
                    if (!product.TrackStock)
                        throw new InventoryException("Activa el control de inventario del producto antes de entregar el reemplazo.");
                    // Replacement units leave sellable stock. With stock 2 and quantity 3 the
                    // result would be -1, which the range check below refuses.
                    stockDelta = -warranty.Quantity;
                    warranty.ReplacementDelivered = true;
                    warranty.State = "Repuesta";
                    break;
                case "Descartar":
                    if (warranty.ValidationState != "Rechazada")
                        throw new InventoryException("Primero rechaza el artículo para registrar su baja de garantías.");
                    warranty.InventoryState = "Retirado";
                    savedWarrantyDelta = -warranty.Quantity;
                    warranty.State = "Cerrada";
                    break;
                // Returning the item to the customer needs no prior validation and empties the
                // warranty holding.
                case "Devolver":
                    warranty.InventoryState = "Devuelto al cliente";
                    savedWarrantyDelta = -warranty.Quantity;
                    warranty.State = "Cerrada";
                    break;
                // Cerrar and any other action not handled above are refused for customer cases.
                default:
                    throw new InventoryException("Gestiona la validación y el destino del artículo desde Inventario de garantías.");
            }
        }
        else
        {
            // Supplier cases act only once, from Pendiente, and only with Reponer or Cerrar.
            // Reponer adds the units to tracked stock.
            if (warranty.State != "Pendiente" ||
                (action is not "Reponer" and not "Cerrar"))
                throw new InventoryException("La garantía del proveedor ya fue resuelta o la acción no corresponde.");
            stockDelta = action == "Reponer" && product.TrackStock ? warranty.Quantity : 0;
            warranty.State = action == "Reponer" ? "Repuesta" : "Cerrada";
        }
        // Long arithmetic keeps the new stock within 0 to 1,000,000 without int overflow.
        if ((long)product.Stock + stockDelta < 0)
            throw new InventoryException($"Solo hay {product.Stock} unidades para entregar el reemplazo.");
        if ((long)product.Stock + stockDelta > 1_000_000)
            throw new InventoryException("El reintegro supera el límite de 1.000.000 de unidades.");
        // The product and its Version change only when stock actually moves.
        if (stockDelta != 0)
        {
            product.Stock += stockDelta;
            product.Version = Guid.NewGuid();
        }
        warranty.Resolution = note;
        warranty.ResolvedUtc = DateTime.UtcNow;
        warranty.Version = Guid.NewGuid();
        // For customer cases, WarrantyStockAfter is the case quantity while it is still held and 0
        // once the case leaves. For supplier cases it is null, and only supplier cases copy the
        // supplier name and reference.
        db.InventoryMovements.Add(new InventoryMovement
        {
            Id = requestId,
            TenantId = db.CurrentTenantId,
            Product = product,
            ProductName = product.Name,
            ProductCode = product.Code,
            Kind = movementKind,
            QuantityDelta = stockDelta,
            StockAfter = product.Stock,
            Note = note,
            Actor = actor,
            WarrantyCaseId = warranty.Id,
            WarrantyQuantityDelta = savedWarrantyDelta,
            WarrantyStockAfter = fromClient ? warranty.InventoryState == "En garantía" ? warranty.Quantity : 0 : null,
            SupplierId = warranty.SupplierId,
            SupplierName = fromClient ? null : warranty.PartyName,
            SupplierReference = fromClient ? null : warranty.Reference
        });
        WarrantyInvoice? invoice = null;
        // A customer replacement also records an invoice with store, customer, product and stock
        // before and after. If the customer cannot be found, the document and phone fields are
        // left empty.
        if (fromClient && action == "Reponer")
        {
            var store = await db.Tenants.AsNoTracking().SingleAsync(x => x.Id == db.CurrentTenantId);
            var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == warranty.CustomerId);
            // The sale id is found through the case's sale line when one is linked; otherwise it
            // is null.
            var saleId = warranty.SaleLineId is null ? (int?)null : await db.SaleLines.AsNoTracking()
                .Where(x => x.Id == warranty.SaleLineId).Select(x => (int?)x.SaleId).SingleOrDefaultAsync();
            invoice = new WarrantyInvoice
            {
                TenantId = db.CurrentTenantId, WarrantyCaseId = warranty.Id, MovementId = requestId,
                ProductId = product.Id, CustomerId = warranty.CustomerId, SaleId = saleId,
                StoreName = store.Name, CustomerName = warranty.PartyName,
                CustomerDocument = customer?.Document ?? "", CustomerPhone = customer?.Phone ?? "",
                ProductName = product.Name, ProductCode = product.Code, SaleReference = warranty.Reference,
                Quantity = warranty.Quantity, StockBefore = stockBefore, StockAfter = product.Stock,
                Actor = actor, Note = note
            };
            db.WarrantyInvoices.Add(invoice);
        }
        // The invoice id is read after saving, so a new invoice comes back with its stored id.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return invoice?.Id;
    }
}
