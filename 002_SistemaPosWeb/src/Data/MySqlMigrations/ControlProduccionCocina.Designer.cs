using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using SistemaPos.Web.Data;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    public partial class ControlProduccionCocina : Migration
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .UseCollation("utf8mb4_bin")
                .HasAnnotation("ProductVersion", "9.0.21")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            MySqlModelBuilderExtensions.HasCharSet(modelBuilder, "utf8mb4");
            MySqlModelBuilderExtensions.AutoIncrementColumns(modelBuilder);

            modelBuilder.Entity("SistemaPos.Web.Domain.BusinessOrganization", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("Nombre");

                    b.HasKey("Id");

                    b.ToTable("Organizaciones", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.CashShift", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CerradoUtc");

                    b.Property<long?>("ClosingAmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CierreCentavos");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<DateTime>("OpenedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("AbiertoUtc");

                    b.Property<long>("OpeningAmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("AperturaCentavos");

                    b.Property<int>("OperatorId")
                        .HasColumnType("int")
                        .HasColumnName("OperadorId");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreOperador");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Estado");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Status", "OperatorId");

                    b.ToTable("TurnosCaja", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Category", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Descripcion");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Nombre");

                    b.Property<string>("NormalizedName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreNormalizado");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "NormalizedName")
                        .IsUnique();

                    b.ToTable("Categorias");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.CreditPayment", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("varchar(80)")
                        .HasColumnName("Responsable");

                    b.Property<long>("AmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("MontoCentavos");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Tipo");

                    b.Property<string>("Method")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Metodo");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<int>("SaleId")
                        .HasColumnType("int")
                        .HasColumnName("VentaId");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "SaleId");

                    b.ToTable("PagosCredito", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Customer", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Document")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Documento");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Telefono");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Document")
                        .IsUnique();

                    b.ToTable("Clientes");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.DishRecipeLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<int>("DishProductId")
                        .HasColumnType("int")
                        .HasColumnName("PlatoProductoId");

                    b.Property<int>("IngredientId")
                        .HasColumnType("int")
                        .HasColumnName("IngredienteId");

                    b.Property<bool>("Optional")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Opcional");

                    b.Property<decimal>("Quantity")
                        .HasPrecision(14, 3)
                        .HasColumnType("decimal(14,3)")
                        .HasColumnName("Cantidad");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Unidad");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "DishProductId", "IngredientId")
                        .IsUnique();

                    b.ToTable("RecetasPlato", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.EmployeeProfile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Document")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("Documento");

                    b.Property<string>("FullName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreCompleto");

                    b.Property<long>("HourlyRateCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TarifaHoraCentavos");

                    b.Property<int>("OperatorId")
                        .HasColumnType("int")
                        .HasColumnName("OperadorId");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Telefono");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Rol");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "OperatorId")
                        .IsUnique();

                    b.ToTable("PerfilesEmpleados", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Expense", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<long>("AmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("MontoCentavos");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Categoria");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Descripcion");

                    b.Property<int>("OperatorId")
                        .HasColumnType("int")
                        .HasColumnName("OperadorId");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreOperador");

                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("MedioPago");

                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Referencia");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CreatedUtc");

                    b.ToTable("Gastos", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.ExpenseCategory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Nombre");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("CategoriasGasto", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceipt", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Responsable");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<DateTime>("DueDate")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("FechaVencimiento");

                    b.Property<long>("PaidCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PagadoCentavos");

                    b.Property<int>("PurchaseOrderId")
                        .HasColumnType("int")
                        .HasColumnName("PedidoCompraId");

                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Referencia");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "DueDate");

                    b.HasIndex("TenantId", "PurchaseOrderId");

                    b.ToTable("EntradasMercancia", t =>
                        {
                            t.HasCheckConstraint("CK_GoodsReceipt_Balance", "TotalCents > 0 AND PaidCents >= 0 AND PaidCents <= TotalCents");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceiptLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<Guid>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("GoodsReceiptId"),
                        "ascii");

                    b.Property<int>("PurchaseOrderLineId")
                        .HasColumnType("int")
                        .HasColumnName("LineaPedidoCompraId");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("UnitCostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoUnitarioCentavos");

                    b.HasKey("Id");

                    b.HasAlternateKey("TenantId", "Id");

                    b.HasIndex("TenantId", "GoodsReceiptId");

                    b.HasIndex("TenantId", "PurchaseOrderLineId");

                    b.ToTable("LineasEntradaMercancia", t =>
                        {
                            t.HasCheckConstraint("CK_GoodsReceiptLine_Quantity", "Quantity > 0 AND UnitCostCents > 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.HeldSale", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("CartJson")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("CarritoJson");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<int?>("CustomerId")
                        .HasColumnType("int")
                        .HasColumnName("ClienteId");

                    b.Property<bool>("IsDelivery")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("EsDomicilio");

                    b.Property<string>("Label")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Etiqueta");

                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("MedioPago");

                    b.Property<decimal>("Received")
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("Recibido");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("RequestId"),
                        "ascii");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("TransferProviderId"),
                        "ascii");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ActualizadoUtc");

                    b.Property<string>("UserKey")
                        .IsRequired()
                        .HasMaxLength(190)
                        .HasColumnType("varchar(190)")
                        .HasColumnName("ClaveUsuario");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "UserKey", "UpdatedUtc");

                    b.ToTable("VentasEnEspera", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.InventoryMovement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("varchar(80)")
                        .HasColumnName("Responsable");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<Guid?>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("GoodsReceiptId"),
                        "ascii");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Tipo");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<string>("ProductCode")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("CodigoProducto");

                    b.Property<int>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("NombreProducto");

                    b.Property<int>("QuantityDelta")
                        .HasColumnType("int")
                        .HasColumnName("VariacionCantidad");

                    b.Property<int?>("SaleId")
                        .HasColumnType("int")
                        .HasColumnName("VentaId");

                    b.Property<int>("StockAfter")
                        .HasColumnType("int")
                        .HasColumnName("ExistenciaDespues");

                    b.Property<int?>("SupplierId")
                        .HasColumnType("int")
                        .HasColumnName("ProveedorId");

                    b.Property<string>("SupplierName")
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("NombreProveedor");

                    b.Property<string>("SupplierReference")
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("ReferenciaProveedor");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid?>("WarrantyCaseId")
                        .HasColumnType("char(36)")
                        .HasColumnName("CasoGarantiaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("WarrantyCaseId"),
                        "ascii");

                    b.Property<int>("WarrantyQuantityDelta")
                        .HasColumnType("int")
                        .HasColumnName("VariacionCantidadGarantia");

                    b.Property<int?>("WarrantyStockAfter")
                        .HasColumnType("int")
                        .HasColumnName("ExistenciaGarantiaDespues");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CreatedUtc");

                    b.HasIndex("TenantId", "GoodsReceiptId");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleId");

                    b.HasIndex("TenantId", "SupplierId");

                    b.HasIndex("TenantId", "WarrantyCaseId");

                    b.ToTable("MovimientosInventario");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Operator", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<string>("NormalizedUsername")
                        .IsRequired()
                        .HasMaxLength(191)
                        .HasColumnType("varchar(191)")
                        .HasColumnName("UsuarioNormalizado");

                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("HashContrasena");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Usuario");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "NormalizedUsername")
                        .IsUnique();

                    b.ToTable("Operadores");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.OperatorPermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Allowed")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Permitido");

                    b.Property<string>("Module")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Modulo");

                    b.Property<int>("OperatorId")
                        .HasColumnType("int")
                        .HasColumnName("OperadorId");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "OperatorId", "Module")
                        .IsUnique();

                    b.ToTable("PermisosUsuarios", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PaymentMethodSetting", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<string>("Code")
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("Codigo");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Tipo");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Nombre");

                    b.Property<string>("NormalizedName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreNormalizado");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("TenantId", "Code");

                    b.HasIndex("TenantId", "NormalizedName")
                        .IsUnique();

                    b.ToTable("ConfiguracionesMediosPago");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PayrollSettlement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<long>("GrossCents")
                        .HasColumnType("bigint")
                        .HasColumnName("BrutoCentavos");

                    b.Property<long>("HourlyRateCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TarifaHoraCentavos");

                    b.Property<decimal>("HoursWorked")
                        .HasPrecision(10, 2)
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("HorasTrabajadas");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<int>("OperatorId")
                        .HasColumnType("int")
                        .HasColumnName("OperadorId");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreOperador");

                    b.Property<DateTime>("PaidUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("PagadoUtc");

                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("MedioPago");

                    b.Property<DateTime>("PeriodEndUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("PeriodoFinUtc");

                    b.Property<DateTime>("PeriodStartUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("PeriodoInicioUtc");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Estado");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "OperatorId", "PeriodStartUtc", "PeriodEndUtc")
                        .IsUnique();

                    b.ToTable("LiquidacionesNomina", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Product", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Categoria");

                    b.Property<int?>("CategoryId")
                        .HasColumnType("int")
                        .HasColumnName("CategoriaId");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(191)
                        .HasColumnType("varchar(191)")
                        .HasColumnName("Codigo");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Nombre");

                    b.Property<string>("PhotoFileName")
                        .HasColumnType("longtext")
                        .HasColumnName("ArchivoFoto");

                    b.Property<long>("PriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioCentavos");

                    b.Property<int>("Stock")
                        .HasColumnType("int")
                        .HasColumnName("Existencia");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<bool>("TrackStock")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("tinyint(1)")
                        .HasDefaultValue(true)
                        .HasColumnName("ControlarExistencia");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CategoryId");

                    b.HasIndex("TenantId", "Code")
                        .IsUnique();

                    b.ToTable("Productos", t =>
                        {
                            t.HasCheckConstraint("CK_Product_Price", "PriceCents > 0");

                            t.HasCheckConstraint("CK_Product_Stock", "Stock >= 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Promotion", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("Id")
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<DateTime?>("EndsOn")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("TerminaEl");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Tipo");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Modo");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<int>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<DateTime?>("StartsOn")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("IniciaEl");

                    b.Property<long>("Value")
                        .HasColumnType("bigint")
                        .HasColumnName("Valor");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("TenantId", "Id");

                    b.HasIndex("TenantId", "ProductId", "Active");

                    b.ToTable("Promociones", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_Promotion_Dates", "StartsOn IS NULL OR EndsOn IS NULL OR EndsOn >= StartsOn");

                            t.HasCheckConstraint("CK_Promotion_Kind", "Kind IN ('Oferta', 'Descuento')");

                            t.HasCheckConstraint("CK_Promotion_Value", "Value > 0 AND ((Mode = 'Porcentaje' AND Value <= 10000) OR (Mode IN ('Monto', 'Precio') AND Value <= 1000000000))");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<bool>("Credit")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Credito");

                    b.Property<int>("CreditDays")
                        .HasColumnType("int")
                        .HasColumnName("DiasCredito");

                    b.Property<bool>("FullyReceived")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("RecibidoCompleto");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<long>("PaidCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PagadoCentavos");

                    b.Property<long>("ReceivedCents")
                        .HasColumnType("bigint")
                        .HasColumnName("RecibidoCentavos");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("RequestId"),
                        "ascii");

                    b.Property<int>("SupplierId")
                        .HasColumnType("int")
                        .HasColumnName("ProveedorId");

                    b.Property<string>("SupplierName")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("NombreProveedor");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "RequestId")
                        .IsUnique();

                    b.HasIndex("TenantId", "SupplierId");

                    b.ToTable("PedidosCompra", t =>
                        {
                            t.HasCheckConstraint("CK_PurchaseOrder_Balance", "TotalCents > 0 AND ReceivedCents >= 0 AND ReceivedCents <= TotalCents AND PaidCents >= 0 AND PaidCents <= ReceivedCents");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrderLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<string>("ProductCode")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("CodigoProducto");

                    b.Property<int>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("NombreProducto");

                    b.Property<int>("PurchaseOrderId")
                        .HasColumnType("int")
                        .HasColumnName("PedidoCompraId");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<int>("ReceivedQuantity")
                        .HasColumnType("int")
                        .HasColumnName("CantidadRecibida");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("UnitCostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoUnitarioCentavos");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "PurchaseOrderId");

                    b.ToTable("LineasPedidoCompra", t =>
                        {
                            t.HasCheckConstraint("CK_PurchaseOrderLine_Quantity", "Quantity > 0 AND ReceivedQuantity >= 0 AND ReceivedQuantity <= Quantity AND UnitCostCents > 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantIngredient", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<long>("CostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoCentavos");

                    b.Property<decimal>("MinimumQuantity")
                        .HasPrecision(14, 3)
                        .HasColumnType("decimal(14,3)")
                        .HasColumnName("CantidadMinima");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("Nombre");

                    b.Property<decimal>("StockQuantity")
                        .HasPrecision(14, 3)
                        .HasColumnType("decimal(14,3)")
                        .HasColumnName("ExistenciaCantidad");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Unidad");

                    b.Property<Guid>("Version")
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("IngredientesRestaurante", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierGroup", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<int>("MaximumSelections")
                        .HasColumnType("int")
                        .HasColumnName("MaximoSelecciones");

                    b.Property<int>("MinimumSelections")
                        .HasColumnType("int")
                        .HasColumnName("MinimoSelecciones");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<bool>("Required")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Obligatorio");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.ToTable("GruposComplementos", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierOption", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<long>("AdditionalPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioAdicionalCentavos");

                    b.Property<Guid>("ModifierGroupId")
                        .HasColumnType("char(36)")
                        .HasColumnName("GrupoComplementoId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("ModifierGroupId"),
                        "ascii");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ModifierGroupId");

                    b.ToTable("OpcionesComplemento", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrder", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CerradoUtc");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("CustomerName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreCliente");

                    b.Property<int>("EstimatedMinutes")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(15)
                        .HasColumnType("int")
                        .HasColumnName("MinutosEstimados");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreOperador");

                    b.Property<int>("Priority")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0)
                        .HasColumnType("int")
                        .HasColumnName("Prioridad");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Estado");

                    b.Property<int?>("TableId")
                        .HasColumnType("int")
                        .HasColumnName("MesaId");

                    b.Property<string>("TableName")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreMesa");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.ToTable("ComandasRestaurante", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrderLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<int?>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreProducto");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<Guid>("RestaurantOrderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ComandaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("RestaurantOrderId"),
                        "ascii");

                    b.Property<string>("Station")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Estacion")
                        .HasDefaultValue("Cocina");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "RestaurantOrderId");

                    b.ToTable("LineasComanda", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantSpace", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Nombre");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("EspaciosRestaurante", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantTable", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<int>("Capacity")
                        .HasColumnType("int")
                        .HasColumnName("Capacidad");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Nombre");

                    b.Property<string>("SpaceName")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreEspacio");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Estado");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("MesasRestaurante", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Sale", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<long>("CreditBalanceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("SaldoCreditoCentavos");

                    b.Property<DateTime?>("CreditDueUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("VencimientoCreditoUtc");

                    b.Property<int>("CreditInstallments")
                        .HasColumnType("int")
                        .HasColumnName("CuotasCredito");

                    b.Property<int>("CreditInterestBasisPoints")
                        .HasColumnType("int")
                        .HasColumnName("InteresCreditoPuntosBase");

                    b.Property<long>("CreditInterestCents")
                        .HasColumnType("bigint")
                        .HasColumnName("InteresCreditoCentavos");

                    b.Property<string>("CreditStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("EstadoCredito");

                    b.Property<int?>("CreditTermDays")
                        .HasColumnType("int")
                        .HasColumnName("DiasCreditoVenta");

                    b.Property<int?>("CustomerId")
                        .HasColumnType("int")
                        .HasColumnName("ClienteId");

                    b.Property<string>("CustomerName")
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("NombreCliente");

                    b.Property<long>("DeliveryCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DomicilioCentavos");

                    b.Property<long>("DiscountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DescuentoCentavos");

                    b.Property<bool>("IsCredit")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("EsCredito");

                    b.Property<bool>("IsDelivery")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("EsDomicilio");

                    b.Property<string>("PaymentKind")
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("TipoPago");

                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("MedioPago");

                    b.Property<string>("PaymentMethodCode")
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("CodigoMedioPago");

                    b.Property<long>("ReceivedCents")
                        .HasColumnType("bigint")
                        .HasColumnName("RecibidoCentavos");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("RequestId"),
                        "ascii");

                    b.Property<long?>("SubtotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("SubtotalCentavos");

                    b.Property<bool>("TaxDelivery")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaDomicilio");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("TransferProviderId"),
                        "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.Property<int>("VatBasisPoints")
                        .HasColumnType("int")
                        .HasColumnName("IvaPuntosBase");

                    b.Property<long>("VatCents")
                        .HasColumnType("bigint")
                        .HasColumnName("IvaCentavos");

                    b.Property<bool>("VatEnabled")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaActivo");

                    b.Property<bool>("VatIncluded")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaIncluido");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CustomerId");

                    b.HasIndex("TenantId", "RequestId")
                        .IsUnique();

                    b.ToTable("Ventas");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleDraft", b =>
                {
                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<string>("UserKey")
                        .HasMaxLength(190)
                        .HasColumnType("varchar(190)")
                        .HasColumnName("ClaveUsuario");

                    b.Property<string>("CartJson")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("CarritoJson");

                    b.Property<int?>("CustomerId")
                        .HasColumnType("int")
                        .HasColumnName("ClienteId");

                    b.Property<bool>("IsDelivery")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("EsDomicilio");

                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("MedioPago");

                    b.Property<decimal>("Received")
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("Recibido");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("RequestId"),
                        "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("TransferProviderId"),
                        "ascii");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ActualizadoUtc");

                    b.Property<Guid>("Version")
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("TenantId", "UserKey");

                    b.ToTable("BorradoresVenta", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<long>("DiscountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DescuentoCentavos");

                    b.Property<long?>("OriginalUnitPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioUnitarioOriginalCentavos");

                    b.Property<bool>("PriceOverridden")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("PrecioModificado");

                    b.Property<string>("PriceOverrideActor")
                        .HasColumnType("longtext")
                        .HasColumnName("ResponsableModificacionPrecio");

                    b.Property<string>("ProductCode")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("CodigoProducto");

                    b.Property<int>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("NombreProducto");

                    b.Property<Guid?>("PromotionId")
                        .HasColumnType("char(36)")
                        .HasColumnName("PromocionId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("PromotionId"),
                        "ascii");

                    b.Property<string>("PromotionKind")
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("TipoPromocion");

                    b.Property<string>("PromotionMode")
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("ModoPromocion");

                    b.Property<string>("PromotionName")
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("NombrePromocion");

                    b.Property<long?>("PromotionValue")
                        .HasColumnType("bigint")
                        .HasColumnName("ValorPromocion");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<long?>("QuotedUnitPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioUnitarioCotizadoCentavos");

                    b.Property<int>("SaleId")
                        .HasColumnType("int")
                        .HasColumnName("VentaId");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("UnitDiscountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DescuentoUnitarioCentavos");

                    b.Property<long>("UnitPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioUnitarioCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleId");

                    b.ToTable("LineasVenta", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SalePayment", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<long>("AmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("MontoCentavos");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Tipo");

                    b.Property<string>("MethodCode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("CodigoMedio");

                    b.Property<string>("MethodName")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreMedio");

                    b.Property<int>("SaleId")
                        .HasColumnType("int")
                        .HasColumnName("VentaId");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("TransferProviderId"),
                        "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "SaleId");

                    b.ToTable("PagosVenta", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleSettings", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<long>("DeliveryBaseCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DomicilioBaseCentavos");

                    b.Property<bool>("DeliveryEnabled")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("DomicilioActivo");

                    b.Property<bool>("PublicMenuEnabled")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("MenuPublicoActivo");

                    b.Property<bool>("TaxDelivery")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaDomicilio");

                    b.Property<int>("VatBasisPoints")
                        .HasColumnType("int")
                        .HasColumnName("IvaPuntosBase");

                    b.Property<bool>("VatEnabled")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaActivo");

                    b.Property<bool>("VatIncluded")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaIncluido");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("TenantId");

                    b.ToTable("ConfiguracionVentas", t =>
                        {
                            t.HasCheckConstraint("CK_SaleSettings_Delivery", "DeliveryBaseCents >= 0 AND DeliveryBaseCents <= 1000000000");

                            t.HasCheckConstraint("CK_SaleSettings_Vat", "VatBasisPoints >= 0 AND VatBasisPoints <= 10000");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Supplier", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Address")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("varchar(200)")
                        .HasColumnName("Direccion");

                    b.Property<string>("Contact")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Contacto");

                    b.Property<int>("CreditDays")
                        .HasColumnType("int")
                        .HasColumnName("DiasCredito");

                    b.Property<string>("Document")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Documento");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("Correo");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("Telefono");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Document")
                        .IsUnique();

                    b.ToTable("Proveedores");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SupplierPayment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Responsable");

                    b.Property<long>("AmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("MontoCentavos");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<Guid>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("GoodsReceiptId"),
                        "ascii");

                    b.Property<string>("Method")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Metodo");

                    b.Property<string>("PaymentMethodCode")
                        .HasMaxLength(40)
                        .HasColumnType("varchar(40)")
                        .HasColumnName("CodigoMedioPago");

                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Referencia");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid?>("TransferProviderId"),
                        "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.HasKey("Id");

                    b.HasAlternateKey("TenantId", "Id");

                    b.HasIndex("TenantId", "GoodsReceiptId", "CreatedUtc");

                    b.ToTable("PagosProveedores", t =>
                        {
                            t.HasCheckConstraint("CK_SupplierPayment_Amount", "AmountCents > 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Tenant", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("BusinessType")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("TipoNegocio");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<bool>("IsHeadquarters")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("EsSedePrincipal");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("char(36)")
                        .HasColumnName("OrganizacionId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("OrganizationId"),
                        "ascii");

                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(63)
                        .HasColumnType("varchar(63)")
                        .HasColumnName("Subdominio");

                    b.HasKey("Id");

                    b.HasIndex("OrganizationId");

                    b.HasIndex("Slug")
                        .IsUnique();

                    b.ToTable("Tiendas");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.TransferProvider", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("Id")
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("Nombre");

                    b.Property<string>("NormalizedName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreNormalizado");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("TenantId", "Id");

                    b.HasIndex("TenantId", "NormalizedName")
                        .IsUnique();

                    b.ToTable("ProveedoresTransferencia");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyCase", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Id"),
                        "ascii");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("varchar(80)")
                        .HasColumnName("Responsable");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<int?>("CustomerId")
                        .HasColumnType("int")
                        .HasColumnName("ClienteId");

                    b.Property<string>("InventoryState")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("EstadoInventario")
                        .HasDefaultValue("En garantía");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<string>("PartyName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("NombreParte");

                    b.Property<int>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Referencia");

                    b.Property<bool>("ReplacementDelivered")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("ReemplazoEntregado");

                    b.Property<string>("Resolution")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Resolucion");

                    b.Property<DateTime?>("ResolvedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ResueltoUtc");

                    b.Property<int?>("SaleLineId")
                        .HasColumnType("int")
                        .HasColumnName("LineaVentaId");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Origen");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Estado");

                    b.Property<int?>("SupplierId")
                        .HasColumnType("int")
                        .HasColumnName("ProveedorId");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<string>("ValidationState")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("EstadoValidacion")
                        .HasDefaultValue("Pendiente");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("Version"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CreatedUtc");

                    b.HasIndex("TenantId", "CustomerId");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleLineId");

                    b.HasIndex("TenantId", "SupplierId");

                    b.ToTable("CasosGarantia", t =>
                        {
                            t.HasCheckConstraint("CK_WarrantyCase_Quantity", "Quantity > 0 AND Quantity <= 1000000");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyInvoice", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(
                        b.Property<int>("Id"));

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("varchar(80)")
                        .HasColumnName("Responsable");

                    b.Property<string>("CustomerDocument")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("DocumentoCliente");

                    b.Property<int?>("CustomerId")
                        .HasColumnType("int")
                        .HasColumnName("ClienteId");

                    b.Property<string>("CustomerName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("NombreCliente");

                    b.Property<string>("CustomerPhone")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("varchar(30)")
                        .HasColumnName("TelefonoCliente");

                    b.Property<DateTime>("IssuedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("EmitidoUtc");

                    b.Property<Guid>("MovementId")
                        .HasColumnType("char(36)")
                        .HasColumnName("MovimientoId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("MovementId"),
                        "ascii");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    b.Property<string>("ProductCode")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("CodigoProducto");

                    b.Property<int>("ProductId")
                        .HasColumnType("int")
                        .HasColumnName("ProductoId");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("NombreProducto");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<int?>("SaleId")
                        .HasColumnType("int")
                        .HasColumnName("VentaId");

                    b.Property<string>("SaleReference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("ReferenciaVenta");

                    b.Property<int>("StockAfter")
                        .HasColumnType("int")
                        .HasColumnName("ExistenciaDespues");

                    b.Property<int>("StockBefore")
                        .HasColumnType("int")
                        .HasColumnName("ExistenciaAntes");

                    b.Property<string>("StoreName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("NombreTienda");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("TenantId"),
                        "ascii");

                    b.Property<Guid>("WarrantyCaseId")
                        .HasColumnType("char(36)")
                        .HasColumnName("CasoGarantiaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        b.Property<Guid>("WarrantyCaseId"),
                        "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CustomerId");

                    b.HasIndex("TenantId", "MovementId")
                        .IsUnique();

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleId");

                    b.HasIndex("TenantId", "WarrantyCaseId")
                        .IsUnique();

                    b.ToTable("FacturasGarantia", t =>
                        {
                            t.HasCheckConstraint("CK_WarrantyInvoice_Stock", "Quantity > 0 AND StockAfter >= 0 AND StockBefore - StockAfter = Quantity");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.CashShift", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Category", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.CreditPayment", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Sale", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Customer", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.DishRecipeLine", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.EmployeeProfile", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Expense", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.ExpenseCategory", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceipt", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.PurchaseOrder", "Order")
                        .WithMany("Receipts")
                        .HasForeignKey("TenantId", "PurchaseOrderId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Order");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceiptLine", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.GoodsReceipt", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "GoodsReceiptId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.PurchaseOrderLine", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "PurchaseOrderLineId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.HeldSale", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.InventoryMovement", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.GoodsReceipt", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "GoodsReceiptId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.Product", "Product")
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Sale", "Sale")
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.Supplier", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SupplierId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.WarrantyCase", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "WarrantyCaseId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Product");

                    b.Navigation("Sale");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Operator", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.OperatorPermission", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PaymentMethodSetting", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PayrollSettlement", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Product", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Category", "CategoryRecord")
                        .WithMany()
                        .HasForeignKey("TenantId", "CategoryId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("CategoryRecord");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Promotion", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Product", "Product")
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Product");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrder", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Supplier", "Supplier")
                        .WithMany()
                        .HasForeignKey("TenantId", "SupplierId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Supplier");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrderLine", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.PurchaseOrder", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "PurchaseOrderId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantIngredient", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierGroup", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierOption", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.RestaurantModifierGroup", null)
                        .WithMany("Options")
                        .HasForeignKey("TenantId", "ModifierGroupId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrder", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrderLine", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.RestaurantOrder", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "RestaurantOrderId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantSpace", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantTable", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Sale", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Customer", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "CustomerId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleDraft", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleLine", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Sale", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SalePayment", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Sale", "Sale")
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Sale");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleSettings", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithOne()
                        .HasForeignKey("SistemaPos.Web.Domain.SaleSettings", "TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Supplier", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SupplierPayment", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.GoodsReceipt", "Receipt")
                        .WithMany()
                        .HasForeignKey("TenantId", "GoodsReceiptId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Receipt");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.TransferProvider", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyCase", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Customer", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "CustomerId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.Product", "Product")
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.SaleLine", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleLineId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.Supplier", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SupplierId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Product");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyInvoice", b =>
                {
                    b.HasOne("SistemaPos.Web.Domain.Tenant", null)
                        .WithMany()
                        .HasForeignKey("TenantId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Customer", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "CustomerId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.InventoryMovement", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "MovementId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("SistemaPos.Web.Domain.Sale", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("SistemaPos.Web.Domain.WarrantyCase", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "WarrantyCaseId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceipt", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrder", b =>
                {
                    b.Navigation("Lines");

                    b.Navigation("Receipts");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierGroup", b =>
                {
                    b.Navigation("Options");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrder", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Sale", b =>
                {
                    b.Navigation("Lines");
                });
#pragma warning restore 612, 618
        }
    }
}
