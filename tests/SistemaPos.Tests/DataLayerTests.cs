/*
 * Tests the data layer directly, without HTTP. Most tests use a SQLite file in a per-test
 * temporary folder, and one uses a MariaDB server named by an environment variable.
 * AssertFullSchemaAsync runs the initializer and the sync state store twice, queries every
 * entity's table in between, and compares a sorted dump of the database's schema tables before and
 * after the second run. BusinessAsync seeds tenants into the shared file, and the other tests open
 * contexts bound through For to a chosen tenant to check tenant isolation and the action history
 * written on save.
 */
using System.Data.Common;
using System.Security.Claims;
using Draredor.Desktop.Server;
using Draredor.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using MySqlConnector;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;
using Xunit;

namespace SistemaPos.Tests;

public sealed class DataLayerTests : IDisposable
{
    /// <summary>
    /// xUnit gives each test a new instance, so each test gets its own folder, which Dispose
    /// removes with all its files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("pos-data-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A context on a SQLite file, set up as the desktop server sets it up.</summary>
    private PosDbContext Sqlite(TenantContext? tenant = null, ActionAuditContext? audit = null) => new(
        new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlite($"Data Source={Path.Combine(folder, "pos.db")};Pooling=False")
            .ReplaceService<IModelCustomizer, DesktopModelCustomizer>().Options,
        tenant ?? new TenantContext(), audit);

