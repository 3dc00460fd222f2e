using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

public sealed class InventoryException(string message) : Exception(message);

// How and only how stock changes. Every path updates the count and records a
// movement atomically in one transaction, renewing the product's version.
public sealed class InventoryService(PosDbContext db)
{
    /// <summary>
    /// These exact strings are stored as the movement Kind and compared on replay, so renaming one
    /// breaks matching for existing records.
    /// </summary>
    public static readonly string[] WithdrawalKinds =
        ["Daño", "Vencimiento", "Baja", "Devolución proveedor", "Garantía proveedor"];

    public static bool IsSupplierReturn(string kind) => kind is "Garantía proveedor" or "Devolución proveedor";

    public IQueryable<Product> WithdrawalProducts(string kind, int? supplierId)
    {
        var products = db.Products.AsNoTracking()
            .Where(p => p.TrackStock && p.Stock > 0);
        if (!IsSupplierReturn(kind)) return products;
        // With no supplier selected, the query is empty rather than listing every product.
        if (supplierId is null) return products.Where(p => false);

        var selectedId = supplierId.Value;
        // A product is returnable only if a purchase order of this supplier received at least one
        // unit of it.
        return products.Where(p => db.PurchaseOrderLines.Any(l =>
            l.ProductId == p.Id && l.ReceivedQuantity > 0 &&
            db.PurchaseOrders.Any(o => o.Id == l.PurchaseOrderId && o.SupplierId == selectedId)));
    }

