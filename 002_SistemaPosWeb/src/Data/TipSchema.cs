/*
 * Adds tip columns to sale settings, sale drafts and held sales, a Version column to cash shifts,
 * and unique (tenant, Id) indexes on expenses and employee profiles. It then ensures the tip
 * settlement tables. Column additions tolerate reruns by ignoring "duplicate column" and "already
 * exists" errors. The index step uses IF NOT EXISTS instead.
 */
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Data;
public static class TipSchema
{
 public static async Task EnsureAsync(PosDbContext db)
 {
  // Each tuple holds SQLite table, MySQL table, column, SQLite type and default literal. Only the
  // settings table differs by engine, since drafts and held sales use the same name twice. The
  // MySQL type is picked from the column name: TipMode becomes varchar(20), TipPercent becomes
  // decimal(10,2), and anything else becomes int.
  var assignments=new List<(string,string,string,string,string)>{("SaleSettings","ConfiguracionVentas","TipDefaultBasisPoints","INTEGER","0")};
  foreach(var setting in new[]{"BorradoresVenta","VentasEnEspera"}){
   assignments.Add((setting,setting,"TipMode","TEXT","'Manual'"));
   assignments.Add((setting,setting,"TipPercent","TEXT","'0'"));
  }foreach(var (sqlite,mysqlTable,column,sqliteType,value)in assignments){var mysqlType=column=="TipMode"?"varchar(20)":column=="TipPercent"?"decimal(10,2)":"int";var statement=db.Database.IsSqlite()?$"ALTER TABLE \"{sqlite}\" ADD COLUMN {column} {sqliteType} NOT NULL DEFAULT {value};":$"ALTER TABLE `{mysqlTable}` ADD COLUMN IF NOT EXISTS `{column}` {mysqlType} NOT NULL DEFAULT {value};";
   // Any error other than a duplicate or existing column propagates and stops the remaining steps.
   try{await db.Database.ExecuteSqlRawAsync(statement);}catch(Exception exception)when(exception.Message.Contains("duplicate column",StringComparison.OrdinalIgnoreCase)||exception.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)){}}
  var closureColumn=db.Database.IsSqlite()?"ALTER TABLE TurnosCaja ADD COLUMN Version TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000001';":
   "ALTER TABLE `TurnosCaja` ADD COLUMN IF NOT EXISTS `Version` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL DEFAULT '00000000-0000-0000-0000-000000000001';";
  try{await db.Database.ExecuteSqlRawAsync(closureColumn);}catch(Exception exception)when(exception.Message.Contains("duplicate column",StringComparison.OrdinalIgnoreCase)||exception.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)){}
  // Both index statements go in one command. The tenant column is TenantId on SQLite and TiendaId
  // on MySQL.
  await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()
   ?"CREATE UNIQUE INDEX IF NOT EXISTS UX_Propinas_Gastos_Tenant ON Gastos(TenantId,Id); CREATE UNIQUE INDEX IF NOT EXISTS UX_Propinas_Empleados_Tenant ON PerfilesEmpleados(TenantId,Id);"
   :"CREATE UNIQUE INDEX IF NOT EXISTS `UX_Propinas_Gastos_Tenant` ON `Gastos`(`TiendaId`,`Id`); CREATE UNIQUE INDEX IF NOT EXISTS `UX_Propinas_Empleados_Tenant` ON `PerfilesEmpleados`(`TiendaId`,`Id`);");
  // The tip settlement tables are ensured last, after the indexes exist.
  await DeliverySchema.EnsureTablesAsync(db,new(){"LiquidacionesPropinas","VentasPropinasLiquidadas","RepartoPropinas"});
 }
}
