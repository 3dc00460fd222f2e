using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261020014819_SincronizarCatalogoRestaurante")]
    public partial class SincronizarCatalogoRestaurante : Migration
    {
    }
}
