/*
 * EF Core model setup for customers, sale lines, warranty cases, payment settings, transfer
 * providers and promotions, plus save overrides. Tenant-owned entities get a query filter on
 * CurrentTenantId, so they return no rows when that id is Guid.Empty. Cross-entity links use
 * composite foreign keys of (TenantId, X) that point at (TenantId, Id) keys, so a row can only
 * reference a principal with the same TenantId. Each save runs ownership and history preparation
 * before writing, then clears pending history.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();

    private void ConfigureCustomers(ModelBuilder model)
    {
        var customer = model.Entity<Customer>();
        // Both conditions are required: when CurrentTenantId is Guid.Empty, no customer matches,
        // even rows whose TenantId is itself empty.
        customer.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The (TenantId, Id) alternate key serves as the principal key for the composite Sale and
        // WarrantyCase foreign keys below.
        customer.HasAlternateKey(x => new { x.TenantId, x.Id });
        // As a concurrency token, the original TenantId goes into the UPDATE/DELETE WHERE clause.
        // If the stored tenant differs, zero rows are affected and EF raises
        // DbUpdateConcurrencyException.
        customer.Property(x => x.TenantId).IsConcurrencyToken();
        customer.Property(x => x.Version).IsConcurrencyToken();
        customer.Property(x => x.Name).HasMaxLength(100);
        customer.Property(x => x.Document).HasMaxLength(30);
        customer.Property(x => x.Phone).HasMaxLength(30);
        // Document is unique only within a tenant, so two tenants may each have the same document
        // value.
        customer.HasIndex(x => new { x.TenantId, x.Document }).IsUnique();
        // Restrict blocks deleting a tenant while any customer still references it.
        customer.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<Sale>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<Sale>().Property(x => x.CustomerName).HasMaxLength(100);
        // Sale's CustomerId is paired with its own TenantId, so a sale cannot point at another
        // tenant's customer.
        model.Entity<Sale>().HasOne<Customer>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.CustomerId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);

        model.Entity<SaleLine>().ToTable("SaleLine");
        // Principal key for the WarrantyCase → SaleLine composite foreign key at the end of this
        // method.
        model.Entity<SaleLine>().HasAlternateKey(x => new { x.TenantId, x.Id });
        model.Entity<SaleLine>().Property(x => x.Version).IsConcurrencyToken();

        model.Entity<WarrantyCase>().HasOne<Customer>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.CustomerId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<WarrantyCase>().HasOne<SaleLine>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleLineId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // The database default applies when the inserted value is null. For example, a new case
        // with InventoryState unset is stored as "En garantía".
        model.Entity<WarrantyCase>().Property(x => x.InventoryState).HasMaxLength(30).HasDefaultValue("En garantía");
        model.Entity<WarrantyCase>().Property(x => x.ValidationState).HasMaxLength(30).HasDefaultValue("Pendiente");
    }

    public DbSet<PaymentMethodSetting> PaymentMethodSettings => Set<PaymentMethodSetting>();
    public DbSet<TransferProvider> TransferProviders => Set<TransferProvider>();

    private void ConfigurePaymentSettings(ModelBuilder model)
    {
        var paymentMethod = model.Entity<PaymentMethodSetting>();
        // Because the key is (TenantId, Code), the same Code can exist once in each tenant.
        paymentMethod.HasKey(x => new { x.TenantId, x.Code });
        paymentMethod.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        paymentMethod.Property(x => x.TenantId).IsConcurrencyToken();
        paymentMethod.Property(x => x.Version).IsConcurrencyToken();
        paymentMethod.Property(x => x.Code).HasMaxLength(40);
        paymentMethod.Property(x => x.Name).HasMaxLength(60);
        paymentMethod.Property(x => x.NormalizedName).HasMaxLength(120);
        paymentMethod.Property(x => x.Kind).HasMaxLength(20);
        paymentMethod.HasIndex(x => new { x.TenantId, x.NormalizedName }).IsUnique();
        paymentMethod.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        var provider = model.Entity<TransferProvider>();
        // Client-supplied GUID so sync can preserve the original id across branches.
        provider.HasKey(x => new { x.TenantId, x.Id });
        // Ids are never generated, so the caller must assign Id before adding a provider. An
        // unassigned Guid.Empty would be inserted as is.
        provider.Property(x => x.Id).ValueGeneratedNever();
        provider.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        provider.Property(x => x.TenantId).IsConcurrencyToken();
        provider.Property(x => x.Version).IsConcurrencyToken();
        provider.Property(x => x.Name).HasMaxLength(60);
        provider.Property(x => x.NormalizedName).HasMaxLength(120);
        provider.HasIndex(x => new { x.TenantId, x.NormalizedName }).IsUnique();
        provider.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        // These lengths match the sources they copy: Code is 40 and provider Name is 60, so a
        // copied value always fits.
        model.Entity<Sale>().Property(x => x.PaymentMethodCode).HasMaxLength(40);
        model.Entity<Sale>().Property(x => x.PaymentKind).HasMaxLength(20);
        model.Entity<Sale>().Property(x => x.TransferProviderName).HasMaxLength(60);
        model.Entity<SupplierPayment>().Property(x => x.PaymentMethodCode).HasMaxLength(40);
        model.Entity<SupplierPayment>().Property(x => x.TransferProviderName).HasMaxLength(60);
        model.Entity<SupplierPayment>().Property(x => x.Method).HasMaxLength(60);
    }

    public DbSet<Promotion> Promotions => Set<Promotion>();

    private void ConfigurePromotions(ModelBuilder model)
    {
        // Client-supplied GUID (assigned at creation) so sync can preserve the original id.
        var entity = model.Entity<Promotion>();
        entity.HasKey(x => new { x.TenantId, x.Id });
        entity.Property(x => x.Id).ValueGeneratedNever();
        entity.Property(x => x.TenantId).IsConcurrencyToken();
        entity.Property(x => x.Version).IsConcurrencyToken();
        entity.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        entity.Property(x => x.Name).HasMaxLength(100);
        entity.Property(x => x.Kind).HasMaxLength(20);
        entity.Property(x => x.Mode).HasMaxLength(20);
        // This index is not unique, so a product may have several promotions, active or not.
        entity.HasIndex(x => new { x.TenantId, x.ProductId, x.Active });
        entity.HasOne(x => x.Product).WithMany()
            .HasForeignKey(x => new { x.TenantId, x.ProductId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        entity.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        entity.ToTable(t =>
        {
            // The constraint SQL names properties; MySqlModelMapping renames them there.
            t.HasCheckConstraint("CK_Promotion_Kind", "Kind IN ('Oferta', 'Descuento')");
            // Limits depend on Mode. With Porcentaje, 10000 passes and 10001 fails. Monto and
            // Precio allow up to 1000000000. Any other Mode, or Value ≤ 0, fails.
            t.HasCheckConstraint("CK_Promotion_Value", "Value > 0 AND ((Mode = 'Porcentaje' AND Value <= 10000) OR (Mode IN ('Monto', 'Precio') AND Value <= 1000000000))");
            // A range is valid if either date is null or EndsOn is on or after StartsOn, so a
            // single-day promotion with equal dates passes.
            t.HasCheckConstraint("CK_Promotion_Dates", "StartsOn IS NULL OR EndsOn IS NULL OR EndsOn >= StartsOn");
        });

        var line = model.Entity<SaleLine>();
        // Lengths mirror Promotion's Name (100), Kind (20) and Mode (20), so a promotion's values
        // copied onto a line fit.
        line.Property(x => x.PromotionName).HasMaxLength(100);
        line.Property(x => x.PromotionKind).HasMaxLength(20);
        line.Property(x => x.PromotionMode).HasMaxLength(20);
    }

    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<GoodsReceipt> GoodsReceipts => Set<GoodsReceipt>();
    public DbSet<GoodsReceiptLine> GoodsReceiptLines => Set<GoodsReceiptLine>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();

    /// <summary>
    /// Ownership enforcement runs first, then history preparation, and only then the base save.
    /// pendingHistory is cleared only after the base save returns. If it throws, the pending
    /// entries remain.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        EnforceOwnership();
        PrepareActionHistory();
        var result = base.SaveChanges(acceptAllChangesOnSuccess);
        pendingHistory.Clear();
        return result;
    }

    /// <summary>
    /// Async counterpart with the same order of steps. The cancellation token reaches only the base
    /// save.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        EnforceOwnership();
        PrepareActionHistory();
        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        pendingHistory.Clear();
        return result;
    }
}
