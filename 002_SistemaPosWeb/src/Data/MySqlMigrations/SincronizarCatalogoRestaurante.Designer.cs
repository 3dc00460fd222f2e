using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using SistemaPos.Web.Data;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    /// <inheritdoc />
    public partial class SincronizarCatalogoRestaurante : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // utf8mb4_bin compares text byte by byte, so every text comparison and unique index in
            // this model is case- and accent-sensitive: 'Café' and 'cafe' are different values.
            // Uniqueness that should ignore case rests on the Normalized* columns, holding
            // whatever form the application writes there.
            modelBuilder
                .UseCollation("utf8mb4_bin")
                .HasAnnotation("ProductVersion", "9.0.21")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            // utf8mb4 stores up to 4 bytes per character. That is why indexed text columns stay at
            // 191 characters or fewer, and Guid columns switch to the ascii charset.
            MySqlModelBuilderExtensions.HasCharSet(modelBuilder, "utf8mb4");
            // Integer keys configured as identity columns become AUTO_INCREMENT. The database
            // assigns those Ids on insert, so an int Id is only known after the row is saved.
            MySqlModelBuilderExtensions.AutoIncrementColumns(modelBuilder);

            // One cash shift per row, per store and operator. The opening amount is required,
            // while the closing amount and time stay NULL until set. OperatorName is held on the
            // row, apart from any Operator row.
            modelBuilder.Entity("SistemaPos.Web.Domain.CashShift", b =>
                {
                    // Guid keys marked ValueGeneratedOnAdd get their value from EF when left
                    // unset, not from the database. The Id is therefore known before the row is
                    // written.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    // A Guid is kept as its 36-character text. The ascii charset holds it in 36
                    // bytes instead of up to 144 under utf8mb4, which matters because nearly every
                    // index here starts with TenantId. Comparison is case-insensitive, so upper
                    // and lower hex digits match.
                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CerradoUtc");

                    // Nullable like ClosedUtc. An open shift stores NULL, so 0 remains a real
                    // closing count.
                    b.Property<long?>("ClosingAmountCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CierreCentavos");

                    // Required means NOT NULL. A note left blank must be stored as an empty
                    // string, and anything over 250 characters is too long for the column.
                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    // datetime(6) keeps microseconds but no offset; only the Utc in the property
                    // name records the time zone.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // Serves finding a shift by status and operator within a store. The index is
                    // not unique, so it doesn't prevent two shifts with the same status for one
                    // operator.
                    b.HasIndex(new[] { "TenantId", "Status", "OperatorId" });

                    b.ToTable("TurnosCaja");
                });

            // A product category per store. The unique key is on the normalized name, and TenantId
            // and Version guard concurrent edits.
            modelBuilder.Entity("SistemaPos.Web.Domain.Category", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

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

                    // Holds the text used for the unique index below. Its limit is 120 characters
                    // against 60 for Name, so a normalized form may be longer than the name.
                    b.Property<string>("NormalizedName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("varchar(120)")
                        .HasColumnName("NombreNormalizado");

                    // TenantId and Version are both concurrency tokens. EF puts their original
                    // values in the WHERE clause of every UPDATE and DELETE, and throws
                    // DbUpdateConcurrencyException when no row matches. Version is not generated
                    // by the database, so two writers only collide if each write assigns a new
                    // Guid.
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // Version is the row's change marker. Each write that changes the row must set
                    // a new Guid, or concurrent edits go undetected.
                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // Uniqueness is on the normalized name. Two categories whose Name differs only
                    // in casing can still collide here if the application normalizes them to the
                    // same text.
                    b.HasIndex(new[] { "TenantId", "NormalizedName" })
                        .IsUnique();

                    b.ToTable("Categorias");
                });

            // A payment against a credit sale. Its store is fixed by the composite key to Sale
            // rather than by a separate Tenant foreign key.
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

                    // Money is stored as whole cents in bigint throughout; 250000 means 2500.00.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // Lists the credit payments of one sale within a store. The index also serves
                    // the composite foreign key to Sale.
                    b.HasIndex(new[] { "TenantId", "SaleId" });

                    b.ToTable("PagosCredito");
                });

            // A customer of one store, unique by document within that store.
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
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // The document is required but may be empty. Because the pair is unique, only
                    // one customer per store can have an empty document, and a repeated document
                    // is rejected.
                    b.HasIndex(new[] { "TenantId", "Document" })
                        .IsUnique();

                    b.ToTable("Clientes");
                });

            // One ingredient in a dish's recipe, with quantity and unit, unique per dish and
            // ingredient in a store.
            modelBuilder.Entity("SistemaPos.Web.Domain.DishRecipeLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Unidad");

                    b.HasKey("Id");

                    // An ingredient appears at most once in a dish's recipe per store. A changed
                    // amount must update the existing row.
                    b.HasIndex(new[] { "TenantId", "DishProductId", "IngredientId" })
                        .IsUnique();

                    b.ToTable("RecetasPlato");
                });

            // Pay data for an operator in one store: hourly rate, role and contact.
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

                    // The rate in cents per hour for this employee; settlements keep their own
                    // copy in HourlyRateCents.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // An operator has at most one employee profile per store.
                    b.HasIndex(new[] { "TenantId", "OperatorId" })
                        .IsUnique();

                    b.ToTable("PerfilesEmpleados");
                });

            // An expense with amount in cents, category and payment method stored as text, and the
            // operator's name kept on the row.
            modelBuilder.Entity("SistemaPos.Web.Domain.Expense", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // Serves per-store expense listings by date range.
                    b.HasIndex(new[] { "TenantId", "CreatedUtc" });

                    b.ToTable("Gastos");
                });

            // An expense category of a store, unique by exact name.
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
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // This unique index is on Name itself, so under the binary collation 'Caja'
                    // and 'caja' are two different expense categories.
                    b.HasIndex(new[] { "TenantId", "Name" })
                        .IsUnique();

                    b.ToTable("CategoriasGasto");
                });

            // Receipt of goods against a purchase order, with totals and amount paid in cents held
            // within the balance check.
            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceipt", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    // Actor is longtext here but varchar(80) on other tables, so it carries no
                    // length limit and no index.
                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Responsable");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    // DueDate is required, so every receipt has a due date even when the order is
                    // not on credit.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // Serves listing receipts of a store by due date.
                    b.HasIndex(new[] { "TenantId", "DueDate" });

                    // Backs the composite foreign key to the purchase order and finds a store's
                    // receipts for one order.
                    b.HasIndex(new[] { "TenantId", "PurchaseOrderId" });

                    b.ToTable("EntradasMercancia", t =>
                        {
                            // The receipt total must be positive and the paid amount between 0 and
                            // the total. For TotalCents 150000, PaidCents may be any value from 0
                            // to 150000.
                            t.HasCheckConstraint("CK_GoodsReceipt_Balance", "TotalCents > 0 AND PaidCents >= 0 AND PaidCents <= TotalCents");
                        });
                });

            // One line of a goods receipt, linked to the purchase order line it fulfils.
            modelBuilder.Entity("SistemaPos.Web.Domain.GoodsReceiptLine", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    b.Property<Guid>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("GoodsReceiptId"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<long>("UnitCostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoUnitarioCentavos");

                    b.HasKey("Id");

                    // Makes (TenantId, Id) a key of its own, so composite foreign keys can target
                    // it. Id alone is already unique, so the pair is unique by construction and
                    // only costs an extra index.
                    b.HasAlternateKey("TenantId", "Id");

                    b.HasIndex(new[] { "TenantId", "GoodsReceiptId" });

                    b.HasIndex(new[] { "TenantId", "PurchaseOrderLineId" });

                    b.ToTable("LineasEntradaMercancia", t =>
                        {
                            // A receipt line needs at least one unit and a positive unit cost; a
                            // zero-quantity or zero-cost line is rejected.
                            t.HasCheckConstraint("CK_GoodsReceiptLine_Quantity", "Quantity > 0 AND UnitCostCents > 0");
                        });
                });

            // A sale set aside for later. A user may hold several, unlike SaleDraft, which is one
            // per user.
            modelBuilder.Entity("SistemaPos.Web.Domain.HeldSale", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    // The cart is kept as a single JSON text in longtext; the database does not
                    // look inside it.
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

                    // This amount is currency with two decimals, not cents: 1500.50 here is the
                    // same amount as 150050 in a cents column.
                    b.Property<decimal>("Received")
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("Recibido");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("RequestId"), "ascii");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("TransferProviderId"), "ascii");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ActualizadoUtc");

                    // At 190 characters the key is 190 × 4 = 760 bytes, under the same 767-byte
                    // per-column index limit.
                    b.Property<string>("UserKey")
                        .IsRequired()
                        .HasMaxLength(190)
                        .HasColumnType("varchar(190)")
                        .HasColumnName("ClaveUsuario");

                    b.HasKey("Id");

                    // Serves listing one user's held sales in a store by last update. Nothing here
                    // limits how many held sales a user may keep.
                    b.HasIndex(new[] { "TenantId", "UserKey", "UpdatedUtc" });

                    b.ToTable("VentasEnEspera");
                });

            // A stock change for one product, with optional links to the receipt, sale, supplier
            // or warranty case that caused it.
            modelBuilder.Entity("SistemaPos.Web.Domain.InventoryMovement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("varchar(80)")
                        .HasColumnName("Responsable");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("CreadoUtc");

                    // Optional. A movement created by a goods receipt can point at it, and the
                    // composite key with TenantId keeps it in the same store.
                    b.Property<Guid?>("GoodsReceiptId")
                        .HasColumnType("char(36)")
                        .HasColumnName("EntradaMercanciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("GoodsReceiptId"), "ascii");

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

                    // QuantityDelta is the change and StockAfter the resulting level. -3 with
                    // StockAfter 7 describes stock going from 10 to 7.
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

                    // Supplier name and reference are nullable, unlike the other text columns
                    // here, so movements with no supplier may leave them NULL.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid?>("WarrantyCaseId")
                        .HasColumnType("char(36)")
                        .HasColumnName("CasoGarantiaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("WarrantyCaseId"), "ascii");

                    // This column is required while WarrantyStockAfter is nullable, so a movement
                    // can record 0 here with NULL after it.
                    b.Property<int>("WarrantyQuantityDelta")
                        .HasColumnType("int")
                        .HasColumnName("VariacionCantidadGarantia");

                    b.Property<int?>("WarrantyStockAfter")
                        .HasColumnType("int")
                        .HasColumnName("ExistenciaGarantiaDespues");

                    b.HasKey("Id");

                    // Each index leads with TenantId, so per-store lookups by date, receipt,
                    // product, sale, supplier or warranty case scan only one store's rows. MySQL
                    // also needs an index whose first columns are the foreign key columns, and
                    // these provide it.
                    b.HasIndex(new[] { "TenantId", "CreatedUtc" });

                    b.HasIndex(new[] { "TenantId", "GoodsReceiptId" });

                    b.HasIndex(new[] { "TenantId", "ProductId" });

                    b.HasIndex(new[] { "TenantId", "SaleId" });

                    b.HasIndex(new[] { "TenantId", "SupplierId" });

                    b.HasIndex(new[] { "TenantId", "WarrantyCaseId" });

                    b.ToTable("MovimientosInventario");
                });

            // A login account of one store. The password hash is longtext with no length limit.
            modelBuilder.Entity("SistemaPos.Web.Domain.Operator", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("Id");

                    MySqlPropertyBuilderExtensions.UseMySqlIdentityColumn(b.Property<int>("Id"));

                    // 191 characters keeps this column within the 767-byte index limit of InnoDB's
                    // COMPACT and REDUNDANT row formats, since 191 × 4 = 764 bytes.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // Username is longtext and carries no index; lookups and uniqueness go through
                    // NormalizedUsername.
                    b.Property<string>("Username")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Usuario");

                    b.HasKey("Id");

                    // Login names are unique per store only, so the same username may exist in two
                    // stores. The check is made on the normalized form.
                    b.HasIndex(new[] { "TenantId", "NormalizedUsername" })
                        .IsUnique();

                    b.ToTable("Operadores");
                });

            // A per-operator, per-module permission flag within a store.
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
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // At most one row per operator and module in a store. A change of permission
                    // must update that row; a second insert for the same module fails.
                    b.HasIndex(new[] { "TenantId", "OperatorId", "Module" })
                        .IsUnique();

                    b.ToTable("PermisosUsuarios");
                });

            // A payment method configured for a store, keyed by code.
            modelBuilder.Entity("SistemaPos.Web.Domain.PaymentMethodSetting", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // Code is part of the primary key and therefore required, though not marked so
                    // here. EF does not allow changing a key value on a tracked row, so a new code
                    // means delete and insert.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    // The key (TenantId, Code) makes the code unique only within a store.
                    b.HasKey("TenantId", "Code");

                    // Display names of payment methods are unique per store after normalization,
                    // while Code stays the key.
                    b.HasIndex(new[] { "TenantId", "NormalizedName" }).IsUnique();

                    b.ToTable("ConfiguracionesMediosPago");
                });

            // A payroll payment for one operator over a period, with hours, rate and gross amount
            // stored together.
            modelBuilder.Entity("SistemaPos.Web.Domain.PayrollSettlement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    // The gross amount is stored on the settlement beside the hours and rate used.
                    // A later change to the employee profile's rate does not alter it.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // The same operator can't be settled twice for exactly the same period start
                    // and end. Overlapping periods with different bounds are not blocked by this
                    // index.
                    b.HasIndex(new[] { "TenantId", "OperatorId", "PeriodStartUtc", "PeriodEndUtc" })
                        .IsUnique();

                    b.ToTable("LiquidacionesNomina");
                });

            // A product of one store, with stock and price each bounded by a check.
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

                    // The category text and CategoryId are separate columns. The text stays in
                    // place if the linked Category is renamed or the link is cleared.
                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("longtext")
                        .HasColumnName("Categoria");

                    b.Property<int?>("CategoryId")
                        .HasColumnType("int")
                        .HasColumnName("CategoriaId");

                    // Product codes use the same 191-character cap, so the unique index on
                    // (TenantId, Code) fits within InnoDB's index key limit.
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

                    // Whole cents in bigint: 12345 means 123.45. Sums stay exact and never lose
                    // part of a cent.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // The stored default is true. False is also the CLR default for bool, so EF
                    // treats false on a new Product as unset and leaves the column out of the
                    // INSERT; the row gets true. False is only kept once written by a later
                    // update.
                    b.Property<bool>("TrackStock")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("ControlarExistencia")
                        .HasDefaultValue(true);

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // Backs the optional category foreign key and lists products of one category
                    // within a store.
                    b.HasIndex(new[] { "TenantId", "CategoryId" });

                    // Codes are unique per store and case-sensitive, so 'AB-1' and 'ab-1' are two
                    // products.
                    b.HasIndex(new[] { "TenantId", "Code" })
                        .IsUnique();

                    b.ToTable("Productos", t =>
                        {
                            // A product price must be above zero, so a free product cannot be
                            // stored with PriceCents 0.
                            t.HasCheckConstraint("CK_Product_Price", "PriceCents > 0");

                            // Stock may be zero but never negative. An update taking Stock from 2
                            // to -1 is rejected with the whole save.
                            t.HasCheckConstraint("CK_Product_Stock", "Stock >= 0");
                        });
                });

            // A price promotion on one product, keyed per store.
            modelBuilder.Entity("SistemaPos.Web.Domain.Promotion", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // Id has no value generation here, so the caller must assign it before insert.
                    // The key is (TenantId, Id), which lets the same Guid appear in two stores.
                    b.Property<Guid>("Id")
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    // The meaning of Value depends on Mode, as the check on this table shows.
                    b.Property<long>("Value")
                        .HasColumnType("bigint")
                        .HasColumnName("Valor");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    // The key starts with TenantId, so promotions of one store sit together in the
                    // primary index.
                    b.HasKey("TenantId", "Id");

                    // Serves finding a product's active promotions in a store. Nothing here limits
                    // a product to one active promotion.
                    b.HasIndex(new[] { "TenantId", "ProductId", "Active" });

                    b.ToTable("Promociones", t =>
                        {
                            // Either bound may be left open. EndsOn equal to StartsOn is allowed;
                            // a range ending before it starts is not.
                            t.HasCheckConstraint("CK_Promotion_Dates", "StartsOn IS NULL OR EndsOn IS NULL OR EndsOn >= StartsOn");

                            // Kind accepts exactly these two literals. Under the binary collation,
                            // any other spelling or casing is rejected.
                            t.HasCheckConstraint("CK_Promotion_Kind", "Kind IN ('Oferta', 'Descuento')");

                            // Value must be positive. With Mode 'Porcentaje' it may be at most
                            // 10000; with 'Monto' or 'Precio' at most 1000000000, the same ceiling
                            // SaleSettings puts on DeliveryBaseCents. Any other Mode matches
                            // neither branch and fails the check.
                            t.HasCheckConstraint("CK_Promotion_Value", "Value > 0 AND ((Mode = 'Porcentaje' AND Value <= 10000) OR (Mode IN ('Monto', 'Precio') AND Value <= 1000000000))");
                        });
                });

            // A purchase from a supplier, with total, received and paid amounts in cents.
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

                    // CreditDays is required, so an order paid up front stores a number too.
                    b.Property<int>("CreditDays")
                        .HasColumnType("int")
                        .HasColumnName("DiasCredito");

                    // A stored flag beside ReceivedCents; the schema does not derive it from the
                    // line quantities.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("RequestId"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // RequestId is unique per store. A repeated submission carrying the same
                    // RequestId hits a duplicate-key error instead of creating a second purchase
                    // order.
                    b.HasIndex(new[] { "TenantId", "RequestId" })
                        .IsUnique();

                    b.HasIndex(new[] { "TenantId", "SupplierId" });

                    b.ToTable("PedidosCompra", t =>
                        {
                            // The amounts must keep 0 <= PaidCents <= ReceivedCents <= TotalCents
                            // with a positive total. For a total of 100000, after receiving 60000
                            // at most 60000 may be paid. Paying ahead of receipt breaks the check.
                            t.HasCheckConstraint("CK_PurchaseOrder_Balance", "TotalCents > 0 AND ReceivedCents >= 0 AND ReceivedCents <= TotalCents AND PaidCents >= 0 AND PaidCents <= ReceivedCents");
                        });
                });

            // One product line on a purchase order, with ordered and received quantities.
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

                    // Counts units received so far on this line; the check below keeps it between
                    // 0 and Quantity.
                    b.Property<int>("ReceivedQuantity")
                        .HasColumnType("int")
                        .HasColumnName("CantidadRecibida");

                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<long>("UnitCostCents")
                        .HasColumnType("bigint")
                        .HasColumnName("CostoUnitarioCentavos");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TenantId", "ProductId" });

                    b.HasIndex(new[] { "TenantId", "PurchaseOrderId" });

                    b.ToTable("LineasPedidoCompra", t =>
                        {
                            // A line of 10 units may show 0 to 10 received, and receiving an
                            // eleventh unit breaks the check. A unit cost of 0 is rejected, so a
                            // line always has a positive cost.
                            t.HasCheckConstraint("CK_PurchaseOrderLine_Quantity", "Quantity > 0 AND ReceivedQuantity >= 0 AND ReceivedQuantity <= Quantity AND UnitCostCents > 0");
                        });
                });

            // A restaurant ingredient with quantity-based stock and a cost in cents.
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

                    b.Property<decimal>("StockQuantity")
                        .HasPrecision(14, 3)
                        .HasColumnType("decimal(14,3)")
                        .HasColumnName("ExistenciaCantidad");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("Unidad");

                    b.Property<Guid>("Version")
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // Ingredient names are unique per store and case-sensitive under the binary
                    // collation.
                    b.HasIndex(new[] { "TenantId", "Name" })
                        .IsUnique();

                    b.ToTable("IngredientesRestaurante");
                });

            // A group of add-on options for dishes, with selection limits.
            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierGroup", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    // Minimum and maximum selections are plain ints; no check here ties them to
                    // each other or to Required.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    b.ToTable("GruposComplementos");
                });

            // One add-on option inside a group, with an extra price in cents.
            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantModifierOption", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    b.Property<bool>("Active")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("Activo");

                    // Cents added to the dish price when this option is chosen; no check limits
                    // its sign.
                    b.Property<long>("AdditionalPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioAdicionalCentavos");

                    b.Property<Guid>("ModifierGroupId")
                        .HasColumnType("char(36)")
                        .HasColumnName("GrupoComplementoId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("ModifierGroupId"), "ascii");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("varchar(100)")
                        .HasColumnName("Nombre");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // Backs the composite foreign key to the group and lists a group's options
                    // within a store.
                    b.HasIndex(new[] { "TenantId", "ModifierGroupId" });

                    b.ToTable("OpcionesComplemento");
                });

            // A restaurant order, optionally tied to a table, with its own lines.
            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrder", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    // TableId is nullable and the table name is held as text on the order, so an
                    // order can exist without a table row.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    b.ToTable("ComandasRestaurante");
                });

            // One dish line on a restaurant order.
            modelBuilder.Entity("SistemaPos.Web.Domain.RestaurantOrderLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(250)
                        .HasColumnType("varchar(250)")
                        .HasColumnName("Nota");

                    // Nullable, with the product name stored on the line, so a line can record an
                    // item that has no product row.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("RestaurantOrderId"), "ascii");

                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // Backs the composite foreign key to the order and lists an order's lines.
                    b.HasIndex(new[] { "TenantId", "RestaurantOrderId" });

                    b.ToTable("LineasComanda");
                });

            // A dining table of one store, unique by name.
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
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.HasKey("Id");

                    // Table names are unique per store and case-sensitive, so 'Mesa 1' and 'mesa
                    // 1' may both exist.
                    b.HasIndex(new[] { "TenantId", "Name" })
                        .IsUnique();

                    b.ToTable("MesasRestaurante");
                });

            // A completed sale, with totals, VAT, delivery and credit terms stored on the row.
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

                    // The open credit amount in cents. Payments against the sale are in
                    // PagosCredito, found through the (TenantId, SaleId) index there.
                    b.Property<long>("CreditBalanceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("SaldoCreditoCentavos");

                    b.Property<DateTime?>("CreditDueUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("VencimientoCreditoUtc");

                    b.Property<int>("CreditInstallments")
                        .HasColumnType("int")
                        .HasColumnName("CuotasCredito");

                    // Also basis points: 500 means 5.00%. The computed interest is stored beside
                    // it in CreditInterestCents.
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

                    // Nullable, unlike CreditDays on purchase orders, so a sale that is not on
                    // credit can store NULL instead of 0 days.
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

                    // Nullable, so a sale may carry no payment kind at all.
                    b.Property<string>("PaymentKind")
                        .HasMaxLength(20)
                        .HasColumnType("varchar(20)")
                        .HasColumnName("TipoPago");

                    // The payment method name is held as text on the sale, so renaming or
                    // deactivating the store's method leaves this sale's text unchanged.
                    // PaymentMethodCode beside it is optional.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("RequestId"), "ascii");

                    // Nullable, so a sale can store NULL here; readers must not treat a missing
                    // subtotal as 0.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<long>("TotalCents")
                        .HasColumnType("bigint")
                        .HasColumnName("TotalCentavos");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("TransferProviderId"), "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    // Basis points: 1900 is 19.00%. The sale has its own VAT flags and rate
                    // columns, so a later change to SaleSettings leaves the values stored on
                    // existing sales as they were.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TenantId", "CustomerId" });

                    // As with purchase orders, a second sale with the same RequestId in the same
                    // store fails on this unique index rather than being stored twice.
                    b.HasIndex(new[] { "TenantId", "RequestId" })
                        .IsUnique();

                    b.ToTable("Ventas");
                });

            // The in-progress cart of one user in one store.
            modelBuilder.Entity("SistemaPos.Web.Domain.SaleDraft", b =>
                {
                    b.Property<Guid>("TenantId")
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // UserKey is part of the primary key, so it is required even though not marked
                    // so, and it is capped at 190 characters to stay indexable.
                    b.Property<string>("UserKey")
                        .HasMaxLength(190)
                        .HasColumnType("varchar(190)")
                        .HasColumnName("ClaveUsuario");

                    // The draft cart is opaque JSON text, as in held sales.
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

                    // Same unit as HeldSale.Received: currency with two decimals, not cents.
                    b.Property<decimal>("Received")
                        .HasColumnType("decimal(18,2)")
                        .HasColumnName("Recibido");

                    b.Property<Guid>("RequestId")
                        .HasColumnType("char(36)")
                        .HasColumnName("SolicitudId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("RequestId"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("TransferProviderId"), "ascii");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("datetime(6)")
                        .HasColumnName("ActualizadoUtc");

                    b.Property<Guid>("Version")
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    // There is one draft per user per store. Saving a draft for a user that
                    // already has one must update that row, since a second insert fails on the
                    // key.
                    b.HasKey("TenantId", "UserKey");

                    b.ToTable("BorradoresVenta");
                });

            // One product line of a sale, with price, discount and promotion data held on the
            // line.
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

                    // Nullable together with QuotedUnitPriceCents and PriceOverrideActor, so lines
                    // without a price change can leave them NULL. PriceOverridden is the non-null
                    // flag.
                    b.Property<long?>("OriginalUnitPriceCents")
                        .HasColumnType("bigint")
                        .HasColumnName("PrecioUnitarioOriginalCentavos");

                    b.Property<bool>("PriceOverridden")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("PrecioModificado");

                    b.Property<string>("PriceOverrideActor")
                        .HasColumnType("longtext")
                        .HasColumnName("ResponsableModificacionPrecio");

                    // Product code and name are stored on the line, so renaming a product does not
                    // alter past sale lines.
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

                    // The promotion's id, kind, mode, name and value are kept on the line itself.
                    // Editing or removing the promotion later leaves what the line recorded
                    // unchanged.
                    b.Property<Guid?>("PromotionId")
                        .HasColumnType("char(36)")
                        .HasColumnName("PromocionId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("PromotionId"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TenantId", "ProductId" });

                    b.HasIndex(new[] { "TenantId", "SaleId" });

                    b.ToTable("LineasVenta");
                });

            // Several payment rows may share a SaleId, as the index on (TenantId, SaleId) is not
            // unique; each row keeps its own method code and name.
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
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // The transfer provider's id and name are stored as given. A later rename of
                    // the provider does not change this row's name.
                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("TransferProviderId"), "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TenantId", "SaleId" });

                    b.ToTable("PagosVenta");
                });

            // VAT and delivery defaults of one store.
            modelBuilder.Entity("SistemaPos.Web.Domain.SaleSettings", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<long>("DeliveryBaseCents")
                        .HasColumnType("bigint")
                        .HasColumnName("DomicilioBaseCentavos");

                    b.Property<bool>("DeliveryEnabled")
                        .HasColumnType("tinyint(1)")
                        .HasColumnName("DomicilioActivo");

                    // Whether VAT applies to the delivery charge. Sale has its own TaxDelivery
                    // column with the value used for that sale.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    // The store Id is the whole key: these are per-store settings with no Id of
                    // their own.
                    b.HasKey("TenantId");

                    b.ToTable("ConfiguracionVentas", t =>
                        {
                            // The base delivery charge may be 0 and at most 1000000000 cents,
                            // which is 10,000,000.00.
                            t.HasCheckConstraint("CK_SaleSettings_Delivery", "DeliveryBaseCents >= 0 AND DeliveryBaseCents <= 1000000000");

                            // VAT is in basis points, from 0 to 10000: 1900 means 19.00% and 10000
                            // means 100%.
                            t.HasCheckConstraint("CK_SaleSettings_Vat", "VatBasisPoints >= 0 AND VatBasisPoints <= 10000");
                        });
                });

            // A supplier of one store, unique by document.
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
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("Version")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    // As with customers, a supplier document can occur once per store, and an
                    // empty document counts as a value too.
                    b.HasIndex(new[] { "TenantId", "Document" })
                        .IsUnique();

                    b.ToTable("Proveedores");
                });

            // A payment to a supplier against one goods receipt.
            modelBuilder.Entity("SistemaPos.Web.Domain.SupplierPayment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("GoodsReceiptId"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid?>("TransferProviderId")
                        .HasColumnType("char(36)")
                        .HasColumnName("ProveedorTransferenciaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid?>("TransferProviderId"), "ascii");

                    b.Property<string>("TransferProviderName")
                        .HasMaxLength(60)
                        .HasColumnType("varchar(60)")
                        .HasColumnName("NombreProveedorTransferencia");

                    b.HasKey("Id");

                    // As on goods receipt lines, (TenantId, Id) becomes a second key that
                    // composite foreign keys can target.
                    b.HasAlternateKey("TenantId", "Id");

                    // Lists one receipt's payments in date order within a store, and backs the
                    // foreign key to the receipt.
                    b.HasIndex(new[] { "TenantId", "GoodsReceiptId", "CreatedUtc" });

                    b.ToTable("PagosProveedores", t =>
                        {
                            // Only positive amounts are allowed, so a supplier payment can't be
                            // recorded as zero or as a negative reversal.
                            t.HasCheckConstraint("CK_SupplierPayment_Amount", "AmountCents > 0");
                        });
                });

            // A store. Every other table either points at it with Restrict or reaches it through a
            // composite key.
            modelBuilder.Entity("SistemaPos.Web.Domain.Tenant", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    // 63 characters is the longest label DNS allows in a host name.
                    b.Property<string>("Slug")
                        .IsRequired()
                        .HasMaxLength(63)
                        .HasColumnType("varchar(63)")
                        .HasColumnName("Subdominio");

                    b.HasKey("Id");

                    // Slug is unique across all stores, not per store; it is the only index here
                    // without TenantId. Under the binary collation 'Centro' and 'centro' count as
                    // different slugs.
                    b.HasIndex("Slug")
                        .IsUnique();

                    b.ToTable("Tiendas");
                });

            // A bank-transfer provider configured for a store, with a caller-assigned Id.
            modelBuilder.Entity("SistemaPos.Web.Domain.TransferProvider", b =>
                {
                    b.Property<Guid>("TenantId")
                        .IsConcurrencyToken()
                        .HasColumnType("char(36)")
                        .HasColumnName("TiendaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // Id is assigned by the caller, as on Promotion; with the key (TenantId, Id)
                    // uniqueness is only per store.
                    b.Property<Guid>("Id")
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("TenantId", "Id");

                    // Transfer provider names are unique per store after normalization.
                    b.HasIndex("TenantId", "NormalizedName")
                        .IsUnique();

                    b.ToTable("ProveedoresTransferencia");
                });

            // A warranty case for a product, optionally tied to a sale line, customer or supplier.
            modelBuilder.Entity("SistemaPos.Web.Domain.WarrantyCase", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("char(36)")
                        .HasColumnName("Id")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Id"), "ascii");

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

                    // On insert, a null value lets the database fill 'En garantía'. An empty
                    // string is sent as is and stored empty.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    // As with InventoryState, null on insert takes the stored default 'Pendiente',
                    // and any other value, empty included, is written as given.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("Version"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TenantId", "CreatedUtc" });

                    b.HasIndex(new[] { "TenantId", "CustomerId" });

                    b.HasIndex(new[] { "TenantId", "ProductId" });

                    b.HasIndex(new[] { "TenantId", "SaleLineId" });

                    b.HasIndex(new[] { "TenantId", "SupplierId" });

                    b.ToTable("CasosGarantia", t =>
                        {
                            // A warranty case covers 1 to 1000000 units; zero or negative
                            // quantities are rejected.
                            t.HasCheckConstraint("CK_WarrantyCase_Quantity", "Quantity > 0 AND Quantity <= 1000000");
                        });
                });

            // The warranty invoice issued for one case, with customer and product details stored
            // on the row.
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

                    b.Property<Guid>("MovementId")
                        .HasColumnType("char(36)")
                        .HasColumnName("MovimientoId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("MovementId"), "ascii");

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

                    // Stock levels before and after are kept on the invoice; the check below ties
                    // them to Quantity.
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

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("TenantId"), "ascii");

                    b.Property<Guid>("WarrantyCaseId")
                        .HasColumnType("char(36)")
                        .HasColumnName("CasoGarantiaId")
                        .UseCollation("ascii_general_ci");

                    MySqlPropertyBuilderExtensions.HasCharSet(b.Property<Guid>("WarrantyCaseId"), "ascii");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TenantId", "CustomerId" });

                    // Each inventory movement backs at most one warranty invoice in its store.
                    b.HasIndex(new[] { "TenantId", "MovementId" })
                        .IsUnique();

                    b.HasIndex(new[] { "TenantId", "ProductId" });

                    b.HasIndex(new[] { "TenantId", "SaleId" });

                    // Each warranty case has at most one invoice; a second invoice for the same
                    // case fails on this index.
                    b.HasIndex(new[] { "TenantId", "WarrantyCaseId" })
                        .IsUnique();

                    b.ToTable("FacturasGarantia", t =>
                        {
                            // Stock must drop by exactly the invoiced quantity and not go below
                            // zero. StockBefore 12 with Quantity 3 needs StockAfter 9; Quantity 3
                            // with StockBefore 2 can't be invoiced, because StockAfter would be
                            // -1.
                            t.HasCheckConstraint("CK_WarrantyInvoice_Stock", "Quantity > 0 AND StockAfter >= 0 AND StockBefore - StockAfter = Quantity");
                        });
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.CashShift", b =>
                {
                    // Every store-owned table has a Restrict foreign key to Tenant. Deleting a
                    // store fails while any of its rows remain; the database never removes them
                    // for it.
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
                    // CreditPayment reaches Sale through the pair (TenantId, SaleId), matched
                    // against the sale's (TenantId, Id). A payment can therefore only reference a
                    // sale of its own store: a SaleId that exists only in another store fails the
                    // foreign key. This pair is also CreditPayment's only link to Tenant.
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

                    // A receipt must belong to a purchase order of the same store. An order with
                    // receipts cannot be deleted.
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

                    // Lines restrict rather than cascade, so a receipt with lines cannot be
                    // deleted until its lines are gone. Supplier payments and inventory movements
                    // pointing at it block the delete the same way.
                    b.HasOne("SistemaPos.Web.Domain.GoodsReceipt", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "GoodsReceiptId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Each receipt line names a purchase order line of the same store. That order
                    // line cannot be deleted while received lines refer to it.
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
                    // The key pairs the required TenantId with a nullable GoodsReceiptId. MySQL
                    // skips a composite foreign key check when any of its columns is NULL, so a
                    // movement with no receipt is valid. A receipt Id that is set must name a
                    // receipt of the same store.
                    b.HasOne("SistemaPos.Web.Domain.GoodsReceipt", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "GoodsReceiptId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Every movement must name a product of its own store. A product with
                    // movements cannot be deleted.
                    b.HasOne("SistemaPos.Web.Domain.Product", "Product")
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The sale link is optional. When set, the sale must be in the same store, and
                    // it then cannot be deleted.
                    b.HasOne("SistemaPos.Web.Domain.Sale", "Sale")
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The supplier link is optional. When set, it must name a supplier of the same
                    // store, and it keeps that supplier from being deleted.
                    b.HasOne("SistemaPos.Web.Domain.Supplier", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SupplierId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The optional warranty case link follows the same rule: same store only, and
                    // the case cannot be deleted while movements point at it.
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

                    // The category link is optional and restricts. A category still used by any
                    // product cannot be deleted; a product with no CategoryId has no category row.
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

                    // A promotion belongs to one product of its store. A product with promotions
                    // cannot be deleted.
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

                    // A purchase order requires a supplier of its own store. That supplier cannot
                    // be deleted while orders reference it.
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

                    // An order line's product must be in the order's store, and the product cannot
                    // be deleted while lines use it.
                    b.HasOne("SistemaPos.Web.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Order lines restrict, so an order with lines cannot be deleted directly.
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
                    // Options belong to one modifier group and are deleted with it. This is one of
                    // only three cascades in the model; restaurant order lines and sale lines are
                    // the others, and every other relationship restricts.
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
                    // Restaurant order lines are removed with their order; no other table points
                    // at these lines.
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

                    // The customer link is optional. With it set, the customer must belong to the
                    // same store and cannot be deleted while sales point at it.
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
                    // A sale line's product must be in the same store. Any sale line keeps its
                    // product from being deleted.
                    b.HasOne("SistemaPos.Web.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a sale deletes its lines in the same statement. The cascade fails
                    // as a whole if any Restrict reference holds on. That covers credit payments,
                    // sale payments, inventory movements or warranty invoices pointing at the
                    // sale, and warranty cases pointing at one of its lines.
                    b.HasOne("SistemaPos.Web.Domain.Sale", null)
                        .WithMany("Lines")
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("SistemaPos.Web.Domain.SalePayment", b =>
                {
                    // Sale payments restrict, so a sale with payments cannot be deleted even
                    // though its lines would cascade.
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
                    // This is one-to-one: the foreign key is also the primary key TenantId. Each
                    // store has at most one SaleSettings row, and inserting a second one for the
                    // same store fails on the key.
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

                    // Each supplier payment applies to one goods receipt of its store. A receipt
                    // with payments cannot be deleted.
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

                    // A warranty case's customer is optional, same store only, and the customer
                    // cannot be deleted while cases point at it.
                    b.HasOne("SistemaPos.Web.Domain.Customer", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "CustomerId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // A case always names a product of its store, and that product can't be
                    // deleted while cases exist.
                    b.HasOne("SistemaPos.Web.Domain.Product", "Product")
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // A warranty case may point at a single sale line of the same store. While it
                    // does, that line cannot be deleted, and by the sale-line cascade neither can
                    // its sale.
                    b.HasOne("SistemaPos.Web.Domain.SaleLine", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleLineId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The optional supplier link follows the same same-store rule and blocks
                    // deleting that supplier.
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

                    // The optional customer on an invoice must be in the same store and is
                    // protected from deletion.
                    b.HasOne("SistemaPos.Web.Domain.Customer", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "CustomerId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The invoice must point at a movement of the same store. That movement cannot
                    // be deleted while the invoice exists.
                    b.HasOne("SistemaPos.Web.Domain.InventoryMovement", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "MovementId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The invoice's product must be in its store, and the link blocks deleting
                    // that product.
                    b.HasOne("SistemaPos.Web.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "ProductId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The sale link is optional. When present it must name a sale of the same
                    // store, and it blocks deleting that sale.
                    b.HasOne("SistemaPos.Web.Domain.Sale", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "SaleId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Every invoice belongs to one warranty case of its store. With the unique
                    // index, a case has zero or one invoice.
                    b.HasOne("SistemaPos.Web.Domain.WarrantyCase", null)
                        .WithMany()
                        .HasForeignKey("TenantId", "WarrantyCaseId")
                        .HasPrincipalKey("TenantId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // The receipt's Lines collection is the inverse of the GoodsReceiptLine foreign key
            // above.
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

            // The sale's Lines collection is the side whose lines the cascade delete removes.
            modelBuilder.Entity("SistemaPos.Web.Domain.Sale", b =>
                {
                    b.Navigation("Lines");
                });
#pragma warning restore 612, 618
        }
    }
}
