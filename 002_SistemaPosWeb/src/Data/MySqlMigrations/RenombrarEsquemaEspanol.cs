/*
 * Renames the tables and columns of a MySQL schema as an Entity Framework Core migration, with two
 * static arrays as the one source for both directions. Up walks Tables and then Columns, turning
 * each pair into a raw RENAME statement queued through MigrationBuilder.Sql. Down walks the same
 * arrays backwards with the names swapped. Column entries are keyed by the old table name, so both
 * directions map that key to the new table name through Tables, which is the state the two arrays
 * share. Order matters in each direction, because a column statement must name its table as it is
 * called when that statement runs.
 */
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Data.MySqlMigrations;

/// <summary>
/// Renombra todas las tablas y columnas de MySql del esquema en inglés al
/// esquema en español que usa el código de la aplicación.
///
/// Solo cambia los nombres — tipos, índices y relaciones quedan idénticos,
/// así que la base de datos real de MySql no se reconstruye.
/// </summary>
[DbContext(typeof(MySqlPosDbContext))]
[Migration("20261017050000_RenombrarEsquemaEspanol")]
public sealed class RenombrarEsquemaEspanol : Migration
{
    // (tablaInglés, tablaEspañol)
    private static readonly (string From, string To)[] Tables =
    {
        ("Tenants", "Tiendas"),
        ("Operators", "Operadores"),
        ("Categories", "Categorias"),
        ("Products", "Productos"),
        ("Suppliers", "Proveedores"),
        ("PurchaseOrders", "PedidosCompra"),
        ("PurchaseOrderLines", "LineasPedidoCompra"),
        ("GoodsReceipts", "EntradasMercancia"),
        ("GoodsReceiptLines", "LineasEntradaMercancia"),
        ("SupplierPayments", "PagosProveedores"),
        ("Customers", "Clientes"),
        ("WarrantyInvoices", "FacturasGarantia"),
        ("SaleLine", "LineasVenta"),
        ("InventoryMovements", "MovimientosInventario"),
        ("Sales", "Ventas"),
        ("WarrantyCases", "CasosGarantia"),
        ("PaymentMethodSettings", "ConfiguracionesMediosPago"),
        ("TransferProviders", "ProveedoresTransferencia"),
        ("SaleSettings", "ConfiguracionVentas"),
        ("Promotions", "Promociones"),
    };

