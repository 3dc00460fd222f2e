/*
 * Renames the Unit column to Unidad in the RecetasPlato and IngredientesRestaurante tables of a
 * MySQL database, and Down renames it back. Up checks each table's columns first, so it can run on
 * a schema that already has Unidad.
 */
namespace SistemaPos.Web.Data.MySqlMigrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(SistemaPos.Web.Data.MySqlPosDbContext))]
    [Migration("20261020014819_SincronizarCatalogoRestaurante")]
    public partial class SincronizarCatalogoRestaurante : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The rename runs only when Unit exists and Unidad does not. Otherwise the prepared
            // statement is the no-op SELECT 1, so a second run leaves the table unchanged. PREPARE
            // is used because the ALTER text is chosen at run time from a user variable.
            migrationBuilder.Sql(@"SET @has_old_unit = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'RecetasPlato' AND COLUMN_NAME = 'Unit');
SET @has_new_unit = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'RecetasPlato' AND COLUMN_NAME = 'Unidad');
SET @rename_unit = IF(@has_old_unit = 1 AND @has_new_unit = 0, 'ALTER TABLE `RecetasPlato` RENAME COLUMN `Unit` TO `Unidad`', 'SELECT 1');
PREPARE rename_unit_stmt FROM @rename_unit;
EXECUTE rename_unit_stmt;
DEALLOCATE PREPARE rename_unit_stmt;");
            // Same check and rename as above, for IngredientesRestaurante. It reuses the same
            // variable and statement names, which is safe because the prior statement was
            // deallocated.
            migrationBuilder.Sql(@"SET @has_old_unit = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'IngredientesRestaurante' AND COLUMN_NAME = 'Unit');
SET @has_new_unit = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'IngredientesRestaurante' AND COLUMN_NAME = 'Unidad');
SET @rename_unit = IF(@has_old_unit = 1 AND @has_new_unit = 0, 'ALTER TABLE `IngredientesRestaurante` RENAME COLUMN `Unit` TO `Unidad`', 'SELECT 1');
PREPARE rename_unit_stmt FROM @rename_unit;
EXECUTE rename_unit_stmt;
DEALLOCATE PREPARE rename_unit_stmt;");
        }

        /// <summary>
        /// Down renames with no existence check, so each table must have Unidad and no Unit when
        /// rolled back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("ALTER TABLE `RecetasPlato` RENAME COLUMN `Unidad` TO `Unit`;");
            migrationBuilder.Sql("ALTER TABLE `IngredientesRestaurante` RENAME COLUMN `Unidad` TO `Unit`;");
        }
    }
}
