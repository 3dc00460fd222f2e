/*
 * Maps the action-history and birthday tables with per-tenant query filters, and turns pending
 * tracked changes into audit rows. PrepareActionHistory looks at the change tracker for catalog
 * price edits, stock changes, inventory movements, overridden sale prices, refunds, and sale or
 * order cancellations. It builds one entry per detected event, stamped with the current actor's
 * fields, and adds them to ActionHistory so they are written with the same changes. The
 * pendingHistory list carries those entries between calls, so each call first detaches the
 * previous call's unsaved entries. No history is produced without an authenticated HTTP user.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Security.Claims;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
    /// <summary>
    /// Holds the entries from the latest PrepareActionHistory call. They stay tracked as Added
    /// until saved, which is why the next call detaches any that are still Added so they are not
    /// written twice.
    /// </summary>
    private readonly List<ActionHistoryEntry> pendingHistory = [];

    private TenantContext? tenantContext;
    /// <summary>
    /// Supplies the HTTP context whose user gates history recording. When it is null, no entries
    /// are produced.
    /// </summary>
    private ActionAuditContext? auditoriaAcciones;

    public DbSet<ActionHistoryEntry> ActionHistory => Set<ActionHistoryEntry>();

    private void ConfigureActionHistory(ModelBuilder model)
    {
        var entry = model.Entity<ActionHistoryEntry>();
        entry.ToTable("HistorialAcciones");
        entry.HasKey(x => x.Id);
        // The filter hides every row when CurrentTenantId is Guid.Empty, so a query without a
        // resolved tenant returns nothing rather than all tenants.
        entry.HasQueryFilter(x => x.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Both indexes lead with TenantId to serve per-tenant listings by time, the second one
        // narrowed by action.
        entry.HasIndex(x => new { x.TenantId, x.CreatedUtc });
        entry.HasIndex(x => new { x.TenantId, x.Action, x.CreatedUtc });
        // The Target, BeforeValue, AfterValue and Note limits match the truncation done in Add, so
        // changing one means changing the other.
        entry.Property(x => x.Actor).HasMaxLength(120);
        entry.Property(x => x.ActorId).HasMaxLength(80);
        entry.Property(x => x.Source).HasMaxLength(30);
        entry.Property(x => x.Device).HasMaxLength(120);
        entry.Property(x => x.Action).HasMaxLength(40);
        entry.Property(x => x.Target).HasMaxLength(200);
        entry.Property(x => x.BeforeValue).HasMaxLength(500);
        entry.Property(x => x.AfterValue).HasMaxLength(500);
        entry.Property(x => x.Note).HasMaxLength(500);
    }

    private void PrepareActionHistory()
    {
        // Las entradas de una pasada anterior que aún no se guardaron se descartan antes de recalcular.
        foreach (var history in pendingHistory)
        {
            // Only Added entries are detached; an entry that was already saved stays tracked as it
            // is.
            if (Entry(history).State == EntityState.Added) Entry(history).State = EntityState.Detached;
        }
        pendingHistory.Clear();

        var http = auditoriaAcciones?.Http;
        // This return happens after the clear, so an unauthenticated request leaves no stale
        // entries behind.
        if (http?.User.Identity?.IsAuthenticated != true) return;

        var pending = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        // Converts cents to pesos with es-CO grouping, for example 1234567 becomes "12.345,67
        // COP".
        string Money(long value) => (value / 100m).ToString("N2", CultureInfo.GetCultureInfo("es-CO")) + " COP";

        // Used below to avoid logging a product's stock change twice when a movement already
        // explains it.
        var movements = pending
            .Where(e => e.State == EntityState.Added && e.Entity is InventoryMovement)
            .Select(e => (InventoryMovement)e.Entity).ToList();
        // Lets a sale cancellation reuse the note of a refund added for the same sale.
        var refunds = pending
            .Where(e => e.State == EntityState.Added && e.Entity is CreditPayment { Kind: "Reembolso" })
            .Select(e => (CreditPayment)e.Entity).ToList();

        foreach (var item in pending)
        {
            switch (item.Entity)
            {
                case Product product when item.State == EntityState.Modified:
                    // OriginalValues holds the value as last loaded or saved, so only a real
                    // change produces an entry.
                    var oldPrice = item.OriginalValues.GetValue<long>("PriceCents");
                    if (oldPrice != product.PriceCents)
                        Add(product.TenantId, "Precio", $"{product.Code} · {product.Name}", Money(oldPrice), Money(product.PriceCents), "Cambio del precio de catálogo");
                    var oldStock = item.OriginalValues.GetValue<int>("Stock");
                    // For example, stock going from 10 to 7 together with a new movement for that
                    // product yields only the movement's entry.
                    if (oldStock != product.Stock && !movements.Any(m => m.ProductId == product.Id))
                        Add(product.TenantId, "Inventario", $"{product.Code} · {product.Name}", $"{oldStock} unidades", $"{product.Stock} unidades", "Ajuste de existencias");
                    break;
                case InventoryMovement movement when item.State == EntityState.Added:
                    // The before value is rebuilt from the movement itself: StockAfter 7 with
                    // QuantityDelta -3 gives "10 unidades" to "7 unidades".
                    Add(movement.TenantId, "Inventario", $"{movement.ProductCode} · {movement.ProductName}", $"{movement.StockAfter - movement.QuantityDelta} unidades", $"{movement.StockAfter} unidades", $"{movement.Kind} · {movement.Note}");
                    break;
                case SaleLine line when item.State == EntityState.Added && line.PriceOverridden:
                    // Without a quoted price, the before value is the literal "Precio cotizado"
                    // instead of an amount.
                    Add(line.TenantId, "PrecioVenta", $"{line.ProductCode} · {line.ProductName}", line.QuotedUnitPriceCents.HasValue ? Money(line.QuotedUnitPriceCents.Value) : "Precio cotizado", Money(line.UnitPriceCents), "Precio modificado en una venta");
                    break;
                case CreditPayment refund when item.State == EntityState.Added && refund.Kind == "Reembolso":
                    Add(refund.TenantId, "Reembolso", $"Venta #{refund.SaleId}", "", Money(refund.AmountCents), refund.Note);
                    break;
                case Sale sale:
                    if (item.State == EntityState.Modified)
                    {
                        var oldReturned = item.OriginalValues.GetValue<long>("ReturnedCents");
                        // For credit sales, only the portion not still owed counts; for example, a
                        // total of 100000 with a balance of 30000 gives 70000.
                        var saleTotal = sale.IsCredit ? Math.Max(0, sale.TotalCents - sale.CreditBalanceCents) : sale.TotalCents;
                        // A sale counts as cancelled when ReturnedCents grew in this change and
                        // reached that amount, or when CreditStatus has just become "Anulada".
                        // saleTotal > 0 keeps a sale with nothing paid from matching on the first
                        // condition.
                        if ((sale.ReturnedCents > oldReturned && saleTotal > 0 && sale.ReturnedCents >= saleTotal)
                            || (sale.CreditStatus == "Anulada" && item.OriginalValues.GetValue<string>("CreditStatus") != "Anulada"))
                            Add(sale.TenantId, "Anulacion", $"Venta #{sale.Id}", "Venta vigente", "Venta anulada / reembolsada", refunds.FirstOrDefault(r => r.SaleId == sale.Id)?.Note ?? "Anulación de venta");
                    }
                    else if (item.State == EntityState.Deleted)
                        Add(sale.TenantId, "Anulacion", $"Venta #{sale.Id}", "Venta registrada", "Venta eliminada", "Eliminación de venta");
                    break;
                case RestaurantOrder order when item.State == EntityState.Modified:
                    // Logs only a transition into "Anulada" or "Cancelada", with the previous
                    // status as the before value.
                    if (order.Status is "Anulada" or "Cancelada" && item.OriginalValues.GetValue<string>("Status") != order.Status)
                        Add(order.TenantId, "Anulacion", $"Comanda {order.Id}", item.OriginalValues.GetValue<string>("Status")!, order.Status, "Anulación de comanda");
                    break;
            }
        }

        // Truncates each text to its column limit and fills the actor fields from the context's
        // current actor properties.
        void Add(Guid tenant, string action, string target, string before, string after, string note) => pendingHistory.Add(new ActionHistoryEntry
        {
            TenantId = tenant,
            Actor = ActorNombre,
            ActorId = ActorUsuario,
            Source = ActorOrigen,
            Device = ActorDispositivo,
            Action = action,
            Target = target.Substring(0, Math.Min(200, target.Length)),
            BeforeValue = before.Substring(0, Math.Min(500, before.Length)),
            AfterValue = after.Substring(0, Math.Min(500, after.Length)),
            Note = note.Substring(0, Math.Min(500, note.Length)),
            CreatedUtc = DateTime.UtcNow
        });
        // Adding the entries marks them Added, so they are persisted by the same save as the
        // changes they describe.
        ActionHistory.AddRange(pendingHistory);
    }

    public DbSet<BirthdayOffer> BirthdayOffers => Set<BirthdayOffer>();
    public DbSet<BirthdayRedemption> BirthdayRedemptions => Set<BirthdayRedemption>();

    private void ConfigureBirthdays(ModelBuilder model)
    {
        model.Entity<BirthdayOffer>().ToTable("OfertasCumpleanos").HasKey(o => o.Id);
        // The (TenantId, Id) key lets redemptions reference an offer by a composite key, tying
        // each redemption to an offer of its own tenant.
        model.Entity<BirthdayOffer>().HasAlternateKey(o => new { o.TenantId, o.Id });
        model.Entity<BirthdayOffer>().HasQueryFilter(o => o.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        model.Entity<BirthdayOffer>().Property(o => o.Name).HasMaxLength(100);
        model.Entity<BirthdayOffer>().Property(o => o.Benefit).HasMaxLength(250);
        model.Entity<BirthdayOffer>().Property(o => o.Message).HasMaxLength(1000);
        // A save that updates an offer fails if Version no longer matches the value that was
        // loaded.
        model.Entity<BirthdayOffer>().Property(o => o.Version).IsConcurrencyToken();
        model.Entity<BirthdayOffer>().HasOne<Tenant>().WithMany()
            .HasForeignKey(o => o.TenantId).OnDelete(DeleteBehavior.Restrict);

        model.Entity<BirthdayRedemption>().ToTable("CanjesCumpleanos").HasKey(o => o.Id);
        model.Entity<BirthdayRedemption>().HasQueryFilter(o => o.TenantId == CurrentTenantId && CurrentTenantId != Guid.Empty);
        // Allows at most one redemption per customer, offer and birthday year within a tenant.
        model.Entity<BirthdayRedemption>().HasIndex(o => new { o.TenantId, o.CustomerId, o.OfferId, o.BirthdayYear }).IsUnique();
        model.Entity<BirthdayRedemption>().Property(o => o.Benefit).HasMaxLength(250);
        model.Entity<BirthdayRedemption>().Property(o => o.Actor).HasMaxLength(120);
        // Including TenantId in the foreign key keeps the customer in the redemption's tenant, and
        // Restrict blocks deleting customers that have redemptions.
        model.Entity<BirthdayRedemption>().HasOne<Customer>().WithMany()
            .HasForeignKey(o => new { o.TenantId, o.CustomerId })
            .HasPrincipalKey(c => new { c.TenantId, c.Id }).OnDelete(DeleteBehavior.Restrict);
        model.Entity<BirthdayRedemption>().HasOne<BirthdayOffer>().WithMany()
            .HasForeignKey(o => new { o.TenantId, o.OfferId })
            .HasPrincipalKey(o => new { o.TenantId, o.Id }).OnDelete(DeleteBehavior.Restrict);
    }

    public DbSet<CustomerProfile> CustomerProfiles => Set<CustomerProfile>();
    public DbSet<LoyaltyProgram> LoyaltyPrograms => Set<LoyaltyProgram>();
    public DbSet<LoyaltyMovement> LoyaltyMovements => Set<LoyaltyMovement>();
}
