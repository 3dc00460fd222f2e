using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SistemaPos.Web.Data;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261017194909_CrearModuloNomina")]
    public partial class CrearModuloNomina : Migration
    {
        // No Up body is in the repository; the migration folders are not applied (README).
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
