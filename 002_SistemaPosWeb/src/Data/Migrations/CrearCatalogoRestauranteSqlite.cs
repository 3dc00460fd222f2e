/*
 * Rolls back a schema change by dropping seventeen tables and removing one column from Tenants and
 * eight credit columns from Sales. Entity Framework Core runs Down when the database is migrated
 * back past this migration, issuing each operation in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SistemaPos.Web.Data.Migrations
{
    /// <inheritdoc />
    public partial class CrearCatalogoRestauranteSqlite : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table deletes every row in it, so rolling back loses that data and
            // re-applying the migration recreates the tables empty.
            migrationBuilder.DropTable(
                name: "BorradoresVenta");

            migrationBuilder.DropTable(
                name: "CategoriasGasto");

            migrationBuilder.DropTable(
                name: "Gastos");

            migrationBuilder.DropTable(
                name: "IngredientesRestaurante");

            migrationBuilder.DropTable(
                name: "LineasComanda");

            migrationBuilder.DropTable(
                name: "LiquidacionesNomina");

            migrationBuilder.DropTable(
                name: "MesasRestaurante");

            migrationBuilder.DropTable(
                name: "OpcionesComplemento");

            migrationBuilder.DropTable(
                name: "PagosCredito");

            migrationBuilder.DropTable(
                name: "PagosVenta");

            migrationBuilder.DropTable(
                name: "PerfilesEmpleados");

            migrationBuilder.DropTable(
                name: "PermisosUsuarios");

            migrationBuilder.DropTable(
                name: "RecetasPlato");

            migrationBuilder.DropTable(
                name: "TurnosCaja");

            migrationBuilder.DropTable(
                name: "VentasEnEspera");

            // These two tables are dropped after all the others. If any earlier table holds a
            // foreign key to them, moving these drops ahead of it could make the rollback fail.
            migrationBuilder.DropTable(
                name: "ComandasRestaurante");

            migrationBuilder.DropTable(
                name: "GruposComplementos");

            // Tenants and Sales themselves are kept, and only the listed columns are removed, so
            // their existing rows survive without those values.
            migrationBuilder.DropColumn(
                name: "BusinessType",
                table: "Tenants");

            // The eight Sales columns removed from here on hold credit sale terms and balances,
            // and their values are discarded.
            migrationBuilder.DropColumn(
                name: "CreditBalanceCents",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "CreditDueUtc",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "CreditInstallments",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "CreditInterestBasisPoints",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "CreditInterestCents",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "CreditStatus",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "CreditTermDays",
                table: "Sales");

            migrationBuilder.DropColumn(
                name: "IsCredit",
                table: "Sales");
        }
    }
}
