/*
 * EF Core migration for the MySQL context that adds a non-nullable boolean column
 * MenuPublicoActivo to ConfiguracionVentas in Up and drops it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SistemaPos.Web.Data.MySqlMigrations
{
    /// <inheritdoc />
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261022105041_ActivarMenuPublico")]
    public partial class ActivarMenuPublico : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get false from defaultValue, because a non-nullable column needs a
            // value for them; tinyint(1) is MySQL's storage for bool.
            migrationBuilder.AddColumn<bool>(
                name: "MenuPublicoActivo",
                table: "ConfiguracionVentas",
                type: "tinyint(1)",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so reapplying Up afterwards resets
            // every row to false.
            migrationBuilder.DropColumn(
                name: "MenuPublicoActivo",
                table: "ConfiguracionVentas");
        }
    }
}
