using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    /// <inheritdoc />
    [DbContext(typeof(MySqlPosDbContext))]
    [Migration("20261020203103_CrearEspaciosRestaurante")]
    public partial class CrearEspaciosRestaurante : Migration { }
}
