/*
 * Sets up the dining-room tables for joining tables and taking reservations. It first adds a
 * Version column to MesasRestaurante and ComandasRestaurante, ignoring the error a rerun produces.
 * It then runs one multi-statement script for the active dialect. That script adds a unique index
 * on tenant and table id to MesasRestaurante before it creates UnionesMesas and
 * ReservasRestaurante, because their composite foreign keys reference exactly that column pair,
 * and both dialects need referenced columns to be indexed.
 */
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Data;
public static class DiningRoomSchema{
public static async Task EnsureAsync(PosDbContext db){
// Table names are concatenated into the SQL, but they come only from this fixed array. Rows that
// existed before the column was added receive the default string shown, so Version is never null.
foreach(var t in new[]{"MesasRestaurante","ComandasRestaurante"})
 try{await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()?@"ALTER TABLE """+t+@""" ADD COLUMN ""Version"" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000001';":@"ALTER TABLE `"+t+@"` ADD COLUMN IF NOT EXISTS `Version` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL DEFAULT '00000000-0000-0000-0000-000000000001';");}
 catch(Exception ex)when(ex.Message.Contains("duplicate column",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("already exists",StringComparison.OrdinalIgnoreCase))
 {
 }
// UnionesMesas is keyed on tenant and table, so a table can belong to at most one group per
// tenant, and IX_Uniones_Grupo finds all tables in a group. Reservations are indexed by tenant,
// table and start time. RESTRICT blocks deleting a table or tenant that is still referenced. The
// MySQL branch declares these secondary indexes inline as KEY clauses and gives each constraint a
// name.
await db.Database.ExecuteSqlRawAsync(db.Database.IsSqlite()?@"CREATE UNIQUE INDEX IF NOT EXISTS ""UX_Mesas_Tenant_Id"" ON ""MesasRestaurante"" (""TenantId"",""Id"");
CREATE TABLE IF NOT EXISTS ""UnionesMesas"" (""TenantId"" TEXT NOT NULL,""TableId"" INTEGER NOT NULL,""GroupId"" TEXT NOT NULL,PRIMARY KEY(""TenantId"",""TableId""),FOREIGN KEY(""TenantId"",""TableId"") REFERENCES ""MesasRestaurante""(""TenantId"",""Id"") ON DELETE RESTRICT,FOREIGN KEY(""TenantId"") REFERENCES ""Tenants""(""Id"") ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS ""IX_Uniones_Grupo"" ON ""UnionesMesas""(""TenantId"",""GroupId"");
CREATE TABLE IF NOT EXISTS ""ReservasRestaurante"" (""Id"" TEXT NOT NULL PRIMARY KEY,""TenantId"" TEXT NOT NULL,""TableId"" INTEGER NOT NULL,""GuestName"" TEXT NOT NULL,""Phone"" TEXT NOT NULL,""Guests"" INTEGER NOT NULL,""StartsUtc"" TEXT NOT NULL,""EndsUtc"" TEXT NOT NULL,""Status"" TEXT NOT NULL,""Note"" TEXT NOT NULL,""Version"" TEXT NOT NULL,FOREIGN KEY(""TenantId"",""TableId"") REFERENCES ""MesasRestaurante""(""TenantId"",""Id"") ON DELETE RESTRICT,FOREIGN KEY(""TenantId"") REFERENCES ""Tenants""(""Id"") ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS ""IX_Reservas_Mesa_Fecha"" ON ""ReservasRestaurante""(""TenantId"",""TableId"",""StartsUtc"");"
:@"CREATE UNIQUE INDEX IF NOT EXISTS `UX_Mesas_Tenant_Id` ON `MesasRestaurante` (`TiendaId`,`Id`);
CREATE TABLE IF NOT EXISTS `UnionesMesas` (`TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`MesaId` int NOT NULL,`GrupoId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,PRIMARY KEY(`TiendaId`,`MesaId`),KEY `IX_Uniones_Grupo`(`TiendaId`,`GrupoId`),CONSTRAINT `FK_Uniones_Mesa` FOREIGN KEY(`TiendaId`,`MesaId`) REFERENCES `MesasRestaurante`(`TiendaId`,`Id`) ON DELETE RESTRICT,CONSTRAINT `FK_Uniones_Tienda` FOREIGN KEY(`TiendaId`) REFERENCES `Tiendas`(`Id`) ON DELETE RESTRICT) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE IF NOT EXISTS `ReservasRestaurante` (`Id` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`TiendaId` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,`MesaId` int NOT NULL,`NombreReserva` varchar(120) NOT NULL,`Telefono` varchar(30) NOT NULL,`Personas` int NOT NULL,`InicioUtc` datetime(6) NOT NULL,`FinUtc` datetime(6) NOT NULL,`Estado` varchar(20) NOT NULL,`Nota` varchar(250) NOT NULL,`Version` char(36) CHARACTER SET ascii COLLATE ascii_general_ci NOT NULL,PRIMARY KEY(`Id`),KEY `IX_Reservas_Mesa_Fecha`(`TiendaId`,`MesaId`,`InicioUtc`),CONSTRAINT `FK_Reservas_Mesa` FOREIGN KEY(`TiendaId`,`MesaId`) REFERENCES `MesasRestaurante`(`TiendaId`,`Id`) ON DELETE RESTRICT,CONSTRAINT `FK_Reservas_Tienda` FOREIGN KEY(`TiendaId`) REFERENCES `Tiendas`(`Id`) ON DELETE RESTRICT) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;");}}
