/*
 * Checks that the MySQL tables behind mobile sales support transactions, and defines the MySQL
 * variant of the database context.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
namespace SistemaPos.Web.Data;
public static class MobileSchema
{
 /// <summary>
 /// On MySQL, reads the engine of every table in the current database and throws unless each table
 /// mapped from the listed entities exists and uses InnoDB. On SQLite the check is skipped.
 /// </summary>
 public static async Task ValidateTransactionsAsync(PosDbContext db)
 {if(db.Database.IsSqlite())return;
  var types=new[]{typeof(MobileSession),typeof(MobileSaleRequest),typeof(Sale),typeof(SaleLine),typeof(SalePayment),typeof(Product),typeof(InventoryMovement),typeof(CashShift),typeof(CustomerProfile),typeof(LoyaltyMovement),typeof(RestaurantIngredient),typeof(IngredientMovement)};
  var required=types.Select(type=>db.Model.FindEntityType(type)!.GetTableName()).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // The connection is opened here only if it was closed, and the finally block closes it only in
  // that case, so a connection the caller already opened stays open.
  var connection=db.Database.GetDbConnection();var opened=connection.State!=System.Data.ConnectionState.Open;
  if(opened)await connection.OpenAsync();
  try{await using var command=connection.CreateCommand();
   command.CommandText="SELECT TABLE_NAME, ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()";
   await using var reader=await command.ExecuteReaderAsync();
   while(await reader.ReadAsync())
   {var table=reader.GetString(0);
    if(!required.Contains(table))continue;
    if(reader.IsDBNull(1)||!reader.GetString(1).Equals("InnoDB",StringComparison.OrdinalIgnoreCase))
     throw new InvalidOperationException($"La tabla {table} requiere InnoDB para cobros transaccionales. No se habilitó la API móvil.");
    // Each verified table is removed, so any name still left after the loop was not found in the
    // schema.
    required.Remove(table);}
   if(required.Count>0)throw new InvalidOperationException("Faltan tablas transaccionales para la API móvil.");}
  finally{if(opened)await connection.CloseAsync();}
 }
}
public sealed class MySqlPosDbContext:PosDbContext
{
 public MySqlPosDbContext(DbContextOptions<MySqlPosDbContext>options,Tenancy.TenantContext tenant,ActionAuditContext? audit=null):base(options,tenant,audit){}
 /// <summary>
 /// Base configuration runs first, so MySqlModelMapping is applied on top of it.
 /// </summary>
 protected override void OnModelCreating(ModelBuilder model)
 {base.OnModelCreating(model);
  MySqlModelMapping.Configure(model);}
}