    /// <summary>
    /// Each entry is (old table name, old column name, new column name), and the table is always
    /// given by its old name from Tables. Up and Down resolve that key through Tables.First. If a
    /// table named here has no matching From in Tables, First throws InvalidOperationException and
    /// the migration stops there. Only the name is given, with no type or nullability, so RENAME
    /// COLUMN keeps the existing column definition.
    /// </summary>
    private static readonly (string Table, string From, string To)[] Columns =
    {
        // Tenants
        ("Tenants", "Name", "Nombre"),
        ("Tenants", "Slug", "Subdominio"),
        ("Tenants", "CreatedUtc", "CreadoUtc"),
        // Operators
        ("Operators", "TenantId", "TiendaId"),
        ("Operators", "Username", "Usuario"),
        ("Operators", "NormalizedUsername", "UsuarioNormalizado"),
        ("Operators", "PasswordHash", "HashContrasena"),
        // Categories
        ("Categories", "TenantId", "TiendaId"),
        ("Categories", "Name", "Nombre"),
        ("Categories", "NormalizedName", "NombreNormalizado"),
        ("Categories", "Description", "Descripcion"),
        ("Categories", "Active", "Activo"),
        ("Categories", "Version", "Version"),
        // Products
        ("Products", "TenantId", "TiendaId"),
        ("Products", "Code", "Codigo"),
        ("Products", "Name", "Nombre"),
        ("Products", "Category", "Categoria"),
        ("Products", "CategoryId", "CategoriaId"),
        ("Products", "PhotoFileName", "ArchivoFoto"),
        ("Products", "PriceCents", "PrecioCentavos"),
        ("Products", "Stock", "Existencia"),
        ("Products", "TrackStock", "ControlarExistencia"),
        ("Products", "Active", "Activo"),
        ("Products", "Version", "Version"),
        // Suppliers
        ("Suppliers", "TenantId", "TiendaId"),
        ("Suppliers", "Name", "Nombre"),
        ("Suppliers", "Document", "Documento"),
        ("Suppliers", "Contact", "Contacto"),
        ("Suppliers", "Phone", "Telefono"),
        ("Suppliers", "Email", "Correo"),
        ("Suppliers", "Address", "Direccion"),
        ("Suppliers", "CreditDays", "DiasCredito"),
        ("Suppliers", "Active", "Activo"),
        ("Suppliers", "Version", "Version"),
        // PurchaseOrders
        ("PurchaseOrders", "TenantId", "TiendaId"),
        ("PurchaseOrders", "RequestId", "SolicitudId"),
        ("PurchaseOrders", "SupplierId", "ProveedorId"),
        ("PurchaseOrders", "SupplierName", "NombreProveedor"),
        ("PurchaseOrders", "CreatedUtc", "CreadoUtc"),
        ("PurchaseOrders", "Credit", "Credito"),
        ("PurchaseOrders", "CreditDays", "DiasCredito"),
        ("PurchaseOrders", "Note", "Nota"),
        ("PurchaseOrders", "TotalCents", "TotalCentavos"),
        ("PurchaseOrders", "ReceivedCents", "RecibidoCentavos"),
        ("PurchaseOrders", "PaidCents", "PagadoCentavos"),
        ("PurchaseOrders", "FullyReceived", "RecibidoCompleto"),
        ("PurchaseOrders", "Version", "Version"),
        // PurchaseOrderLines
        ("PurchaseOrderLines", "TenantId", "TiendaId"),
        ("PurchaseOrderLines", "PurchaseOrderId", "PedidoCompraId"),
        ("PurchaseOrderLines", "ProductId", "ProductoId"),
        ("PurchaseOrderLines", "ProductName", "NombreProducto"),
        ("PurchaseOrderLines", "ProductCode", "CodigoProducto"),
        ("PurchaseOrderLines", "Quantity", "Cantidad"),
        ("PurchaseOrderLines", "ReceivedQuantity", "CantidadRecibida"),
        ("PurchaseOrderLines", "UnitCostCents", "CostoUnitarioCentavos"),
        // GoodsReceipts
        ("GoodsReceipts", "TenantId", "TiendaId"),
        ("GoodsReceipts", "PurchaseOrderId", "PedidoCompraId"),
        ("GoodsReceipts", "CreatedUtc", "CreadoUtc"),
        ("GoodsReceipts", "DueDate", "FechaVencimiento"),
        ("GoodsReceipts", "Reference", "Referencia"),
        ("GoodsReceipts", "Actor", "Responsable"),
        ("GoodsReceipts", "TotalCents", "TotalCentavos"),
        ("GoodsReceipts", "PaidCents", "PagadoCentavos"),
        ("GoodsReceipts", "Version", "Version"),
        // GoodsReceiptLines
        ("GoodsReceiptLines", "TenantId", "TiendaId"),
        ("GoodsReceiptLines", "GoodsReceiptId", "EntradaMercanciaId"),
        ("GoodsReceiptLines", "PurchaseOrderLineId", "LineaPedidoCompraId"),
        ("GoodsReceiptLines", "Quantity", "Cantidad"),
        ("GoodsReceiptLines", "UnitCostCents", "CostoUnitarioCentavos"),
        // SupplierPayments
        ("SupplierPayments", "TenantId", "TiendaId"),
        ("SupplierPayments", "GoodsReceiptId", "EntradaMercanciaId"),
        ("SupplierPayments", "AmountCents", "MontoCentavos"),
        ("SupplierPayments", "CreatedUtc", "CreadoUtc"),
        ("SupplierPayments", "Method", "Metodo"),
        ("SupplierPayments", "Reference", "Referencia"),
        ("SupplierPayments", "Actor", "Responsable"),
        ("SupplierPayments", "PaymentMethodCode", "CodigoMedioPago"),
        ("SupplierPayments", "TransferProviderId", "ProveedorTransferenciaId"),
        ("SupplierPayments", "TransferProviderName", "NombreProveedorTransferencia"),
        // Customers
        ("Customers", "TenantId", "TiendaId"),
        ("Customers", "Name", "Nombre"),
        ("Customers", "Document", "Documento"),
        ("Customers", "Phone", "Telefono"),
        ("Customers", "Active", "Activo"),
        ("Customers", "Version", "Version"),
        // WarrantyInvoices
        ("WarrantyInvoices", "TenantId", "TiendaId"),
        ("WarrantyInvoices", "WarrantyCaseId", "CasoGarantiaId"),
        ("WarrantyInvoices", "MovementId", "MovimientoId"),
        ("WarrantyInvoices", "ProductId", "ProductoId"),
        ("WarrantyInvoices", "CustomerId", "ClienteId"),
        ("WarrantyInvoices", "SaleId", "VentaId"),
        ("WarrantyInvoices", "StoreName", "NombreTienda"),
        ("WarrantyInvoices", "CustomerName", "NombreCliente"),
        ("WarrantyInvoices", "CustomerDocument", "DocumentoCliente"),
        ("WarrantyInvoices", "CustomerPhone", "TelefonoCliente"),
        ("WarrantyInvoices", "ProductName", "NombreProducto"),
        ("WarrantyInvoices", "ProductCode", "CodigoProducto"),
        ("WarrantyInvoices", "SaleReference", "ReferenciaVenta"),
        ("WarrantyInvoices", "Quantity", "Cantidad"),
        ("WarrantyInvoices", "StockBefore", "ExistenciaAntes"),
        ("WarrantyInvoices", "StockAfter", "ExistenciaDespues"),
        ("WarrantyInvoices", "IssuedUtc", "EmitidoUtc"),
        ("WarrantyInvoices", "Actor", "Responsable"),
        ("WarrantyInvoices", "Note", "Nota"),
        // SaleLine
        ("SaleLine", "TenantId", "TiendaId"),
        ("SaleLine", "SaleId", "VentaId"),
        ("SaleLine", "ProductId", "ProductoId"),
        ("SaleLine", "ProductName", "NombreProducto"),
        ("SaleLine", "ProductCode", "CodigoProducto"),
        ("SaleLine", "UnitPriceCents", "PrecioUnitarioCentavos"),
        ("SaleLine", "Quantity", "Cantidad"),
        ("SaleLine", "OriginalUnitPriceCents", "PrecioUnitarioOriginalCentavos"),
        ("SaleLine", "PriceOverridden", "PrecioModificado"),
        ("SaleLine", "QuotedUnitPriceCents", "PrecioUnitarioCotizadoCentavos"),
        ("SaleLine", "PriceOverrideActor", "ResponsableModificacionPrecio"),
        ("SaleLine", "UnitDiscountCents", "DescuentoUnitarioCentavos"),
        ("SaleLine", "DiscountCents", "DescuentoCentavos"),
        ("SaleLine", "PromotionId", "PromocionId"),
        ("SaleLine", "PromotionName", "NombrePromocion"),
        ("SaleLine", "PromotionKind", "TipoPromocion"),
        ("SaleLine", "PromotionMode", "ModoPromocion"),
        ("SaleLine", "PromotionValue", "ValorPromocion"),
        ("SaleLine", "Version", "Version"),
        // InventoryMovements
        ("InventoryMovements", "TenantId", "TiendaId"),
        ("InventoryMovements", "ProductId", "ProductoId"),
        ("InventoryMovements", "SaleId", "VentaId"),
        ("InventoryMovements", "ProductName", "NombreProducto"),
        ("InventoryMovements", "ProductCode", "CodigoProducto"),
        ("InventoryMovements", "Kind", "Tipo"),
        ("InventoryMovements", "QuantityDelta", "VariacionCantidad"),
        ("InventoryMovements", "StockAfter", "ExistenciaDespues"),
        ("InventoryMovements", "Note", "Nota"),
        ("InventoryMovements", "Actor", "Responsable"),
        ("InventoryMovements", "CreatedUtc", "CreadoUtc"),
        ("InventoryMovements", "WarrantyQuantityDelta", "VariacionCantidadGarantia"),
        ("InventoryMovements", "WarrantyStockAfter", "ExistenciaGarantiaDespues"),
        ("InventoryMovements", "GoodsReceiptId", "EntradaMercanciaId"),
        ("InventoryMovements", "WarrantyCaseId", "CasoGarantiaId"),
        ("InventoryMovements", "SupplierId", "ProveedorId"),
        ("InventoryMovements", "SupplierName", "NombreProveedor"),
        ("InventoryMovements", "SupplierReference", "ReferenciaProveedor"),
        // Sales
        ("Sales", "TenantId", "TiendaId"),
        ("Sales", "DiscountCents", "DescuentoCentavos"),
        ("Sales", "SubtotalCents", "SubtotalCentavos"),
        ("Sales", "DeliveryCents", "DomicilioCentavos"),
        ("Sales", "IsDelivery", "EsDomicilio"),
        ("Sales", "VatCents", "IvaCentavos"),
        ("Sales", "VatBasisPoints", "IvaPuntosBase"),
        ("Sales", "VatEnabled", "IvaActivo"),
        ("Sales", "VatIncluded", "IvaIncluido"),
        ("Sales", "TaxDelivery", "IvaDomicilio"),
        ("Sales", "PaymentMethodCode", "CodigoMedioPago"),
        ("Sales", "PaymentKind", "TipoPago"),
        ("Sales", "TransferProviderId", "ProveedorTransferenciaId"),
        ("Sales", "TransferProviderName", "NombreProveedorTransferencia"),
        ("Sales", "CustomerId", "ClienteId"),
        ("Sales", "CustomerName", "NombreCliente"),
        ("Sales", "Version", "Version"),
        ("Sales", "RequestId", "SolicitudId"),
        ("Sales", "CreatedUtc", "CreadoUtc"),
        ("Sales", "PaymentMethod", "MedioPago"),
        ("Sales", "TotalCents", "TotalCentavos"),
        ("Sales", "ReceivedCents", "RecibidoCentavos"),
        // WarrantyCases
        ("WarrantyCases", "TenantId", "TiendaId"),
        ("WarrantyCases", "ProductId", "ProductoId"),
        ("WarrantyCases", "Source", "Origen"),
        ("WarrantyCases", "SupplierId", "ProveedorId"),
        ("WarrantyCases", "CustomerId", "ClienteId"),
        ("WarrantyCases", "SaleLineId", "LineaVentaId"),
        ("WarrantyCases", "ValidationState", "EstadoValidacion"),
        ("WarrantyCases", "InventoryState", "EstadoInventario"),
        ("WarrantyCases", "ReplacementDelivered", "ReemplazoEntregado"),
        ("WarrantyCases", "Quantity", "Cantidad"),
        ("WarrantyCases", "PartyName", "NombreParte"),
        ("WarrantyCases", "Reference", "Referencia"),
        ("WarrantyCases", "Note", "Nota"),
        ("WarrantyCases", "State", "Estado"),
        ("WarrantyCases", "Resolution", "Resolucion"),
        ("WarrantyCases", "CreatedUtc", "CreadoUtc"),
        ("WarrantyCases", "ResolvedUtc", "ResueltoUtc"),
        ("WarrantyCases", "Actor", "Responsable"),
        ("WarrantyCases", "Version", "Version"),
        // PaymentMethodSettings
        ("PaymentMethodSettings", "TenantId", "TiendaId"),
        ("PaymentMethodSettings", "Code", "Codigo"),
        ("PaymentMethodSettings", "Name", "Nombre"),
        ("PaymentMethodSettings", "NormalizedName", "NombreNormalizado"),
        ("PaymentMethodSettings", "Kind", "Tipo"),
        ("PaymentMethodSettings", "Active", "Activo"),
        ("PaymentMethodSettings", "Version", "Version"),
        // TransferProviders
        ("TransferProviders", "TenantId", "TiendaId"),
        ("TransferProviders", "Name", "Nombre"),
        ("TransferProviders", "NormalizedName", "NombreNormalizado"),
        ("TransferProviders", "Active", "Activo"),
        ("TransferProviders", "Version", "Version"),
        // SaleSettings
        ("SaleSettings", "TenantId", "TiendaId"),
        ("SaleSettings", "DeliveryEnabled", "DomicilioActivo"),
        ("SaleSettings", "DeliveryBaseCents", "DomicilioBaseCentavos"),
        ("SaleSettings", "VatEnabled", "IvaActivo"),
        ("SaleSettings", "VatBasisPoints", "IvaPuntosBase"),
        ("SaleSettings", "VatIncluded", "IvaIncluido"),
        ("SaleSettings", "TaxDelivery", "IvaDomicilio"),
        ("SaleSettings", "Version", "Version"),
        // Promotions
        ("Promotions", "TenantId", "TiendaId"),
        ("Promotions", "ProductId", "ProductoId"),
        ("Promotions", "Name", "Nombre"),
        ("Promotions", "Kind", "Tipo"),
        ("Promotions", "Mode", "Modo"),
        ("Promotions", "Value", "Valor"),
        ("Promotions", "StartsOn", "IniciaEl"),
        ("Promotions", "EndsOn", "TerminaEl"),
        ("Promotions", "Active", "Activo"),
        ("Promotions", "Version", "Version"),
    };

