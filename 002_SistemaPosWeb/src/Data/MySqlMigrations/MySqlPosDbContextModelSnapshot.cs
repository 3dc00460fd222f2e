using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    partial class MySqlPosDbContextModelSnapshot : ModelSnapshot
    {
    }
}
