using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace SistemaPos.Web.Data.MySqlMigrations
{
    partial class MySqlPosDbContextModelSnapshot : ModelSnapshot
    {
        // The snapshot is not in the repository; the migration folders are not applied (README).
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
        }
    }
}
