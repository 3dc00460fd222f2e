/*
 * Brings an existing SQLite or MySQL database up to the preorder workflow schema by adding columns
 * and then making sure the related preorder tables exist through DeliverySchema.EnsureTablesAsync.
 * MySQL statements use ADD COLUMN IF NOT EXISTS, while SQLite reruns depend on swallowing
 * "duplicate column" errors. MovimientosPreventa is ensured before RequestHash is added to it, so
 * that order must be kept.
 */
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Data;
public static class PreorderWorkflowSchema
{
 public static async Task EnsureAsync(PosDbContext db)
 {
  // Each tuple holds table, column, SQLite definition and MySQL definition. Version defaults to a
  // fixed GUID string so existing rows get a non-null value.
  var assignments=new[]{("PedidosPreventista","Version","TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000001'","char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL DEFAULT '00000000-0000-0000-0000-000000000001'"),("PedidosPreventista","Revision","INTEGER NOT NULL DEFAULT 1","int NOT NULL DEFAULT 1"),("PedidosPreventista","SaleId","INTEGER NULL","int NULL"),("PedidosPreventista","DispatchRequestId","TEXT NULL","char(36) CHARACTER SET ascii COLLATE ascii_general_ci NULL"),("PedidosPreventista","OriginalTotalCents","INTEGER NULL","bigint NULL"),("PedidosPreventista","SubtotalCents","INTEGER NULL","bigint NULL"),("PedidosPreventista","VatCents","INTEGER NULL","bigint NULL"),("PedidosPreventista","DeliveryNote","TEXT NOT NULL DEFAULT ''","varchar(250) NOT NULL DEFAULT ''"),("LineasPedidoPreventista","RequestedQuantity","INTEGER NULL","int NULL"),("LineasPedidoPreventista","RequestedUnitPriceCents","INTEGER NULL","bigint NULL"),("LineasPedidoPreventista","DispatchedQuantity","INTEGER NOT NULL DEFAULT 0","int NOT NULL DEFAULT 0"),("LineasPedidoPreventista","Reason","TEXT NOT NULL DEFAULT ''","varchar(250) NOT NULL DEFAULT ''"),
   ("LineasPedidoPreventista","DeliveredQuantity","INTEGER NULL","int NULL"),("LineasPedidoPreventista","ReturnedQuantity","INTEGER NOT NULL DEFAULT 0","int NOT NULL DEFAULT 0"),("LineasPedidoPreventista","ReturnedDeliveredQuantity","INTEGER NOT NULL DEFAULT 0","int NOT NULL DEFAULT 0")};
  foreach(var a in assignments)
  {
   // On MySQL, three columns take other names: SaleId becomes VentaId, SubtotalCents becomes
   // SubtotalCentavos, and VatCents becomes IvaCentavos. On SQLite the name in Item2 is used
   // unchanged.
   var mysqlColumn=!db.Database.IsSqlite()&&a.Item2=="SaleId"?"VentaId":!db.Database.IsSqlite()&&a.Item2=="SubtotalCents"?"SubtotalCentavos":!db.Database.IsSqlite()&&a.Item2=="VatCents"?"IvaCentavos":a.Item2;
   // Only exceptions whose message contains "duplicate column" are ignored. Any other failure
   // propagates and skips the remaining steps.
   try{await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()
   ?$"ALTER TABLE \"{a.Item1}\" ADD COLUMN \"{mysqlColumn}\" {a.Item3}"
   :$"ALTER TABLE `{a.Item1}` ADD COLUMN IF NOT EXISTS `{mysqlColumn}` {a.Item4}");}catch(Exception exception)when(exception.Message.Contains("duplicate column",StringComparison.OrdinalIgnoreCase)){}
  }
  await DeliverySchema.EnsureTablesAsync(db,new(){"MovimientosPreventa"});
  // The sales table is named Sales on SQLite and Ventas on MySQL.
  string[] sales=db.Database.IsSqlite()
   ?["ALTER TABLE \"Sales\" ADD COLUMN \"ReturnedCents\" INTEGER NOT NULL DEFAULT 0","ALTER TABLE \"MovimientosPreventa\" ADD COLUMN \"RequestHash\" TEXT NULL"]
   :["ALTER TABLE `Ventas` ADD COLUMN IF NOT EXISTS `ReturnedCents` bigint NOT NULL DEFAULT 0","ALTER TABLE `MovimientosPreventa` ADD COLUMN IF NOT EXISTS `RequestHash` varchar(64) NULL"];
  foreach(var statement in sales)try{await db.Database.ExecuteSqlRawAsync(statement);}catch(Exception exception)when(exception.Message.Contains("duplicate column",StringComparison.OrdinalIgnoreCase)){}
  // Return, refund and settlement tables are ensured only after the columns above have been added.
  await DeliverySchema.EnsureTablesAsync(db,new(){"DevolucionesPreventa","ReembolsosPreventa"});
  await DeliverySchema.EnsureTablesAsync(db,new(){"LiquidacionesPreventa","FuentesLiquidacionPreventa"});
 }
}
