/*
 * Creates the MySQL tables for a restaurant catalog: ingredients with stock and cost in cents,
 * recipe lines linking a dish product to an ingredient, add-on groups and their options. Up uses
 * raw SQL with IF NOT EXISTS so it also runs against a database where some tables already exist,
 * and Down drops the tables again. The order matters because the options table's foreign key needs
 * the groups table and its (TiendaId, Id) key to exist first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SistemaPos.Web.Data.MySqlMigrations;

/// <inheritdoc />
[DbContext(typeof(MySqlPosDbContext))]
[Migration("20261020010029_CrearCatalogoRestaurante")]
/// <summary>
/// Crea la base de recetas e insumos y los grupos de complementos para restaurantes.
/// </summary>
public partial class CrearCatalogoRestaurante : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Ingredient names are unique per store under a binary collation, so "Tomate" and "tomate"
        // count as two names; decimal(14,3) allows eleven integer digits and three decimals.
        migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS `IngredientesRestaurante` (`Id` int NOT NULL AUTO_INCREMENT,`TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`Nombre` varchar(120) NOT NULL,`Unidad` varchar(20) NOT NULL,`ExistenciaCantidad` decimal(14,3) NOT NULL,`CantidadMinima` decimal(14,3) NOT NULL,`CostoCentavos` bigint NOT NULL,`Activo` tinyint(1) NOT NULL,`Version` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,PRIMARY KEY (`Id`),UNIQUE KEY `UX_Ingredientes_Tienda_Nombre` (`TiendaId`,`Nombre`)) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;", suppressTransaction: false);
        // One row per store, dish and ingredient; no foreign key ties these ids to the ingredient
        // or product tables.
        migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS `RecetasPlato` (`Id` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`PlatoProductoId` int NOT NULL,`IngredienteId` int NOT NULL,`Cantidad` decimal(14,3) NOT NULL,`Unidad` varchar(20) NOT NULL,`Opcional` tinyint(1) NOT NULL,PRIMARY KEY (`Id`),UNIQUE KEY `UX_Recetas_Tienda_Plato_Ingrediente` (`TiendaId`,`PlatoProductoId`,`IngredienteId`)) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;", suppressTransaction: false);
        // The (TiendaId, Id) unique key adds nothing to the primary key's uniqueness, but the
        // composite foreign key in the options table needs it as its target.
        migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS `GruposComplementos` (`Id` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`Nombre` varchar(100) NOT NULL,`Obligatorio` tinyint(1) NOT NULL,`MinimoSelecciones` int NOT NULL,`MaximoSelecciones` int NOT NULL,`Activo` tinyint(1) NOT NULL,PRIMARY KEY (`Id`),UNIQUE KEY `UX_GruposComplementos_Tienda_Nombre` (`TiendaId`,`Nombre`),UNIQUE KEY `UX_GruposComplementos_Tienda_Id` (`TiendaId`,`Id`)) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;", suppressTransaction: false);
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so the key is added here
        // only when INFORMATION_SCHEMA reports a count of 0; otherwise the harmless SELECT 1 runs,
        // and a prepared statement is used to choose between the two.
        migrationBuilder.Sql("SET @has_group_key = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'GruposComplementos' AND INDEX_NAME = 'UX_GruposComplementos_Tienda_Id');\nSET @add_group_key = IF(@has_group_key = 0, 'ALTER TABLE `GruposComplementos` ADD UNIQUE KEY `UX_GruposComplementos_Tienda_Id` (`TiendaId`,`Id`)', 'SELECT 1');\nPREPARE add_group_key_stmt FROM @add_group_key;\nEXECUTE add_group_key_stmt;\nDEALLOCATE PREPARE add_group_key_stmt;", suppressTransaction: false);
        // The composite foreign key keeps each option in a group of the same store, and deleting a
        // group deletes its options.
        migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS `OpcionesComplemento` (`Id` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`GrupoComplementoId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`Nombre` varchar(100) NOT NULL,`PrecioAdicionalCentavos` bigint NOT NULL,`Activo` tinyint(1) NOT NULL,PRIMARY KEY (`Id`),KEY `IX_OpcionesComplemento_Tienda_Grupo` (`TiendaId`,`GrupoComplementoId`),CONSTRAINT `FK_OpcionesComplemento_Grupos` FOREIGN KEY (`TiendaId`,`GrupoComplementoId`) REFERENCES `GruposComplementos` (`TiendaId`,`Id`) ON DELETE CASCADE) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;", suppressTransaction: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Options go first because their foreign key references GruposComplementos, which could
        // not be dropped while they exist.
        migrationBuilder.Sql("DROP TABLE IF EXISTS `OpcionesComplemento`;", suppressTransaction: false);
        migrationBuilder.Sql("DROP TABLE IF EXISTS `GruposComplementos`;", suppressTransaction: false);
        migrationBuilder.Sql("DROP TABLE IF EXISTS `RecetasPlato`;", suppressTransaction: false);
        migrationBuilder.Sql("DROP TABLE IF EXISTS `IngredientesRestaurante`;", suppressTransaction: false);
    }
}
