using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SistemaPos.Web.Data;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    /// <summary>
    /// Multi-sede / organización contable.
    /// </summary>
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261021141726_MultiSedeOrganizacionMysql")]
    public partial class MultiSedeOrganizacionMysql : Migration
    {
        // No Up body is in the repository; the migration folders are not applied (README).
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
