/*
 * Entity Framework Core migration for the MySQL context that adds three non-nullable columns: a
 * 30-character text column on LineasComanda and two integer columns on ComandasRestaurante. Down
 * reverses it by dropping the same three columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    /// <inheritdoc />
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261022105528_ControlProduccionCocina")]
    public partial class ControlProduccionCocina : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive "Cocina" because the column cannot be null; the utf8mb4_bin
            // collation compares values by their bytes, so "cocina" and "Cocina" are distinct.
            migrationBuilder.AddColumn<string>(
                name: "Estacion",
                table: "LineasComanda",
                type: "varchar(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "Cocina",
                collation: "utf8mb4_bin")
                .Annotation("MySql:CharSet", "utf8mb4");

            // Rows already in the table get 15, since a non-nullable column needs a value.
            migrationBuilder.AddColumn<int>(
                name: "MinutosEstimados",
                table: "ComandasRestaurante",
                type: "int",
                nullable: false,
                defaultValue: 15);

            // Existing rows start at 0.
            migrationBuilder.AddColumn<int>(
                name: "Prioridad",
                table: "ComandasRestaurante",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards stored values, so running Up again restores only the defaults.
            migrationBuilder.DropColumn(
                name: "Estacion",
                table: "LineasComanda");

            migrationBuilder.DropColumn(
                name: "MinutosEstimados",
                table: "ComandasRestaurante");

            migrationBuilder.DropColumn(
                name: "Prioridad",
                table: "ComandasRestaurante");
        }
    }
}