    /// <summary>
    /// Runs raw SQL and turns each row into its fields joined by "|", with NULL as an empty field.
    /// Rows are sorted ordinally so that the comparison does not depend on the order the database
    /// returns them.
    /// </summary>
    private static async Task<string> SchemaAsync(PosDbContext db, string sql)
    {
        var connection = db.Database.GetDbConnection();
        // The connection is opened explicitly so the command can run on it, and it is closed again
        // after reading.
        await db.Database.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var rows = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync()) rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i)))));
        await db.Database.CloseConnectionAsync();
        return string.Join("\n", rows.Order(StringComparer.Ordinal));
    }

    /// <summary>Initializes twice, queries every entity's table in between and checks the second run changed nothing.</summary>
    private static async Task AssertFullSchemaAsync(Func<PosDbContext> open, string schemaSql)
    {
        string before;
        await using (var db = open())
        {
            await DatabaseInitializer.InitializeAsync(db);
            await new StateStore(db).EnsureAsync();
            // CountAsync is generic, so it is found by reflection and closed over each entity's
            // CLR type. A missing table or column makes that query fail.
            var query = typeof(DataLayerTests).GetMethod(nameof(CountAsync), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            // Distinct prevents a CLR type mapped by more than one entity type from being queried
            // twice.
            foreach (var type in db.Model.GetEntityTypes().Select(t => t.ClrType).Distinct())
                await (Task<int>)query.MakeGenericMethod(type).Invoke(null, [db])!;
            before = await SchemaAsync(db, schemaSql);
        }
        // A fresh context runs initialization again on the now-complete database. Any table,
        // column or index the second run adds or alters changes the dump.
        await using (var db = open())
        {
            await DatabaseInitializer.InitializeAsync(db);
            await new StateStore(db).EnsureAsync();
            Assert.Equal(before, await SchemaAsync(db, schemaSql));
        }
    }

    private static Task<int> CountAsync<T>(PosDbContext db) where T : class => db.Set<T>().IgnoreQueryFilters().CountAsync();

    [Fact]
    public Task Sqlite_file_gets_the_whole_schema_and_a_second_run_changes_nothing() =>
        AssertFullSchemaAsync(() => Sqlite(), "SELECT type, name, sql FROM sqlite_master");

    [Fact]
    public async Task MariaDb_gets_the_whole_schema_and_a_second_run_changes_nothing()
    {
        var server = Environment.GetEnvironmentVariable("ConnectionStrings__Pos")
            ?? throw new InvalidOperationException("ConnectionStrings__Pos is not set: .ci/run sets it after starting MariaDB.");
        // Each run uses its own database, named "pos_tests_" plus 12 hex characters of a new GUID,
        // so runs against the same server do not collide.
        var builder = new MySqlConnectionStringBuilder(server) { Database = "pos_tests_" + Guid.NewGuid().ToString("N")[..12] };
        MySqlPosDbContext Open() => new(new DbContextOptionsBuilder<MySqlPosDbContext>()
            .UseMySql(builder.ConnectionString, new MariaDbServerVersion(new Version(11, 5, 2))).Options, new TenantContext());
        try
        {
            await AssertFullSchemaAsync(Open, "SELECT TABLE_NAME, COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, COLUMN_DEFAULT FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                "UNION ALL SELECT TABLE_NAME, INDEX_NAME, COLUMN_NAME, NON_UNIQUE, SEQ_IN_INDEX FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE()");
        }
        finally
        {
            // The test database is dropped even when the assertion fails.
            await using var db = Open();
            await db.Database.EnsureDeletedAsync();
        }
    }

    /// <summary>Creates a business with one operator and one product, as registration does.</summary>
    private async Task<(Tenant Tenant, Product Product)> BusinessAsync(string slug)
    {
        var organization = new BusinessOrganization { Name = slug };
        var tenant = new Tenant { Name = slug, Slug = slug, BusinessType = "Tienda", OrganizationId = organization.Id, IsHeadquarters = true };
        var context = new TenantContext();
        // The context is resolved to the new tenant before saving, so that its rows pass the
        // tenant check on save.
        context.Resolve(tenant);
        await using var db = Sqlite(context);
        await DatabaseInitializer.InitializeAsync(db);
        db.Organizations.Add(organization);
        db.Tenants.Add(tenant);
        var product = new Product { TenantId = tenant.Id, Code = "P-1", Name = "Café", PriceCents = 500_000, Stock = 10 };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return (tenant, product);
    }

    private static TenantContext For(Tenant tenant)
    {
        var context = new TenantContext();
        context.Resolve(tenant);
        return context;
    }

    [Fact]
    public async Task A_row_of_one_tenant_is_invisible_from_another_and_cannot_be_written_there()
    {
        // Both calls initialize and write to the same pos.db, so the two businesses sit side by
        // side in one file.
        var (first, product) = await BusinessAsync("primera");
        var (second, _) = await BusinessAsync("segunda");

        await using (var db = Sqlite(For(second)))
        {
            // The second tenant's context does not see the first tenant's product and sees exactly
            // one product of its own.
            Assert.Null(await db.Products.SingleOrDefaultAsync(p => p.Id == product.Id));
            Assert.Single(await db.Products.ToListAsync());
            // A row that names the other tenant is refused at save.
            db.Products.Add(new Product { TenantId = first.Id, Code = "P-2", Name = "Té" });
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.SaveChangesAsync());
        }
        // A context with no resolved tenant sees no products at all.
        await using (var db = Sqlite(new TenantContext()))
            Assert.Empty(await db.Products.ToListAsync());
        await using (var db = Sqlite(For(first)))
        {
            // A new row without a tenant takes the current one.
            db.Categories.Add(new Category { Name = "Bebidas", NormalizedName = "BEBIDAS" });
            await db.SaveChangesAsync();
            Assert.Equal(first.Id, (await db.Categories.SingleAsync()).TenantId);
        }
    }

    [Fact]
    public async Task A_price_change_by_a_signed_in_user_leaves_an_entry_in_the_action_history()
    {
        var (tenant, product) = await BusinessAsync("historial");
        // The Name claim becomes the entry's actor and the NameIdentifier claim its actor id. The
        // "Web" passed to the audit context becomes its source.
        var http = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "ana"), new Claim(ClaimTypes.NameIdentifier, "7")], "test"))
        };
        var audit = new ActionAuditContext(new HttpContextAccessor { HttpContext = http }, "Web");
        await using (var db = Sqlite(For(tenant), audit))
        {
            var row = await db.Products.SingleAsync(p => p.Id == product.Id);
            // The price goes from 500,000 to 650,000 cents, and the entry records both values as
            // formatted text: 5.000,00 COP and 6.500,00 COP.
            row.PriceCents = 650_000;
            await db.SaveChangesAsync();
        }
        // The entry is read back through a context without audit, which shows it was saved
        // together with the price change.
        await using (var db = Sqlite(For(tenant)))
        {
            var entry = await db.ActionHistory.SingleAsync();
            Assert.Equal(("Precio", "ana", "7", "Web"), (entry.Action, entry.Actor, entry.ActorId, entry.Source));
            Assert.Equal("P-1 · Café", entry.Target);
            Assert.Equal("5.000,00 COP", entry.BeforeValue);
            Assert.Equal("6.500,00 COP", entry.AfterValue);
        }
    }
}
