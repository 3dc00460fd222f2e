/*
 * Runs as an EF Core migration on MySQL through Pomelo. Up creates the EspaciosRestaurante table,
 * keyed by Id, with a foreign key to Tiendas and names unique per store. It then adds a
 * NombreEspacio column to MesasRestaurante. Both steps use IF NOT EXISTS so rerunning them on an
 * already changed schema does nothing. Down reverses the two steps in the opposite order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

using MySqlConnector;

using Pomelo.EntityFrameworkCore.MySql.Infrastructure;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    /// <inheritdoc />
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261020203103_CrearEspaciosRestaurante")]
    public partial class CrearEspaciosRestaurante : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Crea la tabla para los espacios del mapa. Usa SQL crudo (no el
            // estado del modelo de EF) para que la migracion sea aditiva y
            // segura.
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS `EspaciosRestaurante` (\r\n" +
                "    `Id` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,\r\n" +
                "    `TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,\r\n" +
                "    `Nombre` varchar(60) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL,\r\n" +
                "    `Activo` tinyint(1) NOT NULL,\r\n" +
                "    `CreadoUtc` datetime(6) NOT NULL,\r\n" +
                "    CONSTRAINT `PK_EspaciosRestaurante` PRIMARY KEY (`Id`),\r\n" +
                "    CONSTRAINT `FK_EspaciosRestaurante_Tiendas_TiendaId` FOREIGN KEY (`TiendaId`) REFERENCES `Tiendas` (`Id`) ON DELETE RESTRICT,\r\n" +
                "    UNIQUE KEY `UX_EspaciosRestaurante_Tienda_Nombre` (`TiendaId`,`Nombre`)\r\n" +
                ") CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;", suppressTransaction: false);

            // Columna con default para que las mesas ya existentes queden en
            // un espacio estable.
            migrationBuilder.Sql("ALTER TABLE `MesasRestaurante` ADD COLUMN IF NOT EXISTS `NombreEspacio` varchar(60) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL DEFAULT 'Sala';", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping this column discards the space name held on each table. Tables refer to
            // spaces only by this text, with no foreign key, so removing it first is not blocked
            // by any constraint.
            migrationBuilder.DropColumn(
                name: "NombreEspacio",
                table: "MesasRestaurante");

            // The foreign key runs from this table to Tiendas, so ON DELETE RESTRICT does not
            // block this drop. It only stops deleting a store that still has spaces.
            migrationBuilder.DropTable(
                name: "EspaciosRestaurante");
        }
    }
}