    /// <summary>
    /// Queues every table rename before any column rename. The queued statements run in the order
    /// they are added, so by the time the column statements run, the tables already carry their new
    /// names.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Emits one RENAME TABLE per pair, in array order. Each pair must name an existing table
        // and a name not yet taken, or MySQL rejects the statement.
        foreach (var (from, to) in Tables)
        {
            // Backticks quote both names as MySQL identifiers, so ("SaleLine", "LineasVenta")
            // becomes RENAME TABLE `SaleLine` TO `LineasVenta`;. MySQL commits each DDL statement
            // on its own, so if a later statement fails, the renames already executed stay in
            // place.
            migrationBuilder.Sql($"RENAME TABLE `{from}` TO `{to}`;");
        }

        // Column pairs run in array order. Listing the same old column twice for one table would
        // fail on the second statement, because after the first one that name no longer exists.
        foreach (var (table, from, to) in Columns)
        {
            // Translates the old table key into the name the table has after the loop above. For
            // example, ("Operators", "TenantId", "TiendaId") finds ("Operators", "Operadores") and
            // yields ALTER TABLE `Operadores` RENAME COLUMN `TenantId` TO `TiendaId`;. The lookup
            // is a linear search over the 20 table pairs for every column entry.
            var tableTo = Tables.First(x => x.From == table).To;
            // RENAME COLUMN changes only the name and leaves the column definition as it was,
            // which matches the class summary's promise that types, indexes and relations stay the
            // same.
            migrationBuilder.Sql($"ALTER TABLE `{tableTo}` RENAME COLUMN `{from}` TO `{to}`;");
        }
    }

    /// <summary>
    /// Undoes Up in the opposite order: columns first, while the tables still have their new names,
    /// and then the tables themselves. If the table loop ran first, every ALTER TABLE below would
    /// target a name that no longer exists.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Enumerable.Reverse yields the entries last to first without changing the static array,
        // so Up still sees the original order if it runs later in the same process.
        foreach (var (table, from, to) in Enumerable.Reverse(Columns))
        {
            // Uses the same lookup as in Up. The table still has its new name here because the
            // table loop below has not run yet.
            var tableTo = Tables.First(x => x.From == table).To;
            // From and to are swapped relative to Up. For the Operators example this emits ALTER
            // TABLE `Operadores` RENAME COLUMN `TiendaId` TO `TenantId`;.
            migrationBuilder.Sql($"ALTER TABLE `{tableTo}` RENAME COLUMN `{to}` TO `{from}`;");
        }

        // Tables are renamed back last to first, each from its new name to its old one. This
        // mirrors Up exactly, because every pair in Tables is reversed here and none is skipped.
        foreach (var (from, to) in Enumerable.Reverse(Tables))
        {
            // For ("Tenants", "Tiendas"), the first pair in the array, this emits RENAME TABLE
            // `Tiendas` TO `Tenants`; as the last statement Down queues.
            migrationBuilder.Sql($"RENAME TABLE `{to}` TO `{from}`;");
        }
    }

    /// <summary>
    /// Supplies the target model that EF Core attaches to this migration. Nothing in this method
    /// adds the renamed names itself; the whole model comes from InitialMySqlModel.Build.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        InitialMySqlModel.Build(modelBuilder);
    }
}
