/*
 * Maps warranty cases and warranty invoices into the EF Core model and exposes sets for warranty
 * invoices and preorder settlements. Both configuration methods limit queries to the current
 * tenant and link related rows through composite (TenantId, Id) keys, so a foreign key can only
 * match a row with the same TenantId. Every relationship set up here restricts deleting the
 * referenced row instead of cascading.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    private void ConfigureWarranties(ModelBuilder model)
    {
        var modelSetup = model.Entity<WarrantyCase>();
        // Rows are visible only when their TenantId equals CurrentTenantId, and when
        // CurrentTenantId is Guid.Empty every query returns nothing instead of all tenants' rows.
        modelSetup.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // This (TenantId, Id) key is the principal key that InventoryMovement and WarrantyInvoice
        // point to, which ties their composite foreign keys to the same tenant.
        modelSetup.HasAlternateKey(x => new { x.TenantId, x.Id });
        // TenantId and Version are both concurrency tokens, so an update checks their loaded
        // values and fails with a concurrency exception if either changed in the database.
        modelSetup.Property(x => x.TenantId).IsConcurrencyToken();
        modelSetup.Property(x => x.Version).IsConcurrencyToken();
        modelSetup.Property(x => x.PartyName).HasMaxLength(100);
        modelSetup.Property(x => x.Reference).HasMaxLength(100);
        modelSetup.Property(x => x.Note).HasMaxLength(250);
        modelSetup.Property(x => x.Resolution).HasMaxLength(250);
        modelSetup.Property(x => x.Actor).HasMaxLength(80);
        modelSetup.HasIndex(x => new { x.TenantId, x.CreatedUtc });
        modelSetup.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        // The composite key (TenantId, SupplierId) can only match a supplier in the case's own
        // tenant.
        modelSetup.HasOne<Supplier>().WithMany().HasForeignKey(x => new { x.TenantId, x.SupplierId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        model.Entity<InventoryMovement>().Property(x => x.SupplierName).HasMaxLength(100);
        model.Entity<InventoryMovement>().Property(x => x.SupplierReference).HasMaxLength(100);
        model.Entity<InventoryMovement>().HasOne<Supplier>().WithMany().HasForeignKey(x => new { x.TenantId, x.SupplierId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        modelSetup.HasOne(x => x.Product).WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The database rejects any quantity outside 1 to 1000000, so a quantity of 0 or of 1000001
        // fails on save.
        modelSetup.ToTable(table => table.HasCheckConstraint("CK_WarrantyCase_Quantity", "Quantity > 0 AND Quantity <= 1000000"));
        model.Entity<InventoryMovement>().HasOne<WarrantyCase>().WithMany().HasForeignKey(x => new { x.TenantId, x.WarrantyCaseId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
    }

    public DbSet<WarrantyInvoice> WarrantyInvoices => Set<WarrantyInvoice>();

    private void ConfigureWarrantyInvoices(ModelBuilder model)
    {
        var modelSetup = model.Entity<WarrantyInvoice>();
        modelSetup.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        modelSetup.Property(x => x.TenantId).IsConcurrencyToken();
        // These two unique indexes allow at most one invoice per warranty case and at most one per
        // inventory movement within a tenant.
        modelSetup.HasIndex(x => new { x.TenantId, x.WarrantyCaseId }).IsUnique();
        modelSetup.HasIndex(x => new { x.TenantId, x.MovementId }).IsUnique();
        modelSetup.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        modelSetup.HasOne<WarrantyCase>().WithMany().HasForeignKey(x => new { x.TenantId, x.WarrantyCaseId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The invoice relation below needs this (TenantId, Id) key on InventoryMovement as its
        // principal key.
        model.Entity<InventoryMovement>().HasAlternateKey(x => new { x.TenantId, x.Id });
        modelSetup.HasOne<InventoryMovement>().WithMany().HasForeignKey(x => new { x.TenantId, x.MovementId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        modelSetup.HasOne<Product>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        modelSetup.HasOne<Customer>().WithMany().HasForeignKey(x => new { x.TenantId, x.CustomerId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        modelSetup.HasOne<Sale>().WithMany().HasForeignKey(x => new { x.TenantId, x.SaleId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        modelSetup.Property(x => x.StoreName).HasMaxLength(100);
        modelSetup.Property(x => x.CustomerName).HasMaxLength(100);
        modelSetup.Property(x => x.CustomerDocument).HasMaxLength(30);
        modelSetup.Property(x => x.CustomerPhone).HasMaxLength(30);
        modelSetup.Property(x => x.SaleReference).HasMaxLength(100);
        modelSetup.Property(x => x.Actor).HasMaxLength(80);
        modelSetup.Property(x => x.Note).HasMaxLength(250);
        // The stock columns must agree with the quantity: with StockBefore 10 and Quantity 3,
        // StockAfter has to be 7, and StockAfter can never go below zero.
        modelSetup.ToTable(table => table.HasCheckConstraint("CK_WarrantyInvoice_Stock", "Quantity > 0 AND StockAfter >= 0 AND StockBefore - StockAfter = Quantity"));
    }
    /// <summary>
    /// These preorder settlement sets get no configuration in this method.
    /// </summary>
    public DbSet<PreorderSettlement> PreorderSettlements => Set<PreorderSettlement>();
    public DbSet<PreorderSettlementSource> PreorderSettlementSources => Set<PreorderSettlementSource>();
}
