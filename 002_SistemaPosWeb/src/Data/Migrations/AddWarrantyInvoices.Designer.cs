#pragma warning disable 219, 612, 618
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace SistemaPos.Web.Data.Migrations
{
    public partial class AddWarrantyInvoices : Migration
    {
        // No Up body is in the repository; the migration folders are not applied (README).
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
#pragma warning restore 219, 612, 618
