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
    }
}
