using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SistemaPos.Web.Data;

#nullable disable

namespace SistemaPos.Web.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    partial class PosDbContextModelSnapshot : ModelSnapshot
    {
        // The snapshot is not in the repository; the migration folders are not applied (README).
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
        }
    }
}
