/*
 * Creates the veterinary patient table and adds veterinary fields to service appointments and
 * sales on SQLite or MySQL. The table is created with IF NOT EXISTS. The column additions have no
 * such guard, so reruns depend on ignoring errors whose message contains "duplicate" or "already
 * exists". Steps run in a fixed order, and any other error ends the method early.
 */
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Data;
public static class VeterinarySchema
{
 public static async Task EnsureAsync(PosDbContext db)
 {
  // SQLite stores TiendaId, the dates and Version as TEXT. MySQL uses char(36) and datetime(6),
  // and also adds an index on (TiendaId, ClienteId), which the SQLite table does not have.
  await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()
   ?"CREATE TABLE IF NOT EXISTS \"PacientesVeterinaria\" (\"Id\" INTEGER PRIMARY KEY AUTOINCREMENT,\"TiendaId\" TEXT NOT NULL,\"ClienteId\" INTEGER NOT NULL,\"Nombre\" TEXT NOT NULL,\"Especie\" TEXT NOT NULL,\"Raza\" TEXT NOT NULL DEFAULT '',\"Sexo\" TEXT NOT NULL DEFAULT '',\"FechaNacimiento\" TEXT NULL,\"Observaciones\" TEXT NOT NULL DEFAULT '',\"Activo\" INTEGER NOT NULL DEFAULT 1,\"CreadoUtc\" TEXT NOT NULL,\"Version\" TEXT NOT NULL);"
   :"CREATE TABLE IF NOT EXISTS `PacientesVeterinaria` (`Id` int NOT NULL AUTO_INCREMENT,`TiendaId` char(36) NOT NULL,`ClienteId` int NOT NULL,`Nombre` varchar(120) NOT NULL,`Especie` varchar(40) NOT NULL,`Raza` varchar(80) NOT NULL DEFAULT '',`Sexo` varchar(20) NOT NULL DEFAULT '',`FechaNacimiento` datetime(6) NULL,`Observaciones` varchar(500) NOT NULL DEFAULT '',`Activo` tinyint(1) NOT NULL DEFAULT 1,`CreadoUtc` datetime(6) NOT NULL,`Version` char(36) NOT NULL,PRIMARY KEY (`Id`),KEY `IX_PacientesVeterinaria_Tienda_Cliente` (`TiendaId`,`ClienteId`)) ENGINE=InnoDB;");
  // The column is nullable, so existing appointment rows need no value.
  try{await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()?"ALTER TABLE CitasServicios ADD COLUMN PacienteVeterinariaId INTEGER NULL;":"ALTER TABLE CitasServicios ADD COLUMN PacienteVeterinariaId int NULL;");}catch(Exception ex)when(ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)){}
  // maxLength is used only on MySQL. For example, Diagnostico becomes varchar(2000) on MySQL but
  // plain TEXT on SQLite.
  foreach(var (column,maxLength) in new[]{("Diagnostico","2000"),("Recomendaciones","2000"),("Seguimiento","2000")})
  {
   try
   {
    // The empty-string default lets a NOT NULL column be added to a table that already has rows.
    var statement=db.Database.IsSqlite()
     ?"ALTER TABLE CitasServicios ADD COLUMN "+column+" TEXT NOT NULL DEFAULT '';"
     :$"ALTER TABLE CitasServicios ADD COLUMN {column} varchar({maxLength}) NOT NULL DEFAULT '';";
    await db.Database.ExecuteSqlRawAsync(statement);
   }
   catch(Exception ex)when(ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase))
   {
   }
  }
  // The sales table is named Sales on SQLite and Ventas on MySQL.
  try{await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()?"ALTER TABLE \"Sales\" ADD COLUMN \"CitaVeterinariaId\" INTEGER NULL;":"ALTER TABLE Ventas ADD COLUMN CitaVeterinariaId int NULL;");}catch(Exception ex)when(ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)){}
  // HistoriaClinica gets a wider MySQL limit of 4000 than the other appointment text columns.
  try{await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()
   ?"ALTER TABLE CitasServicios ADD COLUMN HistoriaClinica TEXT NOT NULL DEFAULT '';"
   :"ALTER TABLE CitasServicios ADD COLUMN HistoriaClinica varchar(4000) NOT NULL DEFAULT '';");}catch(Exception ex)when(ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)){}
  // Observaciones is capped at 500 on MySQL, the same length as the patient table's Observaciones.
  try{await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()
   ?"ALTER TABLE CitasServicios ADD COLUMN Observaciones TEXT NOT NULL DEFAULT '';"
   :"ALTER TABLE CitasServicios ADD COLUMN Observaciones varchar(500) NOT NULL DEFAULT '';");}catch(Exception ex)when(ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase)){}
 }
}
