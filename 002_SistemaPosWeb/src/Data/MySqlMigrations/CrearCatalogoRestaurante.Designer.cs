using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using SistemaPos.Web.Data;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    public partial class CrearCatalogoRestaurante : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This snapshot describes the model as of this migration. EF Core compares it with the
            // current model to work out the next migration. utf8mb4_bin makes every text
            // comparison binary, so WHERE, ORDER BY and unique indexes are case- and
            // accent-sensitive. 64 is MySQL's identifier length limit, and EF shortens longer
            // index and constraint names to fit.
            modelBuilder
                .UseCollation("utf8mb4_bin")
                .HasAnnotation("ProductVersion", "9.0.21")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            MySqlModelBuilderExtensions.HasCharSet(modelBuilder, "utf8mb4");
            // Integer keys become AUTO_INCREMENT columns, so their values are known only after the
            // INSERT runs.
            MySqlModelBuilderExtensions.AutoIncrementColumns(modelBuilder);

            modelBuilder.Entity("SistemaPos.Web.Domain.CashShift", b =>
                {
                    // EF assigns a new Guid on the client when an entity is added without one, so
                    // the Id is known before SaveChanges.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    // A Guid stored as text takes 36 characters: 32 hex digits and 4 hyphens. The
                    // ascii charset keeps that at one byte per character instead of up to four,
                    // which keeps keys and indexes compact. ascii_general_ci makes the letter case
                    // of the hex digits irrelevant in comparisons.
                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CerradoUtc");

                    // The closing amount is nullable, like ClosedUtc. The opening amount and time
                    // are always present.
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

                    // Money in this model is stored as bigint cents, so 1500.00 is 150000. Integer
                    // arithmetic keeps sums exact.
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
                        .HasColumnName("TiendaId");

                    // TenantId gets the same char(36) ascii / ascii_general_ci definition as
                    // Tiendas.Id. MySQL requires a string foreign key column to match the
                    // referenced column's character set and collation, so changing one side alone
                    // breaks the foreign key.
                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // The index leads with TenantId, then Status and OperatorId, so it serves
                    // lookups of one operator's shifts in a given status within a store. It is not
                    // unique.
                    b.HasIndex("TenantId", "Status", "OperatorId");

                    b.ToTable("TurnosCaja", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Category", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    // The database assigns this Id. Dependents that reference it through
                    // (TenantId, Id) get the value filled in by EF after the insert.
                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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

                    // Both TenantId and Version are concurrency tokens. EF puts their original
                    // values into the WHERE clause of every UPDATE and DELETE. If the row has
                    // moved to another store or changed since it was read, zero rows are affected
                    // and SaveChanges throws DbUpdateConcurrencyException.
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    // Version is a plain Guid, not a database rowversion. EF compares it but never
                    // replaces it. Any change that should conflict with a concurrent edit must set
                    // a new Guid before saving, or two edits that both read the same Version will
                    // both succeed.
                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // Category names are unique per store through the normalized column. Under the
                    // binary collation, only byte-identical normalized values clash, so whatever
                    // normalization is applied decides which names count as duplicates.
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

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // MySQL needs an index whose leading columns match a foreign key. (TenantId,
                    // SaleId) serves both the composite foreign key to Ventas and listing a sale's
                    // credit payments.
                    b.HasIndex("TenantId", "SaleId");

                    b.ToTable("PagosCredito", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Customer", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // A document number identifies one customer within a store. The same document
                    // may exist in other stores.
                    b.HasIndex("TenantId", "Document")
                        .IsUnique();

                    b.ToTable("Clientes", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.DishRecipeLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Unit");

                    b.HasKey("Id");

                    // A dish lists each ingredient at most once. To change the amount, update the
                    // existing line instead of adding another.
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

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // An operator has at most one employee profile per store.
                    b.HasIndex("TenantId", "OperatorId")
                        .IsUnique();

                    b.ToTable("PerfilesEmpleados", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Expense", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // This index serves date-range listings of a store's expenses.
                    b.HasIndex("TenantId", "CreatedUtc");

                    b.ToTable("Gastos", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.ExpenseCategory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // Here uniqueness is on Name itself. The collation is utf8mb4_bin, so "Rent"
                    // and "rent" are distinct names and both can exist in one store.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("CategoriasGasto", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceipt", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // This index lets a store list receipts by due date.
                    b.HasIndex("TenantId", "DueDate");

                    b.HasIndex("TenantId", "PurchaseOrderId");

                    b.ToTable("EntradasMercancia", t =>
                        {
                            // A receipt must have a positive total, and what has been paid on it
                            // stays between zero and that total. With TotalCents 120000 and
                            // PaidCents 80000, the open balance is 40000. Any further payment that
                            // would take PaidCents past 120000 makes the UPDATE fail. A receipt
                            // worth zero can't be stored at all.
                            t.HasCheckConstraint("CK_GoodsReceipt_Balance", "TotalCents > 0 AND PaidCents >= 0 AND PaidCents <= TotalCents");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceiptLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    b.Property<Guid>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("GoodsReceiptId"), "ascii_general_ci"), "ascii");

                    b.Property<int>("PurchaseOrderLineId")
                        .HasColumnType("int")
                        .HasColumnName("LineaPedidoCompraId");

                    b.Property<int>("Quantity")
                        .HasColumnType("int")
                        .HasColumnName("Cantidad");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("UnitCostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoUnitarioCentavos");

                    b.HasKey("Id");

                    // Id is already unique on its own. This alternate key makes (TenantId, Id)
                    // available as a principal key for composite foreign keys that keep references
                    // within one store.
                    b.HasAlternateKey("TenantId", "Id");

                    b.HasIndex("TenantId", "GoodsReceiptId");

                    b.HasIndex("TenantId", "PurchaseOrderLineId");

                    b.ToTable("LineasEntradaMercancia", t =>
                        {
                            // Every received line carries a positive quantity and a positive unit
                            // cost. A line with zero quantity or zero cost is rejected instead of
                            // being stored as a no-op.
                            t.HasCheckConstraint("CK_GoodsReceiptLine_Quantity", "Quantity > 0 AND UnitCostCents > 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.HeldSale", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

                    // The cart is kept as opaque JSON text. The database neither validates nor
                    // indexes what is inside it.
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

                    // Received is a decimal with two places in whole currency units, unlike the
                    // bigint cent columns elsewhere. 12.50 here corresponds to 1250 in
                    // Ventas.RecibidoCentavos.
                    b.Property<decimal>("Received")
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("Recibido");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("RequestId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("TransferProviderId"), "ascii_general_ci"), "ascii");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ActualizadoUtc");

                    b.Property<string>("UserKey")
                        .IsRequired()
                        .HasMaxLength(190)
                        .HasColumnType("varchar(190)")
                        .HasColumnName("ClaveUsuario");

                    b.HasKey("Id");

                    // This index is not unique, so one user can park several held sales. Putting
                    // UpdatedUtc last lets the rows of one user in one store be read in update
                    // order straight from the index.
                    b.HasIndex("TenantId", "UserKey", "UpdatedUtc");

                    b.ToTable("VentasEnEspera", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.InventoryMovement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("EntradaMercanciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("GoodsReceiptId"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid?>("WarrantyCaseId")
                        .HasColumnType("char(36)")
                        .HasColumnName("CasoGarantiaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("WarrantyCaseId"), "ascii_general_ci"), "ascii");

                    b.Property<int>("WarrantyQuantityDelta")
                        .HasColumnType("int")
                        .HasColumnName("VariacionCantidadGarantia");

                    b.Property<int?>("WarrantyStockAfter")
                        .HasColumnType("int")
                        .HasColumnName("ExistenciaGarantiaDespues");

                    b.HasKey("Id");

                    // Every index on this table leads with TenantId, so a single store's movements
                    // can be read by date or by any linked row without scanning other stores.
                    b.HasIndex("TenantId", "CreatedUtc");

                    b.HasIndex("TenantId", "GoodsReceiptId");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleId");

                    b.HasIndex("TenantId", "SupplierId");

                    b.HasIndex("TenantId", "WarrantyCaseId");

                    b.ToTable("MovimientosInventario", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Operator", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    // 191 characters × 4 bytes is 764 bytes, which fits the 767-byte index
                    // key-part limit of older InnoDB row formats. That limit is why this indexed
                    // column is capped at 191.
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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Usuario");

                    b.HasKey("Id");

                    // Only NormalizedUsername is constrained. Username is longtext, and MySQL
                    // can't index a TEXT column without a prefix length. Under utf8mb4_bin the
                    // comparison is byte for byte, so two usernames clash only when their
                    // normalized text is identical.
                    b.HasIndex("TenantId", "NormalizedUsername")
                        .IsUnique();

                    b.ToTable("Operadores", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.OperatorPermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // There is one Allowed flag per operator and module in a store. Granting the
                    // same module again must update the row, not insert a new one.
                    b.HasIndex("TenantId", "OperatorId", "Module")
                        .IsUnique();

                    b.ToTable("PermisosUsuarios", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PaymentMethodSetting", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    // Code is part of the primary key, so it is non-null even without IsRequired.
                    // Its 40-character width matches PagosVenta.CodigoMedio and
                    // Ventas.CodigoMedioPago.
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
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    // A payment method is identified by its code within the store. The same code
                    // can be configured separately in every store.
                    b.HasKey("TenantId", "Code");

                    // Besides the code, the normalized display name must also be unique within a
                    // store.
                    b.HasIndex("TenantId", "NormalizedName")
                        .IsUnique();

                    b.ToTable("ConfiguracionesMediosPago", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PayrollSettlement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // The same operator can't be settled twice for exactly the same start and end.
                    // Periods that overlap but differ in either bound are not caught by this
                    // index.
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

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    // Category is a separate text column. Nothing in this model ties its contents
                    // to CategoryId.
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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    // The database default for this column is true. When a Product is inserted
                    // with TrackStock still false, which is the CLR default, EF leaves the column
                    // out of the INSERT and the row is stored with the default true.
                    b.Property<bool>("TrackStock")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("ControlarExistencia")
                        .HasDefaultValue(true);

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // This index leads with TenantId and also serves as the index for the
                    // composite foreign key to Categorias.
                    b.HasIndex("TenantId", "CategoryId");

                    // Product codes are unique per store. Code is capped at 191 characters so that
                    // this index fits the key-part limit.
                    b.HasIndex("TenantId", "Code")
                        .IsUnique();

                    b.ToTable("Productos", t =>
                        {
                            // A product can't have a zero or negative price. Free items need a
                            // positive PriceCents plus a discount or promotion on the sale line
                            // instead.
                            t.HasCheckConstraint("CK_Product_Price", "PriceCents > 0");

                            // Stock can never be stored below zero. This check doesn't look at
                            // TrackStock, so a change that would take Stock negative fails the
                            // whole SaveChanges even for a product whose TrackStock is false.
                            t.HasCheckConstraint("CK_Product_Stock", "Stock >= 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Promotion", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("Id")
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    // The key is (TenantId, Id), and Id is not marked ValueGeneratedOnAdd. The
                    // caller must assign the Guid before adding a promotion.
                    b.HasKey("TenantId", "Id");

                    // This index finds a product's promotions by active flag. It isn't unique, so
                    // several active promotions for the same product can coexist.
                    b.HasIndex("TenantId", "ProductId", "Active");

                    b.ToTable("Promociones", (string)null, t =>
                        {
                            // Either end of a promotion may be left open with NULL. A one-day
                            // promotion with EndsOn equal to StartsOn passes. A promotion whose
                            // EndsOn is before its StartsOn is rejected.
                            t.HasCheckConstraint("CK_Promotion_Dates", "StartsOn IS NULL OR EndsOn IS NULL OR EndsOn >= StartsOn");

                            // Only the exact strings 'Oferta' and 'Descuento' pass. The binary
                            // collation makes case and accents significant. Renaming a kind in
                            // code without changing this constraint makes every insert of that
                            // kind fail.
                            t.HasCheckConstraint("CK_Promotion_Kind", "Kind IN ('Oferta', 'Descuento')");

                            // Value must be positive, and its ceiling depends on Mode.
                            // 'Porcentaje' allows at most 10000, the same ceiling
                            // ConfiguracionVentas puts on VatBasisPoints. 'Monto' and 'Precio'
                            // allow at most 1000000000. A Mode spelled any other way matches
                            // neither branch, so the row fails even when Value is in range. Under
                            // utf8mb4_bin the comparison is byte for byte, so 'porcentaje' in
                            // lower case also fails.
                            t.HasCheckConstraint("CK_Promotion_Value", "Value > 0 AND ((Mode = 'Porcentaje' AND Value <= 10000) OR (Mode IN ('Monto', 'Precio') AND Value <= 1000000000))");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("SolicitudId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("RequestId"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // This index gives purchase orders the same protection as sales. A RequestId
                    // can be used once per store, and a repeated insert with it fails.
                    b.HasIndex("TenantId", "RequestId")
                        .IsUnique();

                    b.HasIndex("TenantId", "SupplierId");

                    b.ToTable("PedidosCompra", t =>
                        {
                            // This constraint keeps the chain 0 ≤ PaidCents ≤ ReceivedCents ≤
                            // TotalCents, with TotalCents above zero. Take an order with
                            // TotalCents 500000 and ReceivedCents 300000. It can be paid up to
                            // 300000, and a payment that would bring PaidCents to 300001 fails
                            // until more goods are received. Lowering TotalCents below what was
                            // already received fails too.
                            t.HasCheckConstraint("CK_PurchaseOrder_Balance", "TotalCents > 0 AND ReceivedCents >= 0 AND ReceivedCents <= TotalCents AND PaidCents >= 0 AND PaidCents <= ReceivedCents");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.PurchaseOrderLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("UnitCostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoUnitarioCentavos");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "PurchaseOrderId");

                    b.ToTable("LineasPedidoCompra", t =>
                        {
                            // The quantity received on a line stays between zero and the ordered
                            // quantity. Say Quantity is 10 and ReceivedQuantity is 7. A further
                            // receipt of 4 would make it 11, so it fails, and over-delivery can't
                            // be recorded on this line. Quantity and UnitCostCents must both be
                            // positive.
                            t.HasCheckConstraint("CK_PurchaseOrderLine_Quantity", "Quantity > 0 AND ReceivedQuantity >= 0 AND ReceivedQuantity <= Quantity AND UnitCostCents > 0");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantIngredient", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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

                    // Ingredient stock is a decimal, unlike Productos.Existencia, so fractional
                    // amounts such as 0.25 can be held.
                    b.Property<decimal>("StockQuantity")
                        .HasPrecision(14, 3)
                        .HasColumnType("decimal(14,3)")
                        .HasColumnName("ExistenciaCantidad");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Unit");

                    b.Property<Guid>("Version")
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // Ingredient names are unique within a store, compared byte for byte.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("IngredientesRestaurante", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierGroup", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    b.ToTable("GruposComplementos", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierOption", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    b.Property<long>("AdditionalPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioAdicionalCentavos");

                    b.Property<Guid>("ModifierGroupId")
                        .HasColumnType("char(36)")
                        .HasColumnName("GrupoComplementoId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("ModifierGroupId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // This index finds a group's options within a store and backs the cascading
                    // foreign key.
                    b.HasIndex("TenantId", "ModifierGroupId");

                    b.ToTable("OpcionesComplemento", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrder", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Estado");

                    // TableId is nullable. TableName is required and stored on the order itself.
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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    b.ToTable("ComandasRestaurante", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrderLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    // ProductId is nullable, while ProductName is required and kept on the line.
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
                        .HasColumnName("ComandaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("RestaurantOrderId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // This index reads all lines of one order within a store. It also backs the
                    // cascading foreign key.
                    b.HasIndex("TenantId", "RestaurantOrderId");

                    b.ToTable("LineasComanda", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantTable", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Estado");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // Table names are unique within a store.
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

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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

                    // The interest rate is in basis points, so 250 means 2.50%.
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
                        .HasColumnName("SolicitudId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("RequestId"), "ascii_general_ci"), "ascii");

                    // SubtotalCents is nullable, while TotalCents is not.
                    b.Property<long?>("SubtotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("SubtotalCentavos");

                    b.Property<bool>("TaxDelivery")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("IvaDomicilio");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("TransferProviderId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    // The VAT rate, the enabled and included flags and TaxDelivery are columns of
                    // the sale itself, not a link to ConfiguracionVentas. Each sale keeps the
                    // values written with it. For example, VatBasisPoints 1900 means 19.00%.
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
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CustomerId");

                    // RequestId is unique per store. A retried submission carrying the same
                    // RequestId can't create a second sale, because the insert fails on this
                    // index. The same RequestId may still appear in different stores.
                    b.HasIndex("TenantId", "RequestId")
                        .IsUnique();

                    b.ToTable("Ventas", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleDraft", b =>
                {
                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    // UserKey is part of the primary key, so it is non-null even without
                    // IsRequired. At 190 characters × 4 bytes it stays inside the 767-byte index
                    // key-part limit of older InnoDB row formats.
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
                        .HasColumnName("SolicitudId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("RequestId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("TransferProviderId"), "ascii_general_ci"), "ascii");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ActualizadoUtc");

                    b.Property<Guid>("Version")
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    // The key is the store plus the user key, so each user has at most one sale
                    // draft per store. Saving a draft again must update the existing row. A second
                    // INSERT for the same pair fails on the primary key.
                    b.HasKey("TenantId", "UserKey");

                    b.ToTable("BorradoresVenta", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    b.Property<long>("DiscountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DescuentoCentavos");

                    // These unit price columns are nullable. The promotion columns below are
                    // copies stored on the line itself, independent of Promociones.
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
                        .HasColumnName("PromocionId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("PromotionId"), "ascii_general_ci"), "ascii");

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

                    // A sale line carries the same two tokens as its sale. Editing a line that
                    // someone else changed, or that belongs to another store, fails with a
                    // concurrency error instead of overwriting.
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("UnitDiscountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DescuentoUnitarioCentavos");

                    b.Property<long>("UnitPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioUnitarioCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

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

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("TransferProviderId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.HasKey("Id");

                    // This index lists a sale's payments and backs the composite foreign key to
                    // Ventas.
                    b.HasIndex("TenantId", "SaleId");

                    b.ToTable("PagosVenta", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SaleSettings", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<long>("DeliveryBaseCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DomicilioBaseCentavos");

                    b.Property<bool>("DeliveryEnabled")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("DomicilioActivo");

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
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("TenantId");

                    b.ToTable("ConfiguracionVentas", t =>
                        {
                            // The delivery base fee is stored in cents, from 0 (no fee) up to
                            // 1000000000, which is 10,000,000.00 in whole currency units.
                            t.HasCheckConstraint("CK_SaleSettings_Delivery", "DeliveryBaseCents >= 0 AND DeliveryBaseCents <= 1000000000");

                            // VatBasisPoints is a rate in hundredths of a percent, allowed from 0
                            // to 10000. For example, 1900 is 19.00% and 10000 is 100%. Zero is
                            // accepted.
                            t.HasCheckConstraint("CK_SaleSettings_Vat", "VatBasisPoints >= 0 AND VatBasisPoints <= 10000");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.Supplier", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    // Supplier documents are unique per store, as with customers.
                    b.HasIndex("TenantId", "Document")
                        .IsUnique();

                    b.ToTable("Proveedores", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SupplierPayment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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

                    // Every supplier payment is tied to a goods receipt of the same store, and
                    // that receipt can't be deleted while payments reference it.
                    b.Property<Guid>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("GoodsReceiptId"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid?>("TransferProviderId"), "ascii_general_ci"), "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.HasKey("Id");

                    // Like the alternate key on LineasEntradaMercancia, this exposes (TenantId,
                    // Id) as a principal key.
                    b.HasAlternateKey("TenantId", "Id");

                    // This index lists a receipt's payments in time order within a store. It also
                    // backs the foreign key.
                    b.HasIndex("TenantId", "GoodsReceiptId", "CreatedUtc");

                    b.ToTable("PagosProveedores", t =>
                        {
                            // A supplier payment must be positive. This table can't hold a
                            // correction as a negative amount.
                            t.HasCheckConstraint("CK_SupplierPayment_Amount", "AmountCents > 0");
                        });
                });

            // Tiendas is the root of per-store isolation. It has no TenantId of its own, and every
            // other table's TiendaId refers to its Id.
            modelBuilder.Entity("SistemaPos.Web.Domain.Tenant", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

                    b.Property<string>("BusinessType")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("TipoNegocio");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    // 63 characters is the maximum length of a single DNS label.
                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(63)
                        .HasColumnType("varchar(63)")
                        .HasColumnName("Subdominio");

                    b.HasKey("Id");

                    // Slug is the one index here without TenantId, so it is unique across all
                    // stores.
                    b.HasIndex("Slug")
                        .IsUnique();

                    b.ToTable("Tiendas", (string)null);
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.TransferProvider", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("Id")
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    // As with promotions, Id is half of a composite key and isn't generated by EF,
                    // so it must be set before insert.
                    b.HasKey("TenantId", "Id");

                    // Transfer provider names are unique per store after normalization.
                    b.HasIndex("TenantId", "NormalizedName")
                        .IsUnique();

                    b.ToTable("ProveedoresTransferencia");
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyCase", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Id"), "ascii_general_ci"), "ascii");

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

                    // When the property is null on insert, EF omits the column and the database
                    // stores 'En garantía'. ValueGeneratedOnAdd makes EF read the stored value
                    // back into the entity after the insert.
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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    // When no value is supplied, a new case gets 'Pendiente' from the database. EF
                    // then reads that value back after the insert.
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
                        .HasColumnName("Version");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("Version"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CreatedUtc");

                    b.HasIndex("TenantId", "CustomerId");

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleLineId");

                    b.HasIndex("TenantId", "SupplierId");

                    b.ToTable("CasosGarantia", t =>
                        {
                            // A warranty case covers between 1 and 1000000 units. Zero or negative
                            // quantities are rejected.
                            t.HasCheckConstraint("CK_WarrantyCase_Quantity", "Quantity > 0 AND Quantity <= 1000000");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyInvoice", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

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

                    // MovementId is required, so an invoice can't be stored before its movement
                    // row exists.
                    b.Property<Guid>("MovementId")
                        .HasColumnType("char(36)")
                        .HasColumnName("MovimientoId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("MovementId"), "ascii_general_ci"), "ascii");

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
                        .HasColumnName("TiendaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("TenantId"), "ascii_general_ci"), "ascii");

                    b.Property<Guid>("WarrantyCaseId")
                        .HasColumnType("char(36)")
                        .HasColumnName("CasoGarantiaId");

                    MySqlPropertyBuilderExtensions.HasCharSet(
                        RelationalPropertyBuilderExtensions.UseCollation(
                            b.Property<Guid>("WarrantyCaseId"), "ascii_general_ci"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "CustomerId");

                    // Each inventory movement can back at most one warranty invoice per store.
                    b.HasIndex("TenantId", "MovementId")
                        .IsUnique();

                    b.HasIndex("TenantId", "ProductId");

                    b.HasIndex("TenantId", "SaleId");

                    // A warranty case can have at most one invoice. A second invoice for the same
                    // case fails on this index.
                    b.HasIndex("TenantId", "WarrantyCaseId")
                        .IsUnique();

                    b.ToTable("FacturasGarantia", t =>
                        {
                            // The stock change on an invoice has to add up. Quantity must be
                            // positive, StockAfter can't go below zero, and StockBefore minus
                            // StockAfter must equal Quantity exactly. With StockBefore 10 and
                            // Quantity 3, only StockAfter 7 passes. With StockBefore 2 and
                            // Quantity 3, StockAfter would have to be -1, so that row is rejected.
                            // A caller has to write all three values consistently in the same row.
                            t.HasCheckConstraint("CK_WarrantyInvoice_Stock", "Quantity > 0 AND StockAfter >= 0 AND StockBefore - StockAfter = Quantity");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.CashShift", b =>
                {
                    // Restrict means a store row can't be deleted while any row of this table
                    // still references it. Every store-owned table in this model uses Restrict
                    // toward Tenant. Removing a store therefore requires removing its data first,
                    // dependents before the rows they point to.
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
                    // Foreign keys in this model pair TenantId with the referenced Id and point at
                    // the principal's (TenantId, Id) key. HasPrincipalKey makes that pair an
                    // alternate key on the principal. A credit payment can therefore only
                    // reference a sale of the same store. A SaleId that exists only under another
                    // TenantId violates the constraint, so a row can't be attached to another
                    // store's data.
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

                    // A receipt belongs to exactly one purchase order of the same store. The order
                    // can't be deleted while receipts reference it.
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

                    // A received line must point at a purchase order line of the same store.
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
                    // This composite key and the other optional ones on InventoryMovement are
                    // nullable in their second column. TenantId is never null, so a movement with
                    // no receipt produces the pair (TenantId, NULL). MySQL doesn't check a
                    // composite foreign key when any of its columns is NULL, so movements without
                    // a receipt, sale, supplier or warranty case are accepted. Once the Id is set,
                    // it must exist in the same store.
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

                    // The category link is optional. A category can't be deleted while any product
                    // of its store still refers to it.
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
                    // Options belong to their group. Deleting a modifier group deletes its options
                    // in the same statement, so nothing needs to remove them first.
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
                    // Order lines live and die with their order. Deleting a RestaurantOrder
                    // removes all of its lines.
                    b.HasOne("SistemaPos.Web.Domain.RestaurantOrder", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "RestaurantOrderId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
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

                    // CustomerId is nullable, so a sale may have no customer. When it is set, the
                    // customer must belong to the same store.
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

                    // Deleting a Sale also deletes its lines. The delete still fails while any
                    // CreditPayment, SalePayment, InventoryMovement or WarrantyInvoice row points
                    // at the sale, because those keys are Restrict. It also fails while a
                    // WarrantyCase points at one of its lines, because that key is Restrict too.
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
                    // This relationship is one-to-one, and the foreign key column is also the
                    // primary key of ConfiguracionVentas. A store has at most one settings row.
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

                    // Restrict here means a sale line that a warranty case refers to can't be
                    // deleted, not even through the cascade from its Sale.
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

                    // Every warranty invoice must refer to an inventory movement of the same
                    // store. That movement can't be deleted while the invoice exists.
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
