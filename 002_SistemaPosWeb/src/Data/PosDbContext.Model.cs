/*
 * Builds the Entity Framework Core model for the multi-tenant point-of-sale database: table names,
 * keys, column lengths, indexes, check constraints, delete rules and per-tenant query filters.
 * OnModelCreating first hands off to the Configure* helpers of this partial class and then
 * configures the remaining entities inline. EF merges every call made for one entity into a single
 * model, so an entity's settings can be spread over several places here, and a later call that
 * sets the same facet replaces the earlier one. Most tenant-owned entities get the same query
 * filter on CurrentTenantId, and their relationships use composite keys that start with TenantId,
 * so the database refuses a child row that points at another tenant's parent.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    /// <summary>
    /// EF Core calls this when it first builds the model for this context type and then caches the
    /// result for later instances. Anything that must vary per request therefore works only through
    /// the query-filter lambdas, which read CurrentTenantId when each query runs.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // The helpers run before the inline configuration below. If a helper and an inline call
        // set the same facet on the same entity, such as a length, a filter or a delete rule, the
        // inline call wins because it comes later.
        ConfigureActionHistory(model);
        ConfigureMobile(model);
        ConfigurePreorderSettlements(model);
        ConfigureDeliveries(model);
        ConfigureSystemNotifications(model);
        ConfigureCustomerLoyalty(model);
        ConfigureBirthdays(model);
        ConfigureOperations(model);
        ConfigureTips(model);

        // No tenant query filter is set on organizations in this method, so any context can read
        // them whatever its CurrentTenantId. Tenants hang under an organization through the
        // required, indexed OrganizationId.
        model.Entity<BusinessOrganization>().ToTable("Organizaciones");
        model.Entity<BusinessOrganization>().HasKey(x => x.Id);
        model.Entity<BusinessOrganization>().Property(x => x.Name).HasMaxLength(120).IsRequired();
        model.Entity<Tenant>().Property(x => x.OrganizationId).IsRequired();
        model.Entity<Tenant>().HasIndex(x => x.OrganizationId);
        // A slug must be unique across all tenants in the table, not only within one organization.
        model.Entity<Tenant>().HasIndex(x => x.Slug).IsUnique();
        ConfigurePurchasing(model);
        ConfigureWarranties(model);
        ConfigureCustomers(model);
        ConfigureServices(model);
        ConfigureWarrantyInvoices(model);
        ConfigurePaymentSettings(model);
        ConfigureSaleSettings(model);
        ConfigurePromotions(model);
        model.Entity<OnlineOrder>().ToTable("PedidosOnline");
        // Online orders are keyed by (TenantId, Id), so Id only needs to be unique inside one
        // tenant. The lines relationship below references this same pair.
        model.Entity<OnlineOrder>().HasKey(x => new { x.TenantId, x.Id });
        // Query filter shared by nearly every tenant-owned entity. A row comes back only when its
        // TenantId equals the context's CurrentTenantId and that value is not Guid.Empty, so a
        // context with no tenant selected reads nothing from this table. A query that must cross
        // tenants has to call IgnoreQueryFilters.
        model.Entity<OnlineOrder>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // These lengths and the ones below size the database columns. EF does not check them
        // before saving, so an over-long value is caught, on providers that enforce lengths, only
        // when the INSERT or UPDATE runs.
        model.Entity<OnlineOrder>().Property(x => x.PublicToken).HasMaxLength(64);
        model.Entity<OnlineOrder>().Property(x => x.CustomerName).HasMaxLength(120);
        model.Entity<OnlineOrder>().Property(x => x.CustomerPhone).HasMaxLength(40);
        model.Entity<OnlineOrder>().Property(x => x.CustomerAddress).HasMaxLength(250);
        model.Entity<OnlineOrder>().Property(x => x.FulfillmentMode).HasMaxLength(20);
        model.Entity<OnlineOrder>().Property(x => x.Status).HasMaxLength(30);
        model.Entity<OnlineOrder>().Property(x => x.PaymentStatus).HasMaxLength(30);
        model.Entity<OnlineOrder>().Property(x => x.Note).HasMaxLength(250);
        // The index starts with TenantId, then CreatedUtc, so one tenant's orders can be filtered
        // or sorted by creation time without touching other tenants' rows.
        model.Entity<OnlineOrder>().HasIndex(x => new { x.TenantId, x.CreatedUtc });
        // The token is unique across the whole table, not per tenant, so a token value on its own
        // matches at most one order.
        model.Entity<OnlineOrder>().HasIndex(x => x.PublicToken).IsUnique();
        // Lines join on (TenantId, OrderId) to the order's (TenantId, Id). A line can never attach
        // to another tenant's order, and deleting an order deletes its lines in the same
        // operation.
        model.Entity<OnlineOrder>()
            .HasMany(x => x.Lines)
            .WithOne()
            .HasForeignKey(x => new { x.TenantId, x.OrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);

        model.Entity<OnlineOrderLine>().ToTable("LineasPedidoOnline");
        // The line key also begins with TenantId, matching the tenant-first pattern used by the
        // parent order.
        model.Entity<OnlineOrderLine>().HasKey(x => new { x.TenantId, x.Id });
        model.Entity<OnlineOrderLine>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<OnlineOrderLine>().Property(x => x.ProductName).HasMaxLength(160);
        model.Entity<OnlineOrderLine>().Property(x => x.ProductCode).HasMaxLength(80);

        // Landing settings use a single-column key and get no query filter in this method. The
        // limits cap the editable texts and colors; for example, AccentColor holds at most 20
        // characters.
        model.Entity<LandingSettings>().ToTable("ConfiguracionLanding").HasKey(x => x.Id);
        model.Entity<LandingSettings>().Property(x => x.BrandName).HasMaxLength(80);
        model.Entity<LandingSettings>().Property(x => x.LogoFileName).HasMaxLength(180);
        model.Entity<LandingSettings>().Property(x => x.HeroImageFileName).HasMaxLength(180);
        model.Entity<LandingSettings>().Property(x => x.Eyebrow).HasMaxLength(100);
        model.Entity<LandingSettings>().Property(x => x.HeroTitle).HasMaxLength(120);
        model.Entity<LandingSettings>().Property(x => x.HeroEmphasis).HasMaxLength(120);
        model.Entity<LandingSettings>().Property(x => x.HeroDescription).HasMaxLength(400);
        model.Entity<LandingSettings>().Property(x => x.AccentColor).HasMaxLength(20);
        model.Entity<LandingSettings>().Property(x => x.InkColor).HasMaxLength(20);

        model.Entity<SaleDraft>().ToTable("BorradoresVenta");
        // The key (TenantId, UserKey) allows at most one draft per user per tenant. Saving a draft
        // for a pair that already has one must update that row, because a second insert violates
        // the key.
        model.Entity<SaleDraft>().HasKey(x => new { x.TenantId, x.UserKey });
        model.Entity<SaleDraft>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<SaleDraft>().Property(x => x.UserKey).HasMaxLength(190);
        model.Entity<SaleDraft>().Property(x => x.PaymentMethod).HasMaxLength(40);
        // Restrict means a tenant that still has drafts cannot be deleted. EF throws for tracked
        // drafts, and the database rejects the delete otherwise, instead of removing the drafts.
        model.Entity<SaleDraft>()
            .HasOne<Tenant>()
            .WithMany()
            .HasForeignKey(x => x.TenantId)
            .OnDelete(DeleteBehavior.Restrict);

        model.Entity<HeldSale>().ToTable("VentasEnEspera");
        // Unlike drafts, held sales have their own Id, so one user can park several sales at once.
        // The (TenantId, UserKey, UpdatedUtc) index serves listing one user's held sales ordered
        // by last update.
        model.Entity<HeldSale>().HasKey(x => x.Id);
        model.Entity<HeldSale>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<HeldSale>().HasIndex(x => new { x.TenantId, x.UserKey, x.UpdatedUtc });
        model.Entity<HeldSale>().Property(x => x.UserKey).HasMaxLength(190);
        model.Entity<HeldSale>().Property(x => x.Label).HasMaxLength(100);
        model.Entity<HeldSale>().Property(x => x.PaymentMethod).HasMaxLength(40);
        model.Entity<HeldSale>()
            .HasOne<Tenant>()
            .WithMany()
            .HasForeignKey(x => x.TenantId)
            .OnDelete(DeleteBehavior.Restrict);

        model.Entity<SalePayment>().ToTable("PagosVenta");
        // Sale payments use a single-column key. Their link to Sale is configured further down,
        // after the preventive-order block.
        model.Entity<SalePayment>().HasKey(x => x.Id);
        model.Entity<SalePayment>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<SalePayment>().Property(x => x.MethodCode).HasMaxLength(40);
        model.Entity<SalePayment>().Property(x => x.MethodName).HasMaxLength(60);
        model.Entity<SalePayment>().Property(x => x.Kind).HasMaxLength(20);
        model.Entity<SalePayment>().Property(x => x.TransferProviderName).HasMaxLength(60);

        // Only the length of Sale.CreditStatus is set here. Sale's keys, indexes, filter and
        // tenant link are configured further down.
        model.Entity<Sale>().Property(x => x.CreditStatus).HasMaxLength(20);

        model.Entity<CreditPayment>().ToTable("PagosCredito");
        model.Entity<CreditPayment>().HasKey(x => x.Id);
        model.Entity<CreditPayment>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<CreditPayment>().Property(x => x.Method).HasMaxLength(60);
        model.Entity<CreditPayment>().Property(x => x.Kind).HasMaxLength(20);
        model.Entity<CreditPayment>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<CreditPayment>().Property(x => x.Actor).HasMaxLength(80);
        // A credit payment finds its sale through (TenantId, SaleId), so it can only attach to a
        // sale of the same tenant. Restrict blocks deleting a sale that has credit payments.
        model.Entity<CreditPayment>()
            .HasOne<Sale>()
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);

        model.Entity<PreventiveOrder>().ToTable("PedidosPreventista");
        // Preventive orders are keyed by (TenantId, Id), like online orders, so their lines and
        // events can carry the tenant in every reference.
        model.Entity<PreventiveOrder>().HasKey(x => new { x.TenantId, x.Id });
        model.Entity<PreventiveOrder>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<PreventiveOrder>().Property(x => x.Status).HasMaxLength(30);
        model.Entity<PreventiveOrder>().Property(x => x.PaymentStatus).HasMaxLength(30);
        model.Entity<PreventiveOrder>().Property(x => x.RequestHash).HasMaxLength(64);
        model.Entity<PreventiveOrder>().Property(x => x.PublicToken).HasMaxLength(64);
        // EF puts the original Version in the WHERE clause of every UPDATE and DELETE for an
        // order. If another writer saved a different Version first, no row matches and SaveChanges
        // throws DbUpdateConcurrencyException. Nothing here generates the value, so this check
        // only catches conflicts when the code changes Version on each write.
        model.Entity<PreventiveOrder>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<PreventiveOrder>().Property(x => x.DeliveryNote).HasMaxLength(250);
        // A sale referenced by a preventive order cannot be deleted while that order exists.
        model.Entity<PreventiveOrder>()
            .HasOne<Sale>()
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // Events is not mapped, so loading an order never fills it from the database.
        // PreorderEvent rows live in their own table and tie to an order only through their
        // OrderId values; this method configures no relationship between them.
        model.Entity<PreventiveOrder>().Ignore(x => x.Events);
        // Events get a single-column key plus the tenant filter. Their lookup index by order and
        // time is declared further down.
        model.Entity<PreorderEvent>().ToTable("MovimientosPreventa").HasKey(x => x.Id);
        model.Entity<PreorderEvent>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<PreorderEvent>().Property(x => x.Kind).HasMaxLength(60);
        model.Entity<PreorderEvent>().Property(x => x.Actor).HasMaxLength(190);
        model.Entity<PreorderEvent>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<PreorderEvent>().Property(x => x.RequestHash).HasMaxLength(64);

        model.Entity<PreorderReturn>().ToTable("DevolucionesPreventa").HasKey(x => x.Id);
        model.Entity<PreorderReturn>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<PreorderReturn>().Property(x => x.Actor).HasMaxLength(190);
        model.Entity<PreorderReturn>().Property(x => x.Reason).HasMaxLength(250);
        model.Entity<PreorderReturn>().Property(x => x.RequestHash).HasMaxLength(64);
        // The (TenantId, OrderId) index lets all returns of one order be read without a scan. The
        // refunds table below uses the same index shape.
        model.Entity<PreorderReturn>().HasIndex(x => new { x.TenantId, x.OrderId });

        model.Entity<PreorderRefund>().ToTable("ReembolsosPreventa").HasKey(x => x.Id);
        model.Entity<PreorderRefund>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<PreorderRefund>().Property(x => x.Actor).HasMaxLength(190);
        model.Entity<PreorderRefund>().Property(x => x.Method).HasMaxLength(160);
        model.Entity<PreorderRefund>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<PreorderRefund>().Property(x => x.RequestHash).HasMaxLength(64);
        model.Entity<PreorderRefund>().HasIndex(x => new { x.TenantId, x.OrderId });

        // With CreatedUtc last in the index, one order's events can be read in time order straight
        // from the index.
        model.Entity<PreorderEvent>().HasIndex(x => new { x.TenantId, x.OrderId, x.CreatedUtc });
        model.Entity<PreventiveOrderLine>().Property(x => x.Reason).HasMaxLength(250);
        // This token is unique across all tenants, the same rule that applies to online orders.
        model.Entity<PreventiveOrder>().HasIndex(x => x.PublicToken).IsUnique();
        // A second order with the same RequestId in the same tenant breaks this unique index, so
        // the insert fails. Replaying a request cannot create a duplicate order, though another
        // tenant may still use the same RequestId.
        model.Entity<PreventiveOrder>().HasIndex(x => new { x.TenantId, x.RequestId }).IsUnique();
        // Preventive lines join on (TenantId, OrderId) and are deleted together with their order.
        model.Entity<PreventiveOrder>()
            .HasMany(x => x.Lines)
            .WithOne()
            .HasForeignKey(x => new { x.TenantId, x.OrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);

        model.Entity<PreventiveOrderLine>().ToTable("LineasPedidoPreventista").HasKey(x => new { x.TenantId, x.Id });
        model.Entity<PreventiveOrderLine>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);

        // Restrict: a sale with recorded payments cannot be deleted until those payments are
        // removed. The composite key keeps each payment inside its sale's tenant.
        model.Entity<SalePayment>()
            .HasOne(x => x.Sale)
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);

        // The database default for TrackStock is true, and it applies to inserts that supply no
        // value for the column.
        model.Entity<Product>().Property(p => p.TrackStock).HasDefaultValue(true);

        // Movements are filtered per tenant. The (TenantId, CreatedUtc) index serves date-ordered
        // movement history for one tenant.
        model.Entity<InventoryMovement>().HasQueryFilter(m => m.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // As a concurrency token, TenantId's original value joins the WHERE of each UPDATE and
        // DELETE. A save against a row whose TenantId no longer matches affects zero rows and
        // throws DbUpdateConcurrencyException instead of changing that row.
        model.Entity<InventoryMovement>().Property(m => m.TenantId).IsConcurrencyToken();
        model.Entity<InventoryMovement>().HasIndex(m => new { m.TenantId, m.CreatedUtc });
        model.Entity<InventoryMovement>().Property(m => m.Note).HasMaxLength(250);
        model.Entity<InventoryMovement>().Property(m => m.Actor).HasMaxLength(80);
        // The product and sale links both include TenantId, so a movement can only reference a
        // product or sale of its own tenant. Restrict keeps any product or sale that has movements
        // from being deleted.
        model.Entity<InventoryMovement>()
            .HasOne(m => m.Product)
            .WithMany()
            .HasForeignKey(m => new { m.TenantId, m.ProductId })
            .HasPrincipalKey(p => new { p.TenantId, p.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<InventoryMovement>()
            .HasOne(m => m.Sale)
            .WithMany()
            .HasForeignKey(m => new { m.TenantId, m.SaleId })
            .HasPrincipalKey(s => new { s.TenantId, s.Id })
            .OnDelete(DeleteBehavior.Restrict);

        // Categorías: nombre único por tenant, catálogo editable.
        model.Entity<Category>().HasQueryFilter(c => c.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Category updates are checked against both TenantId and Version; a stale write fails in
        // the same way described for preventive orders.
        model.Entity<Category>().Property(c => c.TenantId).IsConcurrencyToken();
        model.Entity<Category>().Property(c => c.Version).IsConcurrencyToken();
        model.Entity<Category>().Property(c => c.Name).HasMaxLength(60);
        model.Entity<Category>().Property(c => c.NormalizedName).HasMaxLength(120);
        model.Entity<Category>().Property(c => c.Description).HasMaxLength(250);
        // This (TenantId, Id) alternate key is the target of the composite foreign key from
        // Product below, and it makes the pair unique in the database.
        model.Entity<Category>().HasAlternateKey(c => new { c.TenantId, c.Id });
        // Uniqueness is on NormalizedName rather than Name. Two categories of one tenant therefore
        // clash whenever their normalized values match, even if their Name values differ, while
        // other tenants may reuse the same value.
        model.Entity<Category>().HasIndex(c => new { c.TenantId, c.NormalizedName }).IsUnique();
        model.Entity<Category>()
            .HasOne<Tenant>()
            .WithMany()
            .HasForeignKey(c => c.TenantId)
            .OnDelete(DeleteBehavior.Restrict);

        // CategoryId is matched together with the product's own TenantId, so a product can only
        // use a category of its tenant. A category still used by products cannot be deleted.
        model.Entity<Product>()
            .HasOne(p => p.CategoryRecord)
            .WithMany()
            .HasForeignKey(p => new { p.TenantId, p.CategoryId })
            .HasPrincipalKey(c => new { c.TenantId, c.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // TenantId is also a concurrency token on products, sales, sale lines and operators, with
        // the same zero-rows effect described for inventory movements.
        model.Entity<Product>().Property(p => p.TenantId).IsConcurrencyToken();
        model.Entity<Sale>().Property(s => s.TenantId).IsConcurrencyToken();
        model.Entity<SaleLine>().Property(l => l.TenantId).IsConcurrencyToken();
        model.Entity<Operator>().Property(o => o.TenantId).IsConcurrencyToken();
        model.Entity<Tenant>().HasIndex(t => t.Slug).IsUnique();
        model.Entity<Tenant>().Property(t => t.Name).HasMaxLength(100);
        model.Entity<Tenant>().Property(t => t.Slug).HasMaxLength(63);
        // These four filters repeat the tenant rule; each call replaces any filter set earlier for
        // the same entity.
        model.Entity<Product>().HasQueryFilter(p => p.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<Sale>().HasQueryFilter(s => s.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<SaleLine>().HasQueryFilter(l => l.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<Operator>().HasQueryFilter(o => o.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Product codes are unique only within a tenant, so the same code can exist once in each
        // tenant.
        model.Entity<Product>().HasIndex(p => new { p.TenantId, p.Code }).IsUnique();
        model.Entity<Product>().HasAlternateKey(p => new { p.TenantId, p.Id });
        model.Entity<Product>().Property(p => p.Version).IsConcurrencyToken();
        // The database enforces these constraints on every insert and update. For example, taking
        // 3 units from a product with Stock 2 would store -1, so the UPDATE fails, and a product
        // with PriceCents 0 cannot be saved at all.
        model.Entity<Product>().ToTable(t =>
        {
            t.HasCheckConstraint("CK_Product_Stock", "Stock >= 0");
            t.HasCheckConstraint("CK_Product_Price", "PriceCents > 0");
        });
        // The same RequestId in one tenant cannot produce two sales, which makes a repeated sale
        // request fail at insert instead of double-recording.
        model.Entity<Sale>().HasIndex(s => new { s.TenantId, s.RequestId }).IsUnique();
        model.Entity<Sale>().HasAlternateKey(s => new { s.TenantId, s.Id });
        // Sale lines link through (TenantId, SaleId). No delete rule is set here, so EF's
        // convention for this relationship decides what happens to lines when a sale is deleted.
        model.Entity<Sale>()
            .HasMany(s => s.Lines)
            .WithOne()
            .HasForeignKey(l => new { l.TenantId, l.SaleId })
            .HasPrincipalKey(s => new { s.TenantId, s.Id });
        // A product that appears on any sale line cannot be deleted, and a line can only reference
        // a product of its own tenant.
        model.Entity<SaleLine>()
            .HasOne<Product>()
            .WithMany()
            .HasForeignKey(l => new { l.TenantId, l.ProductId })
            .HasPrincipalKey(p => new { p.TenantId, p.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // Usernames are unique per tenant by their normalized form, so the same username may exist
        // in different tenants.
        model.Entity<Operator>()
            .HasIndex(o => new { o.TenantId, o.NormalizedUsername })
            .IsUnique();
        // EF treats Id as generated on insert. A new operator whose Id still holds the CLR default
        // gets its value from generation instead of saving that default.
        model.Entity<Operator>().Property(o => o.Id).ValueGeneratedOnAdd();

        // Tenants that still own products, sales or operators cannot be deleted.
        model.Entity<Product>().HasOne<Tenant>().WithMany().HasForeignKey(p => p.TenantId).OnDelete(DeleteBehavior.Restrict);
        model.Entity<Sale>().HasOne<Tenant>().WithMany().HasForeignKey(s => s.TenantId).OnDelete(DeleteBehavior.Restrict);
        model.Entity<Operator>().HasOne<Tenant>().WithMany().HasForeignKey(o => o.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<EmployeeProfile>().ToTable("PerfilesEmpleados");
        model.Entity<EmployeeProfile>().HasKey(x => x.Id);
        model.Entity<EmployeeProfile>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The unique index allows at most one employee profile per operator within a tenant.
        model.Entity<EmployeeProfile>().HasIndex(x => new { x.TenantId, x.OperatorId }).IsUnique();
        model.Entity<EmployeeProfile>().Property(x => x.FullName).HasMaxLength(120);
        model.Entity<EmployeeProfile>().Property(x => x.Document).HasMaxLength(40);
        model.Entity<EmployeeProfile>().Property(x => x.Phone).HasMaxLength(30);
        model.Entity<EmployeeProfile>().Property(x => x.Role).HasMaxLength(30);
        model.Entity<EmployeeProfile>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<OperatorPermission>().ToTable("PermisosUsuarios");
        model.Entity<OperatorPermission>().HasKey(x => x.Id);
        model.Entity<OperatorPermission>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Each operator has at most one permission row per Module within a tenant. Changing a
        // permission must update that row, because a second insert for the same module violates
        // the index.
        model.Entity<OperatorPermission>().HasIndex(x => new { x.TenantId, x.OperatorId, x.Module }).IsUnique();
        model.Entity<OperatorPermission>().Property(x => x.Module).HasMaxLength(60);
        model.Entity<OperatorPermission>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<PayrollSettlement>().ToTable("LiquidacionesNomina");
        model.Entity<PayrollSettlement>().HasKey(x => x.Id);
        model.Entity<PayrollSettlement>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The index leads with tenant and operator, then the period bounds, which suits finding
        // one operator's settlements for a given period.
        model.Entity<PayrollSettlement>().HasIndex(x => new { x.TenantId, x.OperatorId, x.PeriodStartUtc, x.PeriodEndUtc });
        model.Entity<PayrollSettlement>().Property(x => x.OperatorName).HasMaxLength(120);
        model.Entity<PayrollSettlement>().Property(x => x.PaymentMethod).HasMaxLength(40);
        model.Entity<PayrollSettlement>().Property(x => x.Status).HasMaxLength(20);
        model.Entity<PayrollSettlement>().Property(x => x.Note).HasMaxLength(250);
        // Precision (10,2) keeps up to 8 integer digits and 2 decimals. For example, 37.5 hours is
        // stored as 37.50, and a third decimal such as 37.125 is rounded by the database.
        model.Entity<PayrollSettlement>().Property(x => x.HoursWorked).HasPrecision(10, 2);
        model.Entity<PayrollSettlement>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<CashShift>().ToTable("TurnosCaja");
        model.Entity<CashShift>().HasKey(x => x.Id);
        model.Entity<CashShift>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The index order (TenantId, Status, OperatorId) serves lookups of shifts in one status,
        // optionally narrowed to one operator, inside a tenant.
        model.Entity<CashShift>().HasIndex(x => new { x.TenantId, x.Status, x.OperatorId });
        model.Entity<CashShift>().Property(x => x.OperatorName).HasMaxLength(120);
        model.Entity<CashShift>().Property(x => x.Status).HasMaxLength(20);
        model.Entity<CashShift>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<CashShift>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<Expense>().ToTable("Gastos");
        model.Entity<Expense>().HasKey(x => x.Id);
        model.Entity<Expense>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Expenses are indexed by tenant and creation time for date-range listings.
        model.Entity<Expense>().HasIndex(x => new { x.TenantId, x.CreatedUtc });
        model.Entity<Expense>().Property(x => x.OperatorName).HasMaxLength(120);
        model.Entity<Expense>().Property(x => x.Category).HasMaxLength(60);
        model.Entity<Expense>().Property(x => x.Description).HasMaxLength(250);
        model.Entity<Expense>().Property(x => x.PaymentMethod).HasMaxLength(40);
        model.Entity<Expense>().Property(x => x.Reference).HasMaxLength(100);
        model.Entity<Expense>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<ExpenseCategory>().ToTable("CategoriasGasto");
        model.Entity<ExpenseCategory>().HasKey(x => x.Id);
        model.Entity<ExpenseCategory>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Expense category names are unique per tenant on the raw Name. Whether "Rent" and "rent"
        // clash therefore depends on the database collation. Updates are checked against TenantId
        // and Version.
        model.Entity<ExpenseCategory>().HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
        model.Entity<ExpenseCategory>().Property(x => x.Name).HasMaxLength(60);
        model.Entity<ExpenseCategory>().Property(x => x.TenantId).IsConcurrencyToken();
        model.Entity<ExpenseCategory>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<ExpenseCategory>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantTable>().ToTable("MesasRestaurante");
        // The table's configuration is split: key, Version token and alternate key are set here,
        // while the filter, name index and tenant link come further down. EF merges all of them.
        model.Entity<RestaurantTable>().HasKey(x => x.Id);
        model.Entity<RestaurantTable>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<RestaurantTable>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // RestaurantOrder's Version token is set here, ahead of the rest of its configuration
        // further down.
        model.Entity<RestaurantOrder>().Property(x => x.Version).IsConcurrencyToken();

        model.Entity<RestaurantTableLink>().ToTable("UnionesMesas");
        // Keying links by (TenantId, TableId) puts each table in at most one group at a time. The
        // GroupId index finds all tables joined in one group.
        model.Entity<RestaurantTableLink>().HasKey(x => new { x.TenantId, x.TableId });
        model.Entity<RestaurantTableLink>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<RestaurantTableLink>().HasIndex(x => new { x.TenantId, x.GroupId });
        // A link can only reference a table of its own tenant, and a table that is currently
        // linked cannot be deleted.
        model.Entity<RestaurantTableLink>()
            .HasOne<RestaurantTable>()
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.TableId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<RestaurantTableLink>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantReservation>().ToTable("ReservasRestaurante");
        model.Entity<RestaurantReservation>().HasKey(x => x.Id);
        model.Entity<RestaurantReservation>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Reservations carry a Version token. The (TenantId, TableId, StartsUtc) index lists one
        // table's reservations in start-time order, which overlap checks for that table can use.
        model.Entity<RestaurantReservation>().Property(x => x.Version).IsConcurrencyToken();
        model.Entity<RestaurantReservation>().Property(x => x.GuestName).HasMaxLength(120);
        model.Entity<RestaurantReservation>().Property(x => x.Phone).HasMaxLength(30);
        model.Entity<RestaurantReservation>().Property(x => x.Status).HasMaxLength(20);
        model.Entity<RestaurantReservation>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<RestaurantReservation>().HasIndex(x => new { x.TenantId, x.TableId, x.StartsUtc });
        // Table is a loadable navigation here, unlike the link rows above. Restrict stops a table
        // with reservations from being deleted.
        model.Entity<RestaurantReservation>()
            .HasOne(x => x.Table)
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.TableId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<RestaurantReservation>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantTable>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Table names are unique per tenant; the (TenantId, Id) alternate key declared above
        // serves the foreign keys.
        model.Entity<RestaurantTable>().HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
        model.Entity<RestaurantTable>().Property(x => x.Name).HasMaxLength(60);
        model.Entity<RestaurantTable>().Property(x => x.SpaceName).HasMaxLength(60);
        model.Entity<RestaurantTable>().Property(x => x.Status).HasMaxLength(20);
        model.Entity<RestaurantTable>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantSpace>().ToTable("EspaciosRestaurante");
        model.Entity<RestaurantSpace>().HasKey(x => x.Id);
        model.Entity<RestaurantSpace>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Space names are unique per tenant. Tables store SpaceName as text, with no relationship
        // configured to this entity.
        model.Entity<RestaurantSpace>().HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
        model.Entity<RestaurantSpace>().Property(x => x.Name).HasMaxLength(60);
        model.Entity<RestaurantSpace>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantOrder>().ToTable("ComandasRestaurante");
        model.Entity<RestaurantOrder>().HasKey(x => x.Id);
        // The single-column Id stays the primary key. The (TenantId, Id) alternate key is what the
        // order lines below reference.
        model.Entity<RestaurantOrder>().HasAlternateKey(x => new { x.TenantId, x.Id });
        model.Entity<RestaurantOrder>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<RestaurantOrder>().Property(x => x.TableName).HasMaxLength(60);
        model.Entity<RestaurantOrder>().Property(x => x.Status).HasMaxLength(20);
        // Database defaults: Priority 0 and EstimatedMinutes 15 fill rows inserted without those
        // columns.
        model.Entity<RestaurantOrder>().Property(x => x.Priority).HasDefaultValue(0);
        model.Entity<RestaurantOrder>().Property(x => x.EstimatedMinutes).HasDefaultValue(15);
        model.Entity<RestaurantOrder>().Property(x => x.CustomerName).HasMaxLength(120);
        model.Entity<RestaurantOrder>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<RestaurantOrder>().Property(x => x.OperatorName).HasMaxLength(120);
        model.Entity<RestaurantOrder>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantOrderLine>().ToTable("LineasComanda");
        model.Entity<RestaurantOrderLine>().HasKey(x => x.Id);
        model.Entity<RestaurantOrderLine>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<RestaurantOrderLine>().Property(x => x.ProductName).HasMaxLength(120);
        // Station defaults to "Cocina" in the database for lines inserted without a station.
        model.Entity<RestaurantOrderLine>().Property(x => x.Station).HasMaxLength(30).HasDefaultValue("Cocina");
        model.Entity<RestaurantOrderLine>().Property(x => x.Note).HasMaxLength(250);
        // Lines belong to an order of the same tenant through (TenantId, RestaurantOrderId) and
        // populate RestaurantOrder.Lines. Deleting an order deletes its lines.
        model.Entity<RestaurantOrderLine>()
            .HasOne<RestaurantOrder>()
            .WithMany(x => x.Lines)
            .HasForeignKey(x => new { x.TenantId, x.RestaurantOrderId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);

        model.Entity<RestaurantIngredient>().ToTable("IngredientesRestaurante");
        model.Entity<RestaurantIngredient>().HasKey(x => x.Id);
        // Ingredient writes are checked on Version. The ingredient's filter, unique name index and
        // quantity precision are set further down.
        model.Entity<RestaurantIngredient>().Property(x => x.Version).IsConcurrencyToken();

        model.Entity<IngredientMovement>().ToTable("MovimientosIngredientes");
        model.Entity<IngredientMovement>().HasKey(x => x.Id);
        model.Entity<IngredientMovement>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // This index leads with tenant and ingredient, then time, so one ingredient's movement
        // history reads in date order.
        model.Entity<IngredientMovement>().HasIndex(x => new { x.TenantId, x.IngredientId, x.CreatedUtc });
        // Precision (14,3) keeps 3 decimals and up to 11 integer digits. Values such as -0.250 or
        // 1.750 are stored exactly, while 0.0005 is rounded by the database.
        model.Entity<IngredientMovement>().Property(x => x.QuantityDelta).HasPrecision(14, 3);
        model.Entity<IngredientMovement>().Property(x => x.StockBefore).HasPrecision(14, 3);
        model.Entity<IngredientMovement>().Property(x => x.StockAfter).HasPrecision(14, 3);
        model.Entity<IngredientMovement>().Property(x => x.IngredientName).HasMaxLength(120);
        model.Entity<IngredientMovement>().Property(x => x.Unit).HasMaxLength(20);
        model.Entity<IngredientMovement>().Property(x => x.Kind).HasMaxLength(30);
        model.Entity<IngredientMovement>().Property(x => x.Note).HasMaxLength(250);
        model.Entity<IngredientMovement>().Property(x => x.Actor).HasMaxLength(120);
        // A movement can only reference a sale of its own tenant. Restrict stops a sale with
        // ingredient movements from being deleted.
        model.Entity<IngredientMovement>()
            .HasOne(x => x.Sale)
            .WithMany()
            .HasForeignKey(x => new { x.TenantId, x.SaleId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        model.Entity<IngredientMovement>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantIngredient>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Ingredient names are unique per tenant. Stock and minimum quantities share the
        // three-decimal precision used for the movements.
        model.Entity<RestaurantIngredient>().HasIndex(x => new { x.TenantId, x.Name }).IsUnique();
        model.Entity<RestaurantIngredient>().Property(x => x.Name).HasMaxLength(120);
        model.Entity<RestaurantIngredient>().Property(x => x.Unit).HasMaxLength(20);
        model.Entity<RestaurantIngredient>().Property(x => x.StockQuantity).HasPrecision(14, 3);
        model.Entity<RestaurantIngredient>().Property(x => x.MinimumQuantity).HasPrecision(14, 3);
        model.Entity<RestaurantIngredient>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<DishRecipeLine>().ToTable("RecetasPlato");
        model.Entity<DishRecipeLine>().HasKey(x => x.Id);
        model.Entity<DishRecipeLine>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // The unique (TenantId, DishProductId, IngredientId) index allows one recipe line per
        // ingredient per dish. Changing an amount means updating that row, not adding another.
        model.Entity<DishRecipeLine>().HasIndex(x => new { x.TenantId, x.DishProductId, x.IngredientId }).IsUnique();
        model.Entity<DishRecipeLine>().Property(x => x.Unit).HasMaxLength(20);
        model.Entity<DishRecipeLine>().Property(x => x.Quantity).HasPrecision(14, 3);
        model.Entity<DishRecipeLine>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantModifierGroup>().ToTable("GruposComplementos");
        model.Entity<RestaurantModifierGroup>().HasKey(x => x.Id);
        // Modifier groups use a single-column key plus the tenant filter. The options below reach
        // them through the composite key (TenantId, Id).
        model.Entity<RestaurantModifierGroup>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<RestaurantModifierGroup>().Property(x => x.Name).HasMaxLength(100);
        model.Entity<RestaurantModifierGroup>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<RestaurantModifierOption>().ToTable("OpcionesComplemento");
        model.Entity<RestaurantModifierOption>().HasKey(x => x.Id);
        model.Entity<RestaurantModifierOption>().HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<RestaurantModifierOption>().Property(x => x.Name).HasMaxLength(100);
        // Options attach to a group of the same tenant, fill its Options collection, and are
        // deleted together with the group.
        model.Entity<RestaurantModifierOption>()
            .HasOne<RestaurantModifierGroup>()
            .WithMany(x => x.Options)
            .HasForeignKey(x => new { x.TenantId, x.ModifierGroupId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Cascade);
    }
}
