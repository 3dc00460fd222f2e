/*
 * Declares the vehicle table for the car-wash feature and a plain class holding vehicle data.
 */
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Data;

/// <summary>
/// Holds only vehicle and owner fields; the table also stores the tenant and creation time, which
/// this type does not carry.
/// </summary>
public sealed class LavaderoVehicleRecord
{
    public long Id { get; set; }
    public string Plate { get; set; } = "";
    public string VehicleType { get; set; } = "";
    public string BrandModel { get; set; } = "";
    public string Color { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerDocument { get; set; } = "";
}

public static class LavaderoVehicleSchema
{
    public static Task EnsureAsync(PosDbContext db)
    {
        // The unique pair of tenant and plate allows each plate once per tenant, so inserting the
        // same plate twice for one tenant fails. Text columns default to empty strings, and the
        // database generates Id in both dialects.
        var sql = db.Database.IsSqlite()
            ? """
CREATE TABLE IF NOT EXISTS "VehiculosLavadero" (
    "Id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "TenantId" TEXT NOT NULL,
    "Placa" TEXT NOT NULL,
    "TipoVehiculo" TEXT NOT NULL DEFAULT '',
    "MarcaModelo" TEXT NOT NULL DEFAULT '',
    "Color" TEXT NOT NULL DEFAULT '',
    "NombreCliente" TEXT NOT NULL DEFAULT '',
    "DocumentoCliente" TEXT NOT NULL DEFAULT '',
    "CreadoUtc" TEXT NOT NULL,
    UNIQUE("TenantId","Placa")
);
"""
            : """
CREATE TABLE IF NOT EXISTS `VehiculosLavadero` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `TiendaId` char(36) NOT NULL,
    `Placa` varchar(12) NOT NULL,
    `TipoVehiculo` varchar(40) NOT NULL DEFAULT '',
    `MarcaModelo` varchar(120) NOT NULL DEFAULT '',
    `Color` varchar(40) NOT NULL DEFAULT '',
    `NombreCliente` varchar(120) NOT NULL DEFAULT '',
    `DocumentoCliente` varchar(30) NOT NULL DEFAULT '',
    `CreadoUtc` datetime(6) NOT NULL,
    PRIMARY KEY (`Id`),
    UNIQUE KEY `UX_VehiculosLavadero_Tienda_Placa` (`TiendaId`,`Placa`)
) ENGINE=InnoDB;
""";
        // The task is returned without being awaited here, so any error surfaces when the caller
        // awaits it.
        return db.Database.ExecuteSqlRawAsync(sql);
    }
}
