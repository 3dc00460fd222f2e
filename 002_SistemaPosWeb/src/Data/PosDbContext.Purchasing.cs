/*
 * Configures the Entity Framework model for the purchasing area: suppliers, purchase orders and
 * their lines, goods receipts and their lines, and supplier payments. Every relationship among
 * them uses a composite key of TenantId plus Id, so a child row can only point at a parent of the
 * same tenant. Global query filters hide all of another tenant's rows. Check constraints keep
 * quantities and money amounts within range in the database itself.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    /// <summary>
    /// Uses the fluent API only. The composite principal keys below depend on the alternate keys
    /// that the loop further down declares.
    /// </summary>
    void ConfigurePurchasing(ModelBuilder model)
    {
        // Restrict means a goods receipt cannot be deleted while inventory movements still point
        // at it.
        model.Entity<InventoryMovement>()
            .HasOne<GoodsReceipt>()
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.GoodsReceiptId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // Each filter reads CurrentTenantId from the context instance running the query. When that
        // id is Guid.Empty, the filtered sets return no rows at all.
        model.Entity<Supplier>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<PurchaseOrder>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<PurchaseOrderLine>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<GoodsReceipt>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<GoodsReceiptLine>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<SupplierPayment>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // These are the six purchasing entities whose shared key setup is applied in one place.
        foreach (var entity in new[]{typeof(Supplier), typeof(PurchaseOrder), typeof(PurchaseOrderLine), typeof(GoodsReceipt), typeof(GoodsReceiptLine), typeof(SupplierPayment)})
        {
            // The (TenantId, Id) alternate key is what the tenant-scoped foreign keys below target
            // as their principal key.
            model.Entity(entity).HasAlternateKey("TenantId", "Id");
            // As a concurrency token, the original TenantId goes into the WHERE clause of each
            // update. A row whose tenant changed since it was loaded fails to save.
            model.Entity(entity).Property("TenantId").IsConcurrencyToken();
            // Each row must reference an existing Tenant, and a tenant cannot be deleted while
            // purchasing rows still refer to it.
            model.Entity(entity).HasOne(typeof(Tenant)).WithMany()
                .HasForeignKey("TenantId").OnDelete(DeleteBehavior.Restrict);
        }
        // Version is a concurrency token only on these three entities. Saving one whose stored
        // Version no longer matches the loaded value raises a concurrency exception.
        model.Entity<Supplier>().Property<Guid>(x => x.Version).IsConcurrencyToken();
        model.Entity<PurchaseOrder>().Property<Guid>(x => x.Version).IsConcurrencyToken();
        model.Entity<GoodsReceipt>().Property<Guid>(x => x.Version).IsConcurrencyToken();
        // Supplier documents are unique per tenant, so two tenants may register the same document.
        model.Entity<Supplier>().HasIndex(x => new { x.TenantId, x.Document }).IsUnique();
        model.Entity<Supplier>().Property(x => x.Name).HasMaxLength(100);
        model.Entity<Supplier>().Property(x => x.Document).HasMaxLength(30);
        model.Entity<Supplier>().Property(x => x.Contact).HasMaxLength(100);
        model.Entity<Supplier>().Property(x => x.Phone).HasMaxLength(30);
        model.Entity<Supplier>().Property(x => x.Email).HasMaxLength(120);
        model.Entity<Supplier>().Property(x => x.Address).HasMaxLength(200);
        // A second order with the same RequestId in the same tenant is rejected by this unique
        // index.
        model.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.RequestId }).IsUnique();
        model.Entity<GoodsReceipt>().HasIndex(x => new { x.TenantId, x.DueDate });
        model.Entity<SupplierPayment>().HasIndex(x => new { x.TenantId, x.GoodsReceiptId, x.CreatedUtc });
        model.Entity<PurchaseOrder>().Property(x => x.Note).HasMaxLength(250);
        // Restrict keeps a supplier from being deleted while any order references it.
        model.Entity<PurchaseOrder>()
            .HasOne(x => x.Supplier)
            .WithMany().HasForeignKey(x => new { x.TenantId, x.SupplierId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<PurchaseOrder>()
            .HasMany(x => x.Lines).WithOne()
            .HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<PurchaseOrderLine>()
            .HasOne<Product>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.ProductId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<GoodsReceipt>()
            .HasOne(x => x.Order)
            .WithMany(x => x.Receipts).HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<GoodsReceipt>()
            .HasMany(x => x.Lines).WithOne()
            .HasForeignKey(x => new { x.TenantId, x.GoodsReceiptId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<GoodsReceiptLine>()
            .HasOne<PurchaseOrderLine>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.PurchaseOrderLineId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<SupplierPayment>()
            .HasOne(x => x.Receipt).WithMany()
            .HasForeignKey(x => new { x.TenantId, x.GoodsReceiptId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<GoodsReceipt>().Property(x => x.Reference).HasMaxLength(100);
        model.Entity<SupplierPayment>().Property(x => x.Reference).HasMaxLength(100);
        model.Entity<SupplierPayment>().Property(x => x.Method).HasMaxLength(30);
        // A zero or negative payment amount is rejected by the database.
        model.Entity<SupplierPayment>().ToTable(t => t.HasCheckConstraint("CK_SupplierPayment_Amount", "AmountCents > 0"));
        // For example, with a total of 5000, a paid amount of 5000 passes and 5001 fails.
        model.Entity<GoodsReceipt>().ToTable(t => t.HasCheckConstraint("CK_GoodsReceipt_Balance", "TotalCents > 0 AND PaidCents >= 0 AND PaidCents <= TotalCents"));
        // For example, with a quantity of 10, a received quantity of 12 is rejected, as is a unit
        // cost of 0.
        model.Entity<PurchaseOrderLine>().ToTable(t => t.HasCheckConstraint("CK_PurchaseOrderLine_Quantity", "Quantity > 0 AND ReceivedQuantity >= 0 AND ReceivedQuantity <= Quantity AND UnitCostCents > 0"));
        // This chain keeps paid ≤ received ≤ total. With a total of 10000 and 6000 received, at
        // most 6000 can be paid. The SQL names properties; MySqlModelMapping renames them there.
        model.Entity<PurchaseOrder>().ToTable(t => t.HasCheckConstraint("CK_PurchaseOrder_Balance", "TotalCents > 0 AND ReceivedCents >= 0 AND ReceivedCents <= TotalCents AND PaidCents >= 0 AND PaidCents <= ReceivedCents"));
        model.Entity<GoodsReceiptLine>().ToTable(t => t.HasCheckConstraint("CK_GoodsReceiptLine_Quantity", "Quantity > 0 AND UnitCostCents > 0"));
    }

    /// <summary>
    /// Set&lt;SaleSettings&gt;() is called each time this property is read. No tenant filter for
    /// SaleSettings is configured in this method.
    /// </summary>
    public DbSet<SaleSettings> SaleSettings => Set<SaleSettings>();
}
