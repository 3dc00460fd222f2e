using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace SistemaPos.Web.Data;

/// <summary>
/// Gives an empty database the whole schema of the model, on SQLite and MySQL alike, and brings an
/// existing one up to date: tables that the model has and the database lacks are created, then the
/// schema helpers add the later columns, tables and indexes. Every step tolerates having run before.
/// The migration folders are not applied: their history is incomplete (README).
/// </summary>
public static class DatabaseInitializer
{
    public static async Task InitializeAsync(PosDbContext db)
    {
        await db.Database.EnsureCreatedAsync();
        var tables = db.Model.GetEntityTypes().Select(type => type.GetTableName()).OfType<string>().ToHashSet();
        await DeliverySchema.EnsureTablesAsync(db, tables);
        await DeliverySchema.EnsureAsync(db);
        await OperationsSchema.EnsureAsync(db);
        await PreorderWorkflowSchema.EnsureAsync(db);
        await TipSchema.EnsureAsync(db);
        await BirthdaySchema.EnsureAsync(db);
        await DiningRoomSchema.EnsureAsync(db);
        await OnlineOrderingSchema.EnsureAsync(db);
        await LandingSchema.EnsureAsync(db);
        await VeterinarySchema.EnsureAsync(db);
        await LavaderoVehicleSchema.EnsureAsync(db);
        await EnsureServicePhotoColumnAsync(db);
        await EnsureSaleServiceAssignmentColumnsAsync(db);
    }

    /// <summary>The photo column of the services table (FotoArchivo), for databases made before it.</summary>
    public static Task EnsureServicePhotoColumnAsync(PosDbContext db) =>
        AddColumnAsync(db, "ServiciosNegocio", "FotoArchivo", db.Database.IsSqlite() ? "TEXT NULL" : "varchar(80) NULL");

    /// <summary>The professional, chair and appointment of a sale (Sales on SQLite, Ventas on MySQL).</summary>
    public static async Task EnsureSaleServiceAssignmentColumnsAsync(PosDbContext db)
    {
        var sqlite = db.Database.IsSqlite();
        var table = sqlite ? "Sales" : "Ventas";
        foreach (var column in new[] { sqlite ? "ProfessionalId" : "ProfesionalId", sqlite ? "ChairId" : "SillaId", "AppointmentId" })
            await AddColumnAsync(db, table, column, sqlite ? "INTEGER NULL" : "int NULL");
    }

    // As in the schema helpers, a rerun is recognised by the "duplicate"/"already exists" error.
    private static async Task AddColumnAsync(PosDbContext db, string table, string column, string type)
    {
        try { await db.Database.ExecuteSqlRawAsync($"ALTER TABLE {table} ADD COLUMN {column} {type};"); }
        catch (Exception ex) when (ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase)) { }
    }
}
