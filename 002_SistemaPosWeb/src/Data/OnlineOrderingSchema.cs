/*
 * Creates the online order table and its order line table when they do not exist, choosing SQLite
 * or MySQL DDL from the active provider. The MySQL text follows the same conventions that
 * MySqlModelMapping applies: Guids as ascii char(36), instants as datetime(6), and utf8mb4 with
 * binary collation. Table and column names match the Spanish names produced by that mapping, so EF
 * queries can read these tables. Because every statement uses IF NOT EXISTS, repeated calls do
 * nothing, and an existing table is left unchanged even if its columns differ.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Data;

public static class OnlineOrderingSchema
{
    public static async Task EnsureAsync(PosDbContext db)
    {
        // Any provider other than SQLite gets the MySQL dialect. The SQLite branch stores Guids
        // and dates as TEXT and money as INTEGER, and creates indexes as separate statements. The
        // MySQL branch declares its keys inline. In both, the public token is unique across all
        // stores, while lines link to their order only through the (TiendaId, PedidoId) index,
        // with no foreign key.
        var sql = db.Database.IsSqlite()
            ? """
            CREATE TABLE IF NOT EXISTS "PedidosOnline" ("TiendaId" TEXT NOT NULL,"Id" TEXT NOT NULL,"TokenPublico" TEXT NOT NULL,"NombreCliente" TEXT NOT NULL,"TelefonoCliente" TEXT NOT NULL,"DireccionCliente" TEXT NOT NULL,"ModoEntrega" TEXT NOT NULL,"Estado" TEXT NOT NULL,"EstadoPago" TEXT NOT NULL,"Nota" TEXT NOT NULL,"TotalCentavos" INTEGER NOT NULL,"CreadoUtc" TEXT NOT NULL,"Version" TEXT NOT NULL,PRIMARY KEY("TiendaId","Id"));
            CREATE UNIQUE INDEX IF NOT EXISTS "UX_PedidosOnline_Token" ON "PedidosOnline"("TokenPublico");
            CREATE INDEX IF NOT EXISTS "IX_PedidosOnline_Tienda_Fecha" ON "PedidosOnline"("TiendaId","CreadoUtc");
            CREATE TABLE IF NOT EXISTS "LineasPedidoOnline" ("TiendaId" TEXT NOT NULL,"Id" TEXT NOT NULL,"PedidoId" TEXT NOT NULL,"ProductoId" INTEGER NOT NULL,"NombreProducto" TEXT NOT NULL,"CodigoProducto" TEXT NOT NULL,"PrecioUnitarioCentavos" INTEGER NOT NULL,"Cantidad" INTEGER NOT NULL,"TotalCentavos" INTEGER NOT NULL,PRIMARY KEY("TiendaId","Id"));
            CREATE INDEX IF NOT EXISTS "IX_LineasPedidoOnline_Pedido" ON "LineasPedidoOnline"("TiendaId","PedidoId");
            """
            : """
            CREATE TABLE IF NOT EXISTS `PedidosOnline` (`TiendaId` char(36) CHARACTER SET ascii NOT NULL,`Id` char(36) CHARACTER SET ascii NOT NULL,`TokenPublico` varchar(64) NOT NULL,`NombreCliente` varchar(120) NOT NULL,`TelefonoCliente` varchar(40) NOT NULL,`DireccionCliente` varchar(250) NOT NULL,`ModoEntrega` varchar(20) NOT NULL,`Estado` varchar(30) NOT NULL,`EstadoPago` varchar(30) NOT NULL,`Nota` varchar(250) NOT NULL,`TotalCentavos` bigint NOT NULL,`CreadoUtc` datetime(6) NOT NULL,`Version` char(36) CHARACTER SET ascii NOT NULL,PRIMARY KEY(`TiendaId`,`Id`),UNIQUE KEY `UX_PedidosOnline_Token` (`TokenPublico`),KEY `IX_PedidosOnline_Tienda_Fecha` (`TiendaId`,`CreadoUtc`)) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;
            CREATE TABLE IF NOT EXISTS `LineasPedidoOnline` (`TiendaId` char(36) CHARACTER SET ascii NOT NULL,`Id` char(36) CHARACTER SET ascii NOT NULL,`PedidoId` char(36) CHARACTER SET ascii NOT NULL,`ProductoId` int NOT NULL,`NombreProducto` varchar(160) NOT NULL,`CodigoProducto` varchar(80) NOT NULL,`PrecioUnitarioCentavos` bigint NOT NULL,`Cantidad` int NOT NULL,`TotalCentavos` bigint NOT NULL,PRIMARY KEY(`TiendaId`,`Id`),KEY `IX_LineasPedidoOnline_Pedido` (`TiendaId`,`PedidoId`)) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;
            """;
        // The chosen string holds several statements and is sent in a single call with no
        // parameters.
        await db.Database.ExecuteSqlRawAsync(sql);
    }
}
