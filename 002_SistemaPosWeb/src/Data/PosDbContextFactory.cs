/*
 * Supplies design-time EF tooling with a PosDbContext on the SQLite file App_Data/pos.db and a new
 * TenantContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
namespace SistemaPos.Web.Data;
public sealed class PosDbContextFactory:IDesignTimeDbContextFactory<PosDbContext>
{
 public PosDbContext CreateDbContext(string[] args)=>
  new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite("Data Source=App_Data/pos.db").Options,new Tenancy.TenantContext(),null);
}
