/*
 * Maps the tenant-scoped settlement, notification and tip tables onto the EF Core model, and
 * records action-history entries. Each entity gets a query filter that limits rows to the current
 * tenant. Child rows point at parents through composite foreign keys that include TenantId, so a
 * child and its parent always share a tenant. The audit helper cuts text to column-sized lengths
 * before queuing an entry for saving.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using SistemaPos.Web.Domain;
using System.Linq.Expressions;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    private void ConfigurePreorderSettlements(ModelBuilder model)
    {
        var settlement = model.Entity<PreorderSettlement>();
        settlement.ToTable("LiquidacionesPreventa").HasKey(x => x.Id);
        // EF Core reads CurrentTenantId from the context instance each time a query runs, so one
        // compiled filter serves every tenant.
        settlement.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        settlement.Property(x => x.UserKey).HasMaxLength(190);
        settlement.Property(x => x.Actor).HasMaxLength(190);
        settlement.Property(x => x.Note).HasMaxLength(250);
        settlement.Property(x => x.RequestHash).HasMaxLength(64);
        settlement.HasIndex(x => new { x.TenantId, x.UserKey, x.Day });
        // The (TenantId, Id) alternate key exists so dependents can reference it with a
        // tenant-including foreign key, as the source mapping below does.
        settlement.HasAlternateKey(x => new { x.TenantId, x.Id });
        var sources = model.Entity<PreorderSettlementSource>();
        sources.ToTable("FuentesLiquidacionPreventa").HasKey(x => x.Id);
        sources.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        sources.Property(x => x.SourceKey).HasMaxLength(80);
        // Unique per tenant, so the same SourceKey cannot be recorded twice; a second insert fails
        // at the database.
        sources.HasIndex(x => new { x.TenantId, x.SourceKey }).IsUnique();
        sources.HasIndex(x => new { x.TenantId, x.CreditPaymentId });
        sources.HasOne<PreorderSettlement>()
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SettlementId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
    }

    private void ConfigureSystemNotifications(ModelBuilder model)
    {
        model.Entity<SystemNotification>().ToTable("NotificacionesSistema").HasKey(x => x.Id);
        model.Entity<SystemNotification>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Column order fits listing one operator's unread notifications by creation time.
        model.Entity<SystemNotification>().HasIndex(x => new { x.TenantId, x.OperatorId, x.Read, x.CreatedUtc });
        model.Entity<SystemNotification>().Property(x => x.Type).HasMaxLength(40);
        model.Entity<SystemNotification>().Property(x => x.Title).HasMaxLength(120);
        model.Entity<SystemNotification>().Property(x => x.Message).HasMaxLength(300);
        model.Entity<SystemNotification>().Property(x => x.Link).HasMaxLength(250);
    }

    public DbSet<TipSettlement> TipSettlements => Set<TipSettlement>();
    public DbSet<TipSettlementSource> TipSettlementSources => Set<TipSettlementSource>();
    public DbSet<TipSettlementShare> TipSettlementShares => Set<TipSettlementShare>();

    private void ConfigureTips(ModelBuilder model)
    {
        // With Version as a concurrency token, saving a CashShift whose stored Version changed
        // since it was loaded throws DbUpdateConcurrencyException instead of overwriting.
        model.Entity<CashShift>()
            .Property(s => s.Version)
            .IsConcurrencyToken();
        model.Entity<TipSettlement>().ToTable("LiquidacionesPropinas").HasKey(x => x.Id);
        model.Entity<TipSettlement>().HasAlternateKey(x => new { x.TenantId, x.Id });
        model.Entity<TipSettlement>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<TipSettlement>().HasIndex(x => new { x.TenantId, x.Day });
        model.Entity<TipSettlement>().Property(x => x.Actor).HasMaxLength(120);
        model.Entity<TipSettlement>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<TipSettlement>().Property(x => x.Method).HasMaxLength(30);
        model.Entity<TipSettlement>().HasOne<Expense>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.ExpenseId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // Keying on (TenantId, SaleId) lets a sale's tips be settled at most once per tenant;
        // adding the same sale to a second settlement violates the key.
        model.Entity<TipSettlementSource>().ToTable("VentasPropinasLiquidadas").HasKey(x => new { x.TenantId, x.SaleId });
        model.Entity<TipSettlementSource>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<TipSettlement>().HasMany(x => x.Sources).WithOne()
            .HasForeignKey(x => new { x.TenantId, x.SettlementId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
        model.Entity<TipSettlementSource>().HasOne<Sale>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<TipSettlementShare>().ToTable("RepartoPropinas").HasKey(x => x.Id);
        model.Entity<TipSettlementShare>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<TipSettlementShare>().Property(x => x.EmployeeName).HasMaxLength(120);
        model.Entity<TipSettlement>().HasMany(x => x.Shares).WithOne()
            .HasForeignKey(x => new { x.TenantId, x.SettlementId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
        model.Entity<TipSettlementShare>().HasOne<EmployeeProfile>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.EmployeeId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
    }
    /// <summary>
    /// Null becomes an empty string, and text longer than the limit is cut: ("abcdef", 3) gives
    /// "abc", while ("ab", 3) stays "ab".
    /// </summary>
    internal static string Truncate(string? value, int length) => (value ?? "")[..Math.Min((value ?? "").Length, length)];
    /// <summary>
    /// Builds an audit entry from the request's user plus the caller's before and after values, cut
    /// to the lengths the history columns hold. The action string is stored as given, without
    /// truncation.
    /// </summary>
    private void AddHistory(HttpContext http, Guid tenantId, string action, string target, string before, string after, string note = "")
    {
        var entry = new ActionHistoryEntry
        {
            TenantId = tenantId,
            Actor = Truncate(http.User.Identity!.Name, 120),
            ActorId = Truncate(http.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), 80),
            Source = Truncate(auditoriaAcciones.Source, 30),
            Device = Truncate(auditoriaAcciones.Device, 120),
            Action = action,
            Target = Truncate(target, 200),
            BeforeValue = Truncate(before, 500),
            AfterValue = Truncate(after, 500),
            Note = Truncate(note, 500)
        };
        pendingHistory.Add(entry);
        // Adding to the DbSet means the entry is inserted on the next SaveChanges along with the
        // caller's other changes.
        ActionHistory.Add(entry);
    }

}
