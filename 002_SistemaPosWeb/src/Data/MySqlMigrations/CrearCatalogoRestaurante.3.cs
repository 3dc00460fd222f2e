using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SistemaPos.Web.Data.MySqlMigrations;

public partial class CrearCatalogoRestaurante : Migration
{
}
