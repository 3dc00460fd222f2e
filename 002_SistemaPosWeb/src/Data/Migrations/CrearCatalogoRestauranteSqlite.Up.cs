#pragma warning disable CA1062, CS8981, CS9124, EF1001
using Microsoft.EntityFrameworkCore.Migrations;

namespace SistemaPos.Web.Data.Migrations;

public partial class CrearCatalogoRestauranteSqlite : Migration
{
    // No Up body is in the repository; the migration folders are not applied (README).
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
}
