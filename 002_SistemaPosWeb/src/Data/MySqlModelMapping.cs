/*
 * Renames entity tables and property columns of the EF Core model to Spanish names, and sets MySQL
 * column types, charset and collation. Configure walks the registered entity types in three
 * passes. The first pass renames from the two lookup dictionaries. The second picks a store type
 * from each property's CLR type. The third rewrites check constraints so their SQL uses the
 * renamed columns. The explicit per-entity calls between the second and third passes run after the
 * dictionary renaming, so they win. Any name found in neither dictionary keeps EF's default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SistemaPos.Web.Domain;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SistemaPos.Web.Data;

/// <summary>
/// Stateless apart from the two read-only dictionaries below; all work happens inside Configure.
/// </summary>
public static class MySqlModelMapping
{
    /// <summary>
    /// Keys are CLR short type names compared ordinally, so case must match exactly; an entity type
    /// whose name is absent keeps the table name EF already assigned, e.g. Product becomes
    /// Productos while an unlisted type stays unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [nameof(Tenant)] = "Tiendas",
        [nameof(BusinessOrganization)] = "Organizaciones",
        [nameof(Operator)] = "Operadores",
        [nameof(Category)] = "Categorias",
        [nameof(Product)] = "Productos",
        [nameof(Supplier)] = "Proveedores",
        [nameof(PurchaseOrder)] = "PedidosCompra",
        [nameof(PurchaseOrderLine)] = "LineasPedidoCompra",
        [nameof(GoodsReceipt)] = "EntradasMercancia",
        [nameof(GoodsReceiptLine)] = "LineasEntradaMercancia",
        [nameof(SupplierPayment)] = "PagosProveedores",
        [nameof(Customer)] = "Clientes",
        [nameof(WarrantyInvoice)] = "FacturasGarantia",
        [nameof(SaleLine)] = "LineasVenta",
        [nameof(InventoryMovement)] = "MovimientosInventario",
        [nameof(Sale)] = "Ventas",
        [nameof(WarrantyCase)] = "CasosGarantia",
        [nameof(OnlineOrder)] = "PedidosOnline",
        [nameof(OnlineOrderLine)] = "LineasPedidoOnline",
        [nameof(LandingSettings)] = "ConfiguracionLanding",
        [nameof(PaymentMethodSetting)] = "ConfiguracionesMediosPago",
        [nameof(TransferProvider)] = "ProveedoresTransferencia",
        [nameof(SaleSettings)] = "ConfiguracionVentas",
        [nameof(Promotion)] = "Promociones",
        [nameof(SaleDraft)] = "BorradoresVenta",
        [nameof(HeldSale)] = "VentasEnEspera",
        [nameof(IngredientMovement)] = "MovimientosIngredientes",
        [nameof(RestaurantTableLink)] = "UnionesMesas",
        [nameof(RestaurantReservation)] = "ReservasRestaurante",
        [nameof(SalePayment)] = "PagosVenta",
        [nameof(CreditPayment)] = "PagosCredito",
        [nameof(EmployeeProfile)] = "PerfilesEmpleados",
        [nameof(OperatorPermission)] = "PermisosUsuarios",
        [nameof(CashShift)] = "TurnosCaja",
        [nameof(PayrollSettlement)] = "LiquidacionesNomina",
        [nameof(Expense)] = "Gastos",
        [nameof(ExpenseCategory)] = "CategoriasGasto",
        [nameof(RestaurantTable)] = "MesasRestaurante",
        [nameof(RestaurantSpace)] = "EspaciosRestaurante",
        [nameof(RestaurantOrder)] = "ComandasRestaurante",
        [nameof(RestaurantOrderLine)] = "LineasComanda",
        [nameof(RestaurantIngredient)] = "IngredientesRestaurante",
        [nameof(DishRecipeLine)] = "RecetasPlato",
        [nameof(RestaurantModifierGroup)] = "GruposComplementos",
        [nameof(RestaurantModifierOption)] = "OpcionesComplemento",
        [nameof(ServiceOffering)] = "ServiciosNegocio",
        [nameof(ServiceAppointment)] = "CitasServicios",
        [nameof(ServiceComplement)] = "ComplementosServicios",
        [nameof(VeterinaryPatient)] = "PacientesVeterinaria"
    };

    /// <summary>
    /// Keys are property names regardless of owning entity, so a name like Quantity becomes
    /// Cantidad in every table that has it. Some keys appear twice; index initializers assign
    /// through the indexer setter, so a repeated key overwrites the earlier entry instead of
    /// throwing, and here each repeat carries the same value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Columns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["TenantId"] = "TiendaId", ["Tenant"] = "Tienda", ["OrganizationId"] = "OrganizacionId",
        ["IsHeadquarters"] = "EsSedePrincipal", ["Name"] = "Nombre", ["NormalizedName"] = "NombreNormalizado",
        ["Slug"] = "Subdominio", ["BusinessType"] = "TipoNegocio", ["CreatedUtc"] = "CreadoUtc",
        ["UpdatedUtc"] = "ActualizadoUtc", ["Username"] = "Usuario",
        ["NormalizedUsername"] = "UsuarioNormalizado", ["PasswordHash"] = "HashContrasena",
        ["Code"] = "Codigo", ["Category"] = "Categoria", ["CategoryId"] = "CategoriaId",
        ["CategoryRecord"] = "Categoria", ["PhotoFileName"] = "ArchivoFoto", ["PriceCents"] = "PrecioCentavos",
        ["Stock"] = "Existencia", ["TrackStock"] = "ControlarExistencia", ["Active"] = "Activo",
        ["Version"] = "Version", ["Description"] = "Descripcion", ["Document"] = "Documento",
        ["Phone"] = "Telefono", ["Contact"] = "Contacto", ["Email"] = "Correo", ["Address"] = "Direccion",
        ["CreditDays"] = "DiasCredito", ["RequestId"] = "SolicitudId", ["SupplierId"] = "ProveedorId",
        ["SupplierName"] = "NombreProveedor", ["SupplierReference"] = "ReferenciaProveedor",
        ["ProductId"] = "ProductoId", ["ProductName"] = "NombreProducto", ["ProductCode"] = "CodigoProducto",
        ["PurchaseOrderId"] = "PedidoCompraId", ["PurchaseOrderLineId"] = "LineaPedidoCompraId",
        ["Order"] = "Pedido", ["GoodsReceiptId"] = "EntradaMercanciaId", ["Receipt"] = "EntradaMercancia",
        ["Quantity"] = "Cantidad", ["QuantityDelta"] = "VariacionCantidad",
        ["ReceivedQuantity"] = "CantidadRecibida", ["UnitCostCents"] = "CostoUnitarioCentavos",
        ["UnitPriceCents"] = "PrecioUnitarioCentavos", ["TotalCents"] = "TotalCentavos",
        ["ReceivedCents"] = "RecibidoCentavos", ["PaidCents"] = "PagadoCentavos",
        ["FullyReceived"] = "RecibidoCompleto", ["Credit"] = "Credito", ["Note"] = "Nota",
        ["DueDate"] = "FechaVencimiento", ["Reference"] = "Referencia", ["Actor"] = "Responsable",
        ["AmountCents"] = "MontoCentavos", ["Method"] = "Metodo", ["Kind"] = "Tipo",
        ["PaymentMethod"] = "MedioPago", ["PaymentMethodCode"] = "CodigoMedioPago",
        ["PaymentKind"] = "TipoPago", ["TransferProviderId"] = "ProveedorTransferenciaId",
        ["TransferProviderName"] = "NombreProveedorTransferencia",
        ["SaleId"] = "VentaId", ["SaleLineId"] = "LineaVentaId", ["OrderId"] = "PedidoId",
        ["CustomerId"] = "ClienteId", ["VeterinaryPatientId"] = "PacienteVeterinariaId", ["CustomerName"] = "NombreCliente", ["CustomerDocument"] = "DocumentoCliente",
        ["CustomerPhone"] = "TelefonoCliente", ["SaleReference"] = "ReferenciaVenta",
        ["IsDelivery"] = "EsDomicilio", ["DeliveryCents"] = "DomicilioCentavos",
        ["VatCents"] = "IvaCentavos", ["VatBasisPoints"] = "IvaPuntosBase",
        ["VatEnabled"] = "IvaActivo", ["VatIncluded"] = "IvaIncluido", ["TaxDelivery"] = "IvaDomicilio",
        ["DiscountCents"] = "DescuentoCentavos", ["SubtotalCents"] = "SubtotalCentavos",
        ["OriginalUnitPriceCents"] = "PrecioUnitarioOriginalCentavos", ["PriceOverridden"] = "PrecioModificado",
        ["QuotedUnitPriceCents"] = "PrecioUnitarioCotizadoCentavos",
        ["PriceOverrideActor"] = "ResponsableModificacionPrecio",
        ["UnitDiscountCents"] = "DescuentoUnitarioCentavos", ["PromotionId"] = "PromocionId",
        ["PromotionName"] = "NombrePromocion", ["PromotionKind"] = "TipoPromocion",
        ["PromotionMode"] = "ModoPromocion",
        ["PromotionValue"] = "ValorPromocion", ["IsCredit"] = "EsCredito",
        ["CreditBalanceCents"] = "SaldoCreditoCentavos", ["CreditStatus"] = "EstadoCredito",
        ["CreditDueUtc"] = "VencimientoCreditoUtc", ["CreditInstallments"] = "CuotasCredito",
        ["CreditTermDays"] = "DiasCreditoVenta", ["CreditInterestBasisPoints"] = "InteresCreditoPuntosBase", ["CreditInterestCents"] = "InteresCreditoCentavos", ["StartsOn"] = "IniciaEl", ["EndsOn"] = "TerminaEl", ["Value"] = "Valor",
        ["DeliveryEnabled"] = "DomicilioActivo", ["PublicMenuEnabled"] = "MenuPublicoActivo",
        ["DeliveryBaseCents"] = "DomicilioBaseCentavos", ["WarrantyCaseId"] = "CasoGarantiaId",
        ["MovementId"] = "MovimientoId", ["Source"] = "Origen", ["ValidationState"] = "EstadoValidacion",
        ["InventoryState"] = "EstadoInventario", ["ReplacementDelivered"] = "ReemplazoEntregado",
        ["PartyName"] = "NombreParte", ["State"] = "Estado", ["Resolution"] = "Resolucion",
        ["ResolvedUtc"] = "ResueltoUtc", ["WarrantyQuantityDelta"] = "VariacionCantidadGarantia",
        ["WarrantyStockAfter"] = "ExistenciaGarantiaDespues", ["StoreName"] = "NombreTienda",
        ["StockBefore"] = "ExistenciaAntes", ["StockAfter"] = "ExistenciaDespues", ["IssuedUtc"] = "EmitidoUtc",
        ["UserKey"] = "ClaveUsuario", ["CartJson"] = "CarritoJson", ["Received"] = "Recibido",
        ["Label"] = "Etiqueta", ["GroupId"] = "GrupoId", ["GuestName"] = "NombreReserva",
        ["Guests"] = "Personas", ["StartsUtc"] = "InicioUtc", ["EndsUtc"] = "FinUtc",
        ["IngredientName"] = "NombreIngrediente",
        ["TotalCostCents"] = "CostoTotalCentavos", ["MethodCode"] = "CodigoMedio", ["MethodName"] = "NombreMedio", ["AmountCents"] = "MontoCentavos",
        ["CustomerId"] = "ClienteId", ["ServiceId"] = "ServicioId", ["ServiceIdsJson"] = "ServiciosJson",
        ["ProfessionalId"] = "ProfesionalId", ["ChairId"] = "SillaId", ["ComplementServiceIdsJson"] = "ComplementosServicioJson",
        ["ProfessionalCommissionMode"] = "ModoComisionProfesional", ["ProfessionalCommissionValue"] = "ValorComisionProfesional",
        ["VeterinaryAppointmentId"] = "CitaVeterinariaId",
        ["Species"] = "Especie",
        ["Breed"] = "Raza",
        ["Sex"] = "Sexo",
        ["Notes"] = "Observaciones",
        ["ClinicalHistory"] = "HistoriaClinica",
        ["Diagnosis"] = "Diagnostico",
        ["Recommendations"] = "Recomendaciones",
        ["FollowUp"] = "Seguimiento",
        ["OperatorId"] = "OperadorId", ["Module"] = "Modulo", ["Allowed"] = "Permitido",
        ["Role"] = "Rol", ["Category"] = "Categoria", ["Description"] = "Descripcion",
        ["PaymentMethod"] = "MedioPago",
        ["FullName"] = "NombreCompleto", ["HourlyRateCents"] = "TarifaHoraCentavos",
        ["OperatorName"] = "NombreOperador", ["OpenedUtc"] = "AbiertoUtc", ["ClosedUtc"] = "CerradoUtc",
        ["OpeningAmountCents"] = "AperturaCentavos", ["ClosingAmountCents"] = "CierreCentavos",
        ["PeriodStartUtc"] = "PeriodoInicioUtc", ["PeriodEndUtc"] = "PeriodoFinUtc",
        ["HoursWorked"] = "HorasTrabajadas", ["GrossCents"] = "BrutoCentavos",
        ["PaidUtc"] = "PagadoUtc", ["Status"] = "Estado", ["Priority"] = "Prioridad",
        ["EstimatedMinutes"] = "MinutosEstimados", ["Station"] = "Estacion",
        ["Capacity"] = "Capacidad",
        ["SpaceName"] = "NombreEspacio", ["TableId"] = "MesaId", ["TableName"] = "NombreMesa",
        ["CustomerName"] = "NombreCliente", ["CustomerPhone"] = "TelefonoCliente",
        ["CustomerAddress"] = "DireccionCliente", ["FulfillmentMode"] = "ModoEntrega",
        ["PaymentStatus"] = "EstadoPago", ["PublicToken"] = "TokenPublico",
        ["BrandName"] = "NombreMarca", ["LogoFileName"] = "ArchivoLogo",
        ["HeroImageFileName"] = "ArchivoHero", ["Eyebrow"] = "TextoSuperior",
        ["HeroTitle"] = "TituloHero", ["HeroEmphasis"] = "EnfasisHero",
        ["HeroDescription"] = "DescripcionHero", ["AccentColor"] = "ColorAcento",
        ["InkColor"] = "ColorTinta", ["RestaurantOrderId"] = "ComandaId", ["Unit"] = "Unidad",
        ["StockQuantity"] = "ExistenciaCantidad", ["MinimumQuantity"] = "CantidadMinima",
        ["CostCents"] = "CostoCentavos", ["DishProductId"] = "PlatoProductoId",
        ["IngredientId"] = "IngredienteId", ["Optional"] = "Opcional",
        ["ModifierGroupId"] = "GrupoComplementoId", ["AdditionalPriceCents"] = "PrecioAdicionalCentavos",
        ["Required"] = "Obligatorio", ["MinimumSelections"] = "MinimoSelecciones",
        ["MaximumSelections"] = "MaximoSelecciones",
        ["BarberCommissionMode"] = "ModoComisionBarbero", ["BarberCommissionValue"] = "ValorComisionBarbero",
        ["BusinessCommissionMode"] = "ModoComisionNegocio", ["BusinessCommissionValue"] = "ValorComisionNegocio",
        ["CreatedUtc"] = "CreadoUtc"
    };

    /// <summary>
    /// Only entity types already in the model are visited, so this must run after every entity is
    /// registered; types added later would keep English names and default store types.
    /// </summary>
    public static void Configure(ModelBuilder model)
    {
        // MySQL limits identifiers to 64 characters; EF uses this annotation to shorten the key,
        // index and constraint names it generates.
        model.HasAnnotation("Relational:MaxIdentifierLength", 64);
        model.HasAnnotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn);
        // A binary collation makes string comparisons and unique indexes case- and
        // accent-sensitive for every text column that does not set its own collation.
        model.HasCharSet("utf8mb4").UseCollation("utf8mb4_bin");
        foreach (var entity in model.Model.GetEntityTypes())
        {
            // When ClrType is null the entity's own Name is looked up instead; a miss falls back
            // to the current table name so the call never clears it.
            entity.SetTableName(Tables.TryGetValue(entity.ClrType?.Name ?? entity.Name, out var table) ? table : entity.GetTableName()!);
            foreach (var property in entity.GetProperties())
                property.SetColumnName(Columns.TryGetValue(property.Name, out var column) ? column : property.Name);
        }
        // The second pass goes through the fluent builder so column name and store type are set
        // together; the column name is reapplied here as well as in the first pass.
        foreach (var entity in model.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                // Unwrapping Nullable makes int? and int, or Guid? and Guid, get the same column
                // type.
                var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                // entity.Name is the full type name for CLR-backed entities, which is what
                // Entity(string) needs to return the builder for the existing entity rather than
                // add a new one.
                var builder = model.Entity(entity.Name).Property(property.Name);
                builder.HasColumnName(Columns.TryGetValue(property.Name, out var column) ? column : property.Name);
                // A Guid in its standard hyphenated text form is 36 characters, so char(36) fits
                // it exactly; ascii with a case-insensitive collation makes upper- and lower-case
                // hex digits compare equal.
                if (type == typeof(Guid))
                    builder.HasColumnType("char(36)").HasCharSet("ascii").UseCollation("ascii_general_ci");
                // SQLite representa un instante como valor UTC. Mantenemos ese contrato contra
                // MySQL evitando conversiones implícitas de zona horaria del servidor o driver.
                else if (type == typeof(DateTime))
                    builder.HasColumnType("datetime(6)");
                else if (type == typeof(bool))
                    builder.HasColumnType("tinyint(1)");
                else if (type == typeof(long))
                    builder.HasColumnType("bigint");
                else if (type == typeof(decimal))
                    builder.HasColumnType($"decimal({property.GetPrecision() ?? 18},{property.GetScale() ?? 2})");
                else if (type == typeof(int))
                {
                    // Only an int primary key generated on add becomes an auto-increment column;
                    // int foreign keys and other int fields stay plain int.
                    builder.HasColumnType("int");
                    if (property.ValueGenerated == ValueGenerated.OnAdd && property.IsPrimaryKey())
                        builder.UseMySqlIdentityColumn();
                }
                else if (type == typeof(string))
                {
                    // Null means no length was configured, which would otherwise yield longtext
                    // below.
                    int? requiredLength = property.GetMaxLength();
                    // Las columnas de texto que participan en índices o claves necesitan una
                    // longitud acotada para que MySQL/InnoDB pueda indexarlas con utf8mb4.
                    if (requiredLength is null && (property.IsIndex() || property.IsKey() || property.IsForeignKey()))
                    {
                        // At four bytes per utf8mb4 character, 191 characters take 764 bytes,
                        // under the 767-byte index key prefix limit of older InnoDB row formats.
                        requiredLength = 191;
                        builder.HasMaxLength(requiredLength.Value);
                    }
                    // A configured length of 120 gives varchar(120); an unindexed string without a
                    // length gives longtext; an indexed or key string without a length has just
                    // been set to 191 and gives varchar(191).
                    builder.HasColumnType(requiredLength is { } length ? $"varchar({length})" : "longtext");
                }
            }
        }
        // Addressed by full type name; this repeats the table name the dictionary already gives
        // Promotion.
        model.Entity("SistemaPos.Web.Domain.Promotion").ToTable("Promociones");
        // Mode is not a dictionary key (only PromotionMode is), so without this the column would
        // stay Mode.
        model.Entity("SistemaPos.Web.Domain.Promotion").Property("Mode").HasColumnName("Modo");
        // Repeats the dictionary result for Product, making the mapping explicit next to the
        // different ServiceOffering name below.
        model.Entity<Product>().Property(property => property.PhotoFileName).HasColumnName("ArchivoFoto");
        // ServiceOffering uses a different column name than the shared dictionary entry, and this
        // call runs after the loops so it replaces ArchivoFoto for this entity only.
        model.Entity<ServiceOffering>().Property(property => property.PhotoFileName).HasColumnName("FotoArchivo");
        model.Entity<VeterinaryPatient>().Property(patient => patient.Species).HasColumnName("Especie");
        model.Entity<VeterinaryPatient>().Property(patient => patient.Breed).HasColumnName("Raza");
        model.Entity<VeterinaryPatient>().Property(patient => patient.Sex).HasColumnName("Sexo");
        // BirthDate has no dictionary entry, so this call alone gives it a Spanish column name;
        // the other patient calls repeat dictionary values.
        model.Entity<VeterinaryPatient>().Property(patient => patient.BirthDate).HasColumnName("FechaNacimiento");
        model.Entity<VeterinaryPatient>().Property(patient => patient.Notes).HasColumnName("Observaciones");
        // Check constraints are written with property names; here they name the renamed columns.
        foreach (var entity in model.Model.GetEntityTypes())
            foreach (var check in entity.GetCheckConstraints().ToList())
            {
                // The constraints are copied with ToList before removal so the model collection is
                // not modified while it is being enumerated.
                entity.RemoveCheckConstraint(check.ModelName);
                // Each run of ASCII letters in the SQL is looked up as a property of the same
                // entity and replaced by its current column name, so this must follow all renaming
                // above. Words that are not properties, such as SQL keywords, stay as they are;
                // for example Quantity > 0 becomes Cantidad > 0.
                entity.AddCheckConstraint(check.ModelName, Regex.Replace(check.Sql, "[A-Za-z]+", word => entity.FindProperty(word.Value)?.GetColumnName() ?? word.Value));
            }
    }
}
