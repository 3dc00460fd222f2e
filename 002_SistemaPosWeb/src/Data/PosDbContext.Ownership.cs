using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    private ClaimsPrincipal? ActorPrincipal => auditoriaAcciones?.Http?.User;
    private string ActorNombre => Truncate(ActorPrincipal?.Identity?.Name, 120);
    private string ActorUsuario => Truncate(ActorPrincipal?.FindFirstValue(ClaimTypes.NameIdentifier), 80);
    private string ActorOrigen => Truncate(auditoriaAcciones?.Source, 30);
    private string ActorDispositivo => Truncate(auditoriaAcciones?.Device, 120);

    /// <summary>
    /// Rows of one tenant can only be written while that tenant is resolved: a new row without a
    /// tenant takes the current one, and a row of another tenant is refused. With no tenant
    /// resolved (platform pages) or while a new site is provisioned, rows keep the tenant they carry.
    /// </summary>
    private void EnforceOwnership()
    {
        if (CurrentTenantId == Guid.Empty || tenantContext?.IsProvisioningSite == true) return;
        foreach (var entry in ChangeTracker.Entries<ITenantOwned>())
        {
            if (entry.State == EntityState.Added && entry.Entity.TenantId == Guid.Empty)
                entry.Entity.TenantId = CurrentTenantId;
            else if (entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
                && (entry.Entity.TenantId != CurrentTenantId
                    || entry.State != EntityState.Added && entry.Property(x => x.TenantId).OriginalValue != CurrentTenantId))
                throw new InvalidOperationException("El registro pertenece a otra tienda.");
        }
    }

    /// <summary>
    /// Maps the delivery tables that DeliverySchema creates from the model: zones, couriers, jobs
    /// with their events and notifications, courier days and courier payments.
    /// </summary>
    private void ConfigureDeliveries(ModelBuilder model)
    {
        void Owned<T>(string table) where T : class, ITenantOwned =>
            model.Entity<T>().ToTable(table).HasQueryFilter(x => EF.Property<Guid>(x, "TenantId") == CurrentTenantId && CurrentTenantId != Guid.Empty);
        Owned<DeliveryZone>("ZonasDomicilio");
        Owned<Courier>("Repartidores");
        Owned<DeliveryJob>("Domicilios");
        Owned<DeliveryEvent>("SeguimientoDomicilios");
        Owned<DeliveryNotification>("NotificacionesDomicilios");
        Owned<CourierDay>("JornadasRepartidores");
        Owned<CourierPayment>("PagosRepartidores");
        model.Entity<DeliveryZone>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<DeliveryZone>().Property(x => x.Name).HasMaxLength(100);
        model.Entity<Courier>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<Courier>().Property(x => x.Name).HasMaxLength(120);
        model.Entity<Courier>().Property(x => x.PayKind).HasMaxLength(20);
        var job = model.Entity<DeliveryJob>();
        job.Property(x => x.Version).IsConcurrencyToken();
        job.Property(x => x.Address).HasMaxLength(250);
        job.Property(x => x.Status).HasMaxLength(30);
        job.Property(x => x.CollectionMode).HasMaxLength(20);
        job.Property(x => x.CollectionMethod).HasMaxLength(30);
        job.Property(x => x.ReceivedBy).HasMaxLength(120);
        job.Property(x => x.DeliveryObservation).HasMaxLength(250);
        job.Property(x => x.EvidenceUrl).HasMaxLength(500);
        job.Property(x => x.IssueType).HasMaxLength(40);
        job.Property(x => x.IssueNote).HasMaxLength(250);
        // A job belongs to one sale of its own tenant; a sale with a delivery cannot be deleted.
        job.HasOne(x => x.Sale).WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        job.HasMany(x => x.Events).WithOne()
            .HasForeignKey(x => x.DeliveryId)
            .OnDelete(DeleteBehavior.Cascade);
        model.Entity<DeliveryEvent>().Property(x => x.Actor).HasMaxLength(120);
        model.Entity<DeliveryNotification>().Property(x => x.RecipientKey).HasMaxLength(190);
        model.Entity<CourierDay>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<CourierPayment>().Property(x => x.Actor).HasMaxLength(120);
    }
}
