#pragma warning disable 219, 612, 618
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace SistemaPos.Web.Data.Migrations
{
    public partial class AddWarrantyInvoices : Migration
    {
    }
}
#pragma warning restore 219, 612, 618
