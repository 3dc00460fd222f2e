using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<TenantContext>();
builder.Services.AddScoped(services => new ActionAuditContext(services.GetRequiredService<IHttpContextAccessor>(), "Web"));
// Database:Provider Sqlite keeps the data in App_Data/pos.db; anything else is MariaDB/MySQL.
if (string.Equals(builder.Configuration["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase))
{
    var data = Path.Combine(builder.Environment.ContentRootPath, "App_Data");
    Directory.CreateDirectory(data);
    builder.Services.AddDbContext<PosDbContext>(options => options.UseSqlite($"Data Source={Path.Combine(data, "pos.db")}"));
}
else
{
    builder.Services.AddDbContext<PosDbContext, MySqlPosDbContext>(options => options.UseMySql(
        DatabaseConnection.Resolve(builder.Configuration, builder.Environment.ContentRootPath),
        new MariaDbServerVersion(new Version(11, 5, 2))));
}

var app = builder.Build();

using (var scope = app.Services.CreateScope())
    await DatabaseInitializer.InitializeAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>());

app.Run();

public partial class Program;
