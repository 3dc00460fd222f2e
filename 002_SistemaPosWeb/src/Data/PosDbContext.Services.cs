/*
 * Maps the point-of-sale context's sale settings, service catalogue, complements, appointments and
 * veterinary patients to their tables through EF Core's fluent API. The two private configure
 * methods take effect only if they are called while the model is being built. Every entity here
 * gets the same tenant query filter, a foreign key to Tenant that blocks tenant deletion, and
 * optimistic concurrency on both TenantId and Version.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    private void ConfigureSaleSettings(ModelBuilder model)
    {
        // One settings row per tenant: the primary key is TenantId itself, which is never
        // generated, so the caller must supply it.
        var e = model.Entity<SaleSettings>();
        e.HasKey(x => x.TenantId);
        e.Property(x => x.TenantId).ValueGeneratedNever().IsConcurrencyToken();
        // Rows are returned only when CurrentTenantId is not Guid.Empty and equals the row's
        // TenantId. The filter reads the context's current value on each query, not the value it
        // had when the model was built.
        e.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Both Version and TenantId are concurrency tokens, so an update or delete also matches
        // their original values. If either has changed in the database, SaveChanges throws
        // DbUpdateConcurrencyException.
        e.Property(x => x.Version).IsConcurrencyToken();
        // This is a one-to-one link to Tenant on the same key. Because of Restrict, a tenant that
        // still has settings cannot be deleted.
        e.HasOne<Tenant>().WithOne().HasForeignKey<SaleSettings>(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        e.ToTable(t =>
        {
            // Delivery base is stored in cents, capped at 1,000,000,000 cents (10,000,000.00).
            // Negative values are rejected by the database.
            t.HasCheckConstraint("CK_SaleSettings_Delivery", "DeliveryBaseCents >= 0 AND DeliveryBaseCents <= 1000000000");
            // VAT is stored in basis points: 1600 means 16%, and the upper bound 10000 means 100%.
            t.HasCheckConstraint("CK_SaleSettings_Vat", "VatBasisPoints >= 0 AND VatBasisPoints <= 10000");
        });
    }

    /// <summary>
    /// Each access calls Set&lt;T&gt;(), so these are thin views over the context's shared set for
    /// that entity.
    /// </summary>
    public DbSet<ServiceOffering> ServiceOfferings => Set<ServiceOffering>();
    public DbSet<ServiceAppointment> ServiceAppointments => Set<ServiceAppointment>();
    public DbSet<ServiceComplement> ServiceComplements => Set<ServiceComplement>();
    public DbSet<VeterinaryPatient> VeterinaryPatients => Set<VeterinaryPatient>();

    private void ConfigureServices(ModelBuilder model)
    {
        var o = model.Entity<ServiceOffering>();
        o.ToTable("ServiciosNegocio");
        o.HasKey(x => x.Id);
        o.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Service names are unique per tenant only, so two tenants may both offer a service with
        // the same name.
        o.HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
        o.Property(x => x.Name).HasMaxLength(120).IsRequired();
        o.Property(x => x.Category).HasMaxLength(80).IsRequired();
        o.Property(x => x.PhotoFileName).HasColumnName("FotoArchivo").HasMaxLength(80);
        o.Property(x => x.BarberCommissionMode).HasMaxLength(16).IsRequired();
        o.Property(x => x.BusinessCommissionMode).HasMaxLength(16).IsRequired();
        o.Property(x => x.TenantId).IsConcurrencyToken();
        o.Property(x => x.Version).IsConcurrencyToken();
        o.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        var a = model.Entity<ServiceAppointment>();
        a.ToTable("CitasServicios");
        a.HasKey(x => x.Id);
        // Properties are renamed to Spanish column names, so raw SQL and migrations must use those
        // names, not the property names.
        a.Property(x => x.TenantId).HasColumnName("TiendaId");
        a.Property(x => x.CustomerId).HasColumnName("ClienteId");
        a.Property(x => x.VeterinaryPatientId).HasColumnName("PacienteVeterinariaId");
        a.Property(x => x.ServiceId).HasColumnName("ServicioId");
        a.Property(x => x.ServiceIdsJson).HasColumnName("ServiciosJson").IsRequired();
        a.Property(x => x.ProfessionalId).HasColumnName("ProfesionalId");
        a.Property(x => x.ChairId).HasColumnName("SillaId");
        a.Property(x => x.ComplementServiceIdsJson).HasColumnName("ComplementosServicioJson");
        a.Property(x => x.StartsUtc).HasColumnName("InicioUtc");
        a.Property(x => x.Status).HasColumnName("Estado");
        a.Property(x => x.Notes).HasColumnName("Observaciones").HasMaxLength(500);
        a.Property(x => x.ClinicalHistory).HasColumnName("HistoriaClinica").HasMaxLength(4000);
        a.Property(x => x.Diagnosis).HasColumnName("Diagnostico").HasMaxLength(2000);
        a.Property(x => x.Recommendations).HasColumnName("Recomendaciones").HasMaxLength(2000);
        a.Property(x => x.FollowUp).HasColumnName("Seguimiento").HasMaxLength(2000);
        a.Property(x => x.CreatedUtc).HasColumnName("CreadoUtc");
        a.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // This is a second configuration call on Status. EF combines it with the column-name
        // mapping above, so Status ends up required and limited to 30 characters.
        a.Property(x => x.Status).HasMaxLength(30).IsRequired();
        a.Property(x => x.TenantId).IsConcurrencyToken();
        a.Property(x => x.Version).IsConcurrencyToken();
        a.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        var c = model.Entity<ServiceComplement>();
        c.ToTable("ComplementosServicios");
        c.HasKey(x => x.Id);
        c.Property(x => x.TenantId).HasColumnName("TiendaId");
        c.Property(x => x.Name).HasColumnName("Nombre");
        c.Property(x => x.PriceCents).HasColumnName("PrecioCentavos");
        c.Property(x => x.ProfessionalCommissionMode).HasColumnName("ModoComisionProfesional").HasMaxLength(16).IsRequired();
        c.Property(x => x.ProfessionalCommissionValue).HasColumnName("ValorComisionProfesional");
        c.Property(x => x.BusinessCommissionMode).HasColumnName("ModoComisionNegocio").HasMaxLength(16).IsRequired();
        c.Property(x => x.BusinessCommissionValue).HasColumnName("ValorComisionNegocio");
        c.Property(x => x.Active).HasColumnName("Activo");
        c.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The (TenantId, Name) index is unique, so inserting a duplicate complement name within
        // one tenant fails in the database, not in this mapping.
        c.HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
        c.Property(x => x.Name).HasMaxLength(120).IsRequired();
        c.Property(x => x.TenantId).IsConcurrencyToken();
        c.Property(x => x.Version).IsConcurrencyToken();
        c.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        var p = model.Entity<VeterinaryPatient>();
        p.ToTable("PacientesVeterinaria");
        p.HasKey(x => x.Id);
        p.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        p.Property(x => x.TenantId).HasColumnName("TiendaId").IsConcurrencyToken();
        p.Property(x => x.CustomerId).HasColumnName("ClienteId");
        p.Property(x => x.Name).HasColumnName("Nombre").HasMaxLength(120).IsRequired();
        p.Property(x => x.Species).HasColumnName("Especie").HasMaxLength(40).IsRequired();
        p.Property(x => x.Breed).HasColumnName("Raza").HasMaxLength(80);
        p.Property(x => x.Sex).HasColumnName("Sexo").HasMaxLength(20);
        p.Property(x => x.BirthDate).HasColumnName("FechaNacimiento");
        p.Property(x => x.Notes).HasColumnName("Observaciones").HasMaxLength(500);
        p.Property(x => x.Active).HasColumnName("Activo");
        p.Property(x => x.CreatedUtc).HasColumnName("CreadoUtc");
        p.Property(x => x.Version).IsConcurrencyToken();
        // This is a non-unique composite index, so one customer may have many patients within a
        // tenant.
        p.HasIndex(x => new { x.TenantId, x.CustomerId });
        p.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
    }
    /// <summary>
    /// This file configures nothing for WarrantyCase, so no tenant query filter is applied to it
    /// here.
    /// </summary>
    public DbSet<WarrantyCase> WarrantyCases => Set<WarrantyCase>();
}
