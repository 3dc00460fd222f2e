using Microsoft.EntityFrameworkCore;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

/// <summary>
/// Contexto de EF. Cada query se aísla por tenant mediante query filters
/// que leen <see cref="CurrentTenantId"/>. Si el tenant es Guid.Empty no se devuelven filas,
/// evitando que una query sin tenant exponga la data de todos los locales.
/// </summary>
public partial class PosDbContext : DbContext
{
    /// <summary>
    /// Configura perfiles de clientes, programa de puntos y movimientos de puntos,
    /// con su filtro por tenant, claves, índices y relaciones.
    /// </summary>
    private void ConfigureCustomerLoyalty(ModelBuilder model)
    {
        // One profile per customer per shop.
        model.Entity<CustomerProfile>().ToTable("PerfilesClientes").HasKey(p => new { p.TenantId, p.CustomerId });
        model.Entity<CustomerProfile>().HasQueryFilter(p => p.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // EF adds Version to the WHERE of updates and deletes; if the stored value changed
        // meanwhile, SaveChanges throws DbUpdateConcurrencyException.
        model.Entity<CustomerProfile>().Property(p => p.Version).IsConcurrencyToken();
        model.Entity<CustomerProfile>().Property(p => p.Preferences).HasMaxLength(1000);
        model.Entity<CustomerProfile>().Property(p => p.Notes).HasMaxLength(2000);
        // The composite key ties a profile only to a customer of the same shop; deleting that
        // customer deletes the profile.
        model.Entity<CustomerProfile>().HasOne<Customer>().WithMany()
            .HasForeignKey(p => new { p.TenantId, p.CustomerId }).HasPrincipalKey(c => new { c.TenantId, c.Id })
            .OnDelete(DeleteBehavior.Cascade);

        // Keyed by TenantId alone, so each shop has at most one points program.
        model.Entity<LoyaltyProgram>().ToTable("ProgramasPuntos").HasKey(p => p.TenantId);
        model.Entity<LoyaltyProgram>().HasQueryFilter(p => p.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<LoyaltyProgram>().Property(p => p.Version).IsConcurrencyToken();
        model.Entity<LoyaltyProgram>().Property(p => p.Reward).HasMaxLength(200);
        model.Entity<LoyaltyProgram>().HasOne<Tenant>().WithMany()
            .HasForeignKey(p => p.TenantId).OnDelete(DeleteBehavior.Cascade);

        model.Entity<LoyaltyMovement>().ToTable("MovimientosPuntos").HasKey(p => p.Id);
        model.Entity<LoyaltyMovement>().HasQueryFilter(p => p.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<LoyaltyMovement>().Property(p => p.Detail).HasMaxLength(250);
        model.Entity<LoyaltyMovement>().Property(p => p.Actor).HasMaxLength(120);
        // Serves a customer's movement history ordered by date within one shop.
        model.Entity<LoyaltyMovement>().HasIndex(p => new { p.TenantId, p.CustomerId, p.CreatedUtc });
        // At most one movement per sale within a shop, so inserting a second movement for the same
        // sale fails on save.
        model.Entity<LoyaltyMovement>().HasIndex(p => new { p.TenantId, p.SaleId }).IsUnique();
        model.Entity<LoyaltyMovement>().HasOne<Customer>().WithMany()
            .HasForeignKey(p => new { p.TenantId, p.CustomerId }).HasPrincipalKey(c => new { c.TenantId, c.Id })
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a sale also deletes its point movements.
        model.Entity<LoyaltyMovement>().HasOne(p => p.Sale).WithMany()
            .HasForeignKey(p => new { p.TenantId, p.SaleId }).HasPrincipalKey(s => new { s.TenantId, s.Id })
            .OnDelete(DeleteBehavior.Cascade);
    }

    public DbSet<DeliveryZone> DeliveryZones => Set<DeliveryZone>();
    public DbSet<Courier> Couriers => Set<Courier>();
    public DbSet<DeliveryJob> DeliveryJobs => Set<DeliveryJob>();
    public DbSet<DeliveryEvent> DeliveryEvents => Set<DeliveryEvent>();
    public DbSet<CourierDay> CourierDays => Set<CourierDay>();
    public DbSet<CourierPayment> CourierPayments => Set<CourierPayment>();
}
