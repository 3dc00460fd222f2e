/*
 * Overrides EF Core model customization so that the OnlineOrder and OnlineOrderLine properties are
 * stored under Spanish physical column names in the desktop SQLite database. Each Customize call
 * first runs the default customization, then renames the columns on the finished configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SistemaPos.Web.Domain;

namespace Draredor.Desktop.Server;

/// <summary>
/// Asigna a los pedidos en linea y a sus lineas los nombres de columnas fisicas
/// en español que usa el SQLite de escritorio.
/// </summary>
public sealed class DesktopModelCustomizer : ModelCustomizer
{
    public DesktopModelCustomizer(ModelCustomizerDependencies dependencies)
        : base(dependencies)
    {
    }

    public override void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        // The base implementation runs the context's OnModelCreating, so the column names set
        // afterwards take precedence over any names configured there.
        base.Customize(modelBuilder, context);

        // Entity registers the type in the model if it is not already present; any property not
        // listed keeps its convention-based column name.
        var order = modelBuilder.Entity<OnlineOrder>();
        order.Property(x => x.TenantId).HasColumnName("TiendaId");
        order.Property(x => x.PublicToken).HasColumnName("TokenPublico");
        order.Property(x => x.CustomerName).HasColumnName("NombreCliente");
        order.Property(x => x.CustomerPhone).HasColumnName("TelefonoCliente");
        order.Property(x => x.CustomerAddress).HasColumnName("DireccionCliente");
        order.Property(x => x.FulfillmentMode).HasColumnName("ModoEntrega");
        order.Property(x => x.Status).HasColumnName("Estado");
        order.Property(x => x.PaymentStatus).HasColumnName("EstadoPago");
        order.Property(x => x.Note).HasColumnName("Nota");
        order.Property(x => x.TotalCents).HasColumnName("TotalCentavos");
        order.Property(x => x.CreatedUtc).HasColumnName("CreadoUtc");

        // Line properties reuse the order's tenant column name, so both tables share the TiendaId
        // column name.
        var line = modelBuilder.Entity<OnlineOrderLine>();
        line.Property(x => x.TenantId).HasColumnName("TiendaId");
        line.Property(x => x.OrderId).HasColumnName("PedidoId");
        line.Property(x => x.ProductId).HasColumnName("ProductoId");
        line.Property(x => x.ProductName).HasColumnName("NombreProducto");
        line.Property(x => x.ProductCode).HasColumnName("CodigoProducto");
        line.Property(x => x.UnitPriceCents).HasColumnName("PrecioUnitarioCentavos");
        line.Property(x => x.Quantity).HasColumnName("Cantidad");
        line.Property(x => x.TotalCents).HasColumnName("TotalCentavos");
    }
}