    // Removal for a recorded reason: damage, expiry, write-off or supplier
    // return. Nothing is deleted; the record endures.
    public async Task WithdrawAsync(
        Guid requestId, int productId, int quantity, string kind, string note, string actor,
        int? supplierId = null, string? reference = null)
    {
        // Trimmed here, not only in the page, so every caller stores one form.
        note = note?.Trim() ?? "";
        // These checks run before the transaction, so invalid input never opens one.
        if (requestId == Guid.Empty || quantity is < 1 or > 1_000_000 ||
            !WithdrawalKinds.Contains(kind) || string.IsNullOrWhiteSpace(note) ||
            note.Length > 250 || actor.Length > 80)
        {
            throw new InventoryException("Revisa el producto, la cantidad, el tipo de salida y el motivo (máximo 250 caracteres).");
        }
        var document = reference?.Trim() ?? "";
        if (document.Length > 100)
            throw new InventoryException("La referencia no puede superar 100 caracteres.");

        await using var tx = await db.Database.BeginTransactionAsync();

        // An ack lost to a dropped connection can replay a request against a
        // concurrently-changed product, so an existing movement decides first: the
        // identity then means the recorded movement and cannot apply it a second time.
        var previous = await db.InventoryMovements.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == requestId);
        // On a replay, the stored movement decides and nothing is written again.
        if (previous is not null)
        {
            // The request identity can only retry the exact operation first accepted.
            // A changed quantity must not replace the matching saved movement.
            if (previous.Kind != kind || previous.ProductId != productId ||
                previous.QuantityDelta != -quantity || previous.Note != note)
                throw new InventoryException("Esta solicitud ya fue utilizada con otros datos. Recarga el formulario.");
            if (IsSupplierReturn(kind) &&
                (previous.SupplierId != supplierId || previous.SupplierReference != document))
                throw new InventoryException("Esta devolución ya fue registrada con otro proveedor. Recarga el formulario.");
            if (kind == "Garantía proveedor")
            {
                // A replayed warranty must match its saved case as well; the
                // purchases are not checked again.
                var prior = await db.WarrantyCases.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == previous.WarrantyCaseId);
                // A missing case is treated the same as different data.
                if (prior is null || prior.SupplierId != supplierId ||
                    prior.Reference != document)
                    throw new InventoryException("Esta garantía ya fue registrada con otros datos. Recarga el formulario.");
            }
            return;
        }

        var product = await db.Products.SingleOrDefaultAsync(p => p.Id == productId)
            ?? throw new InventoryException("El producto no está disponible en esta tienda.");
        if (!product.TrackStock)
            throw new InventoryException("Este producto no tiene control de existencias.");
        // Stock never goes below zero.
        if (product.Stock < quantity)
            throw new InventoryException($"Solo hay {product.Stock} unidades disponibles de {product.Name}.");

        // A warranty case lives at the supplier, so its name is taken from the
        // catalogue at the moment of the event: a later change must not
        // reassign a claim that is already open.
        Supplier? supplier = null;
        if (IsSupplierReturn(kind))
        {
            var raw = await db.Suppliers.SingleOrDefaultAsync(s => s.Id == supplierId)
                ?? throw new InventoryException("Selecciona un proveedor de tu tienda.");
            // The eligibility query is reused, so the product must also still track stock and have
            // units left.
            var returnableProducts = WithdrawalProducts(kind, raw.Id);
            if (!await returnableProducts.AnyAsync(p => p.Id == productId))
                throw new InventoryException("El producto no tiene entradas recibidas de este proveedor o ya no tiene existencias.");
            supplier = raw;
        }

        product.Stock -= quantity;
        // Every stock change renews Version.
        product.Version = Guid.NewGuid();

        WarrantyCase? claim = null;
        if (kind == "Garantía proveedor")
        {
            // The case shares the request identity as its Id, which lets a replay find it through
            // WarrantyCaseId.
            claim = new WarrantyCase
            {
                Id = requestId,
                TenantId = db.CurrentTenantId,
                ProductId = product.Id,
                Source = "Proveedor",
                Quantity = quantity,
                SupplierId = supplier!.Id,
                PartyName = supplier.Name,
                Reference = document,
                Note = note,
                Actor = actor,
            };
            db.WarrantyCases.Add(claim);
        }

        // Using the request identity as the Id is what lets the replay lookup find this movement.
        // Name and code are copied so the record reads as it was at the time of the event.
        db.InventoryMovements.Add(new InventoryMovement
        {
            Id = requestId,
            TenantId = db.CurrentTenantId,
            Product = product,
            ProductName = product.Name,
            ProductCode = product.Code,
            Kind = kind,
            QuantityDelta = -quantity,
            StockAfter = product.Stock,
            Note = note,
            Actor = actor,
            WarrantyCaseId = claim?.Id,
            SupplierId = supplier?.Id,
            SupplierName = supplier?.Name,
            SupplierReference = supplier is null ? null : document,
        });

        // Count, movement and case are committed together. If anything fails before commit,
        // disposing the transaction rolls all of it back.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    // Stock arriving outside a purchase order.
    public async Task ReceiveAsync(
        Guid requestId, int productId, int quantity, string note, string actor)
    {
        if (requestId == Guid.Empty || quantity is < 1 or > 1_000_000 || note.Length > 250)
            throw new InventoryException("Revisa la cantidad y el motivo de la entrada.");

        await using var tx = await db.Database.BeginTransactionAsync();

        // As in WithdrawAsync: existence decides, so a lost ack cannot count twice.
        var previous = await db.InventoryMovements.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == requestId);
        if (previous is not null)
        {
            // A replay is matched on kind, product and quantity.
            if (previous.Kind != "Entrada" || previous.ProductId != productId ||
                previous.QuantityDelta != quantity)
                throw new InventoryException("Esta solicitud ya fue utilizada. Recarga el formulario.");
            return;
        }

        var product = await db.Products.SingleOrDefaultAsync(p => p.Id == productId)
            ?? throw new InventoryException("El producto no está disponible en esta tienda.");
        if (!product.TrackStock)
            throw new InventoryException("Este producto se vende sin controlar existencias.");
        // Written as a subtraction so the sum is never formed. Stock may reach exactly 1,000,000:
        // with stock 999,990, adding 10 passes but adding 20 is rejected.
        if (product.Stock > 1_000_000 - quantity)
            throw new InventoryException("El saldo máximo es de 1.000.000 de unidades.");

        product.Stock += quantity;
        product.Version = Guid.NewGuid();
        db.InventoryMovements.Add(new InventoryMovement
        {
            Id = requestId,
            TenantId = db.CurrentTenantId,
            Product = product,
            ProductName = product.Name,
            ProductCode = product.Code,
            Kind = "Entrada",
            QuantityDelta = quantity,
            StockAfter = product.Stock,
            Note = note.Trim(),
            Actor = actor,
        });

        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
