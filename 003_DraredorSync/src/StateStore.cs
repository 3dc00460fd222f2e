/*
 * Keeps each business's sync state as one serialized JSON document and keeps a receipt for each
 * processed batch, in two raw-SQL tables. The SQL is SQLite syntax when the EF context is on
 * SQLite and MySQL syntax otherwise. EnsureAsync has to run before the other calls so that both
 * tables exist. Every query goes through CommandAsync, which reuses the context's connection and
 * current transaction, so these writes commit or roll back together with the EF work. Receipts let
 * a repeated batch get back its saved response, and a reused batch id with different data is
 * rejected.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using SistemaPos.Web.Data;
namespace Draredor.Sync;
/// <summary>Persiste el estado de sincronizacion y los recibos de los lotes en tablas propias.</summary>
public sealed class StateStore
{
private readonly PosDbContext db;
public StateStore(PosDbContext db)=>this.db=db;
/// <summary>Crea las tablas de documentos y recibos si no existen.</summary>
public async Task EnsureAsync()
{
// Business is stored as the 36-character "D" GUID text, which is why the MySQL column is
// varchar(36) ascii.
await SqlAsync(db.Database.IsSqlite()
?"CREATE TABLE IF NOT EXISTS DraredorSyncState (Business TEXT PRIMARY KEY,Document TEXT NOT NULL);"
:"CREATE TABLE IF NOT EXISTS DraredorSyncState (Business varchar(36) CHARACTER SET ascii PRIMARY KEY,Document longtext NOT NULL) ENGINE=InnoDB;");
// The composite key (Business,Batch) allows only one receipt per batch, so a second insert for the
// same batch fails instead of overwriting.
await SqlAsync(db.Database.IsSqlite()
?"CREATE TABLE IF NOT EXISTS DraredorSyncReceipts (Business TEXT NOT NULL,Batch TEXT NOT NULL,RequestHash TEXT NOT NULL,Response TEXT NOT NULL,PRIMARY KEY(Business,Batch));"
:"CREATE TABLE IF NOT EXISTS DraredorSyncReceipts (Business varchar(36) CHARACTER SET ascii NOT NULL,Batch varchar(36) CHARACTER SET ascii NOT NULL,RequestHash varchar(64) NOT NULL,Response longtext NOT NULL,PRIMARY KEY(Business,Batch)) ENGINE=InnoDB;");
}
/// <summary>Lee el documento guardado del negocio.</summary>
public async Task<ReplicaState?> ReadAsync(Guid business)
{
// A missing row gives null from ExecuteScalarAsync, and the cast keeps it null. The key text must
// use the same "D" format that SaveAsync writes.
var document=await ScalarAsync("SELECT Document FROM DraredorSyncState WHERE Business=@business",("business",business.ToString("D")))as string;
// No saved row yields null rather than an empty state.
return document==null?null:SyncJson.Read<ReplicaState>(document);
}
/// <summary>Lista todos los documentos guardados.</summary>
public async Task<List<ReplicaState>> ListAsync()
{
await using var command=await CommandAsync("SELECT Document FROM DraredorSyncState");
await using var reader=await command.ExecuteReaderAsync();
var result=new List<ReplicaState>();
while(await reader.ReadAsync())result.Add(SyncJson.Read<ReplicaState>(reader.GetString(0)));
return result;
}
/// <summary>Lista los documentos por negocio.</summary>
public async Task<Dictionary<Guid,ReplicaState>> RecordsAsync()
{
await using var command=await CommandAsync("SELECT Business,Document FROM DraredorSyncState");
await using var reader=await command.ExecuteReaderAsync();
// Guid.Parse throws if a stored Business value is not valid GUID text.
var result=new Dictionary<Guid,ReplicaState>();
while(await reader.ReadAsync())result[Guid.Parse(reader.GetString(0))]=SyncJson.Read<ReplicaState>(reader.GetString(1));
return result;
}
/// <summary>Guarda el documento confirmado.</summary>
public Task SaveAsync(Guid business,ReplicaState state)=>SqlAsync(db.Database.IsSqlite()
?"INSERT INTO DraredorSyncState(Business,Document) VALUES(@business,@document) ON CONFLICT(Business) DO UPDATE SET Document=excluded.Document"
:"INSERT INTO DraredorSyncState(Business,Document) VALUES(@business,@document) ON DUPLICATE KEY UPDATE Document=VALUES(Document)",
("business",business.ToString("D")),("document",SyncJson.Serialize(state)));
/// <summary>Devuelve el recibo confirmado o rechaza datos distintos con el mismo lote.</summary>
public async Task<SyncResponse?> ReceiptAsync(Guid business,Guid batch,string hash)
{
await using var command=await CommandAsync("SELECT RequestHash,Response FROM DraredorSyncReceipts WHERE Business=@business AND Batch=@batch",
("business",business.ToString("D")),("batch",batch.ToString("D")));
await using var reader=await command.ExecuteReaderAsync();
// With no receipt the batch has not been confirmed yet, so the caller gets null and goes on to
// process it.
if(!await reader.ReadAsync())return null;
var saved=reader.GetString(0);
// The insert overload stores SyncJson.Hash of the serialized request, so the caller's hash must be
// built the same way. Otherwise even identical data is rejected here.
if(saved!=hash)throw new InvalidDataException("El identificador del lote ya fue usado con otros datos.");
return SyncJson.Read<SyncResponse>(reader.GetString(1));
}
/// <summary>Guarda la respuesta para repetirla si la entrega se pierde.</summary>
public Task ReceiptAsync(Guid business,SyncRequest request,SyncResponse response)=>SqlAsync("INSERT INTO DraredorSyncReceipts(Business,Batch,RequestHash,Response) VALUES(@business,@batch,@hash,@response)",
("business",business.ToString("D")),("batch",request.Batch.ToString("D")),("hash",SyncJson.Hash(SyncJson.Serialize(request))),("response",SyncJson.Serialize(response)));
/// <summary>Lee un valor usando la conexion y transaccion del contexto.</summary>
public async Task<object?> ScalarAsync(string sql,params(string Name,object?Value)[]values)
{
await using var command=await CommandAsync(sql,values);return await command.ExecuteScalarAsync();
}
/// <summary>Ejecuta una sentencia usando la conexion y transaccion del contexto.</summary>
public async Task SqlAsync(string sql,params(string Name,object?Value)[]values)
{
await using var command=await CommandAsync(sql,values);await command.ExecuteNonQueryAsync();
}
private async Task<DbCommand> CommandAsync(string sql,params(string Name,object?Value)[]values)
{
var connection=db.Database.GetDbConnection();
// Opens the connection only when it is not already open, so an open connection and its transaction
// are not disturbed.
if(connection.State!=ConnectionState.Open)await db.Database.OpenConnectionAsync();
// With no active EF transaction this is null and the command runs on its own.
var command=connection.CreateCommand();command.CommandText=sql;command.Transaction=db.Database.CurrentTransaction?.GetDbTransaction();
// ADO.NET needs DBNull rather than null for SQL NULL. Names get "@" to match the placeholders in
// the SQL.
foreach(var item in values){var parameter=command.CreateParameter();parameter.ParameterName="@"+item.Name;parameter.Value=item.Value??DBNull.Value;command.Parameters.Add(parameter);}
// The caller owns the command and disposes it.
return command;
}
}
