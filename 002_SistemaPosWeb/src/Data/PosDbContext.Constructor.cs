/*
 * Maps an Entity Framework Core context for a multi-tenant point-of-sale model: it exposes one
 * DbSet per entity and, in two private methods, configures tables, keys, indexes, column lengths
 * and relationships for mobile sessions, mobile sale requests, order cancellations and station
 * closes. Every entity configured here gets a query filter that compares its TenantId with
 * CurrentTenantId, which reads the TenantContext passed to the constructor. Several relationships
 * use composite keys that pair TenantId with an id, so a row can only point at a principal that
 * has the same TenantId.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    public DbSet<MobileSession> MobileSessions => Set<MobileSession>();
    public DbSet<MobileSaleRequest> MobileSaleRequests => Set<MobileSaleRequest>();

    /// <summary>
    /// Adds the mapping for MobileSession and MobileSaleRequest to the given ModelBuilder; it only
    /// configures the model and reads or writes no data.
    /// </summary>
    private void ConfigureMobile(ModelBuilder model)
    {
        var session = model.Entity<MobileSession>();
        session.ToTable("SesionesMovilesDotNet");
        session.HasKey(x => x.Id);
        // CurrentTenantId is read when each query runs, not when the model is built, so one cached
        // model serves every tenant; while CurrentTenantId equals Guid.Empty, the second condition
        // filters out every row.
        session.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        session.Property(x => x.AccessHash).HasMaxLength(64);
        session.Property(x => x.RefreshHash).HasMaxLength(64);
        session.Property(x => x.PasswordFingerprint).HasMaxLength(64);
        // EF Core adds Version to the WHERE clause of updates and deletes, so if another writer
        // changed the row first, SaveChanges throws DbUpdateConcurrencyException instead of
        // overwriting it.
        session.Property(x => x.Version).IsConcurrencyToken();
        // Both hash indexes are unique, so the database rejects a second session row holding the
        // same access or refresh hash.
        session.HasIndex(x => x.AccessHash).IsUnique();
        session.HasIndex(x => x.RefreshHash).IsUnique();
        // Non-unique index that serves lookups of one operator's sessions inside a tenant.
        session.HasIndex(x => new { x.TenantId, x.OperatorId });
        // Deleting a Tenant also deletes its sessions in the database.
        session.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Cascade);

        var sale = model.Entity<MobileSaleRequest>();
        sale.ToTable("SolicitudesMovilesDotNet");
        // The key is composite, so the same RequestId may appear once in each tenant; inserting a
        // second row with the same TenantId and RequestId fails.
        sale.HasKey(x => new { x.TenantId, x.RequestId });
        sale.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        sale.Property(x => x.RequestHash).HasMaxLength(64);
        sale.Property(x => x.Status).HasMaxLength(16);
        sale.Property(x => x.ErrorCode).HasMaxLength(60);
        sale.Property(x => x.ErrorMessage).HasMaxLength(250);
        // Supports listing one operator's requests in creation order within a tenant.
        sale.HasIndex(x => new { x.TenantId, x.OperatorId, x.CreatedUtc });
        sale.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Cascade);
    }

    public DbSet<OrderCancellation> OrderCancellations => Set<OrderCancellation>();
    public DbSet<StationClose> StationCloses => Set<StationClose>();
    public DbSet<StationCloseEntry> StationCloseEntries => Set<StationCloseEntry>();

    /// <summary>
    /// Configures cancellations, station closes and their entries, tying each to a RestaurantOrder
    /// or StationClose through composite keys that include TenantId.
    /// </summary>
    private void ConfigureOperations(ModelBuilder model)
    {
        model.Entity<OrderCancellation>().ToTable("AnulacionesComandas")
            .HasKey(x => x.Id);
        model.Entity<OrderCancellation>().HasQueryFilter(x =>
            x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The foreign key pairs (TenantId, OrderId) with the order's (TenantId, Id), so a
        // cancellation can only reference an order in its own tenant; deleting the order deletes
        // its cancellations.
        model.Entity<OrderCancellation>().HasOne<RestaurantOrder>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.OrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
        model.Entity<OrderCancellation>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<OrderCancellation>().Property(x => x.Reason).HasMaxLength(250);
        model.Entity<OrderCancellation>().Property(x => x.RequestedBy).HasMaxLength(120);
        model.Entity<OrderCancellation>().Property(x => x.AuthorizedBy).HasMaxLength(120);
        model.Entity<OrderCancellation>().Property(x => x.Status).HasMaxLength(20);

        model.Entity<StationClose>().ToTable("CierresEstacion").HasKey(x => x.Id);
        // This alternate key is the principal key that StationCloseEntry's composite foreign key
        // points at further down.
        model.Entity<StationClose>().HasAlternateKey(x => new { x.TenantId, x.Id });
        model.Entity<StationClose>().HasQueryFilter(x =>
            x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<StationClose>().HasOne<Tenant>().WithMany()
            .HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Cascade);
        model.Entity<StationClose>().Property(x => x.Station).HasMaxLength(20);
        model.Entity<StationClose>().Property(x => x.Actor).HasMaxLength(120);
        model.Entity<StationClose>().Property(x => x.Note).HasMaxLength(250);

        model.Entity<StationCloseEntry>().ToTable("DetalleCierresEstacion").HasKey(x => x.Id);
        model.Entity<StationCloseEntry>().HasQueryFilter(x =>
            x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Unique across the whole tenant, not per close: an order can be recorded only once for a
        // given station, so a second close listing the same order and station fails on insert.
        model.Entity<StationCloseEntry>().HasIndex(x =>
            new { x.TenantId, x.OrderId, x.Station }).IsUnique();
        model.Entity<StationCloseEntry>().Property(x => x.Station).HasMaxLength(20);
        // Entries reach their close through (TenantId, CloseId), so an entry and its close must
        // share a tenant; deleting the close deletes its entries.
        model.Entity<StationClose>().HasMany(x => x.Entries).WithOne()
            .HasForeignKey(x => new { x.TenantId, x.CloseId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
        // An entry also cascades from its order, so deleting the order removes its station close
        // entries.
        model.Entity<StationCloseEntry>().HasOne<RestaurantOrder>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.OrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
    }

    /// <summary>
    /// The tenant context is required and supplies CurrentTenantId for every query filter; the
    /// audit context may be null.
    /// </summary>
    public PosDbContext(
        DbContextOptions options,
        TenantContext tenant,
        ActionAuditContext? audit = null) : base(options)
    {
        tenantContext = tenant;
        auditoriaAcciones = audit;
        // Starts each context instance with an empty pending history.
        pendingHistory = [];
    }

    /// <summary>
    /// Evaluated on every access rather than copied at construction, so a change to the
    /// TenantContext's Id is seen by later queries.
    /// </summary>
    public Guid CurrentTenantId => tenantContext.Id;
    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() when read; the entity type must be part of the
    /// model or querying it throws.
    /// </summary>
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<BusinessOrganization> Organizations => Set<BusinessOrganization>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<InventoryMovement> InventoryMovements => Set<InventoryMovement>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<Operator> Operators => Set<Operator>();
    public DbSet<EmployeeProfile> EmployeeProfiles => Set<EmployeeProfile>();
    public DbSet<OperatorPermission> OperatorPermissions => Set<OperatorPermission>();
    public DbSet<PayrollSettlement> PayrollSettlements => Set<PayrollSettlement>();
    public DbSet<CashShift> CashShifts => Set<CashShift>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<RestaurantTable> RestaurantTables => Set<RestaurantTable>();
    /// <summary>Renews the Version of a table about to be edited, so copies held elsewhere go stale.</summary>
    public void ApplyAudit(RestaurantTable table) => table.Version = Guid.NewGuid();
    public DbSet<RestaurantSpace> RestaurantSpaces => Set<RestaurantSpace>();
    public DbSet<RestaurantOrder> RestaurantOrders => Set<RestaurantOrder>();
    public DbSet<RestaurantOrderLine> RestaurantOrderLines => Set<RestaurantOrderLine>();
    public DbSet<RestaurantIngredient> RestaurantIngredients => Set<RestaurantIngredient>();
    public DbSet<RestaurantTableLink> RestaurantTableLinks => Set<RestaurantTableLink>();
    public DbSet<RestaurantReservation> RestaurantReservations => Set<RestaurantReservation>();
    public DbSet<IngredientMovement> IngredientMovements => Set<IngredientMovement>();
    public DbSet<DishRecipeLine> DishRecipeLines => Set<DishRecipeLine>();
    public DbSet<RestaurantModifierGroup> RestaurantModifierGroups => Set<RestaurantModifierGroup>();
    public DbSet<RestaurantModifierOption> RestaurantModifierOptions => Set<RestaurantModifierOption>();
    public DbSet<SaleDraft> SaleDrafts => Set<SaleDraft>();
    public DbSet<HeldSale> HeldSales => Set<HeldSale>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<CreditPayment> CreditPayments => Set<CreditPayment>();
    public DbSet<PreventiveOrder> PreventiveOrders => Set<PreventiveOrder>();
    public DbSet<PreventiveOrderLine> PreventiveOrderLines => Set<PreventiveOrderLine>();
    public DbSet<PreorderEvent> PreorderEvents => Set<PreorderEvent>();
    public DbSet<PreorderReturn> PreorderReturns => Set<PreorderReturn>();
    public DbSet<PreorderRefund> PreorderRefunds => Set<PreorderRefund>();
    public DbSet<DeliveryNotification> DeliveryNotifications => Set<DeliveryNotification>();
    public DbSet<SystemNotification> SystemNotifications => Set<SystemNotification>();
    public DbSet<LandingSettings> LandingSettings => Set<LandingSettings>();
    public DbSet<OnlineOrder> OnlineOrders => Set<OnlineOrder>();
    public DbSet<OnlineOrderLine> OnlineOrderLines => Set<OnlineOrderLine>();
}
