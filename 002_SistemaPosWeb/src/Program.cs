/*
 * Builds and runs the web host. It registers scoped services and picks SQLite or MariaDB/MySQL
 * from configuration. Data-protection keys are kept under App_Data. Every Razor page requires
 * sign-in, except a few public ones. Two cookie schemes are added: one for store users and one for
 * the platform owner. The database is initialized before the pipeline starts. Authentication runs
 * ahead of the tenant and role middleware. The notifications endpoint merges the user's notices
 * with administrator delivery notices.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Security;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

var builder = WebApplication.CreateBuilder(args);
// App_Data is created at startup because the SQLite file and the keys folder both live inside it.
var appData = Path.Combine(builder.Environment.ContentRootPath, "App_Data");
Directory.CreateDirectory(appData);

builder.Services.AddOptions<SaasOptions>().Bind(builder.Configuration.GetSection("Saas"));
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<TenantContext>();
builder.Services.AddScoped<StoreAddress>();
// A factory is used because the constructor also takes the literal "Web" as well as the accessor.
builder.Services.AddScoped(services => new ActionAuditContext(services.GetRequiredService<IHttpContextAccessor>(), "Web"));
builder.Services.AddScoped<IPasswordHasher<Operator>, PasswordHasher<Operator>>();
builder.Services.AddScoped<StoreRegistrationService>();
builder.Services.AddScoped<SiteProvisioningService>();
builder.Services.AddScoped<PlatformAiSettingsService>();
builder.Services.AddScoped<PlatformAiTenantLimitService>();
builder.Services.AddScoped<PlatformBusinessLimitsService>();
builder.Services.AddScoped<PlatformPlansService>();
builder.Services.AddScoped<InventoryService>();
builder.Services.AddScoped<WarrantyService>();
builder.Services.AddScoped<PurchasingService>();
builder.Services.AddScoped<CheckoutService>();
builder.Services.AddScoped<PreorderWorkflow>();
builder.Services.AddScoped<ProductPhotoStorage>();

// Database:Provider Sqlite keeps the data in App_Data/pos.db; anything else is MariaDB/MySQL.
if (string.Equals(builder.Configuration["Database:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase))
    builder.Services.AddDbContext<PosDbContext>(options => options.UseSqlite($"Data Source={Path.Combine(appData, "pos.db")}"));
else
    builder.Services.AddDbContext<PosDbContext, MySqlPosDbContext>(options => options.UseMySql(
        DatabaseConnection.Resolve(builder.Configuration, builder.Environment.ContentRootPath),
        new MariaDbServerVersion(new Version(11, 5, 2))));

// Keys are stored on disk under one fixed application name, so auth cookies stay readable after a
// restart.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(appData, "keys")))
    .SetApplicationName("SistemaPos.Web");
builder.Services.AddRazorPages(options =>
{
    // Every page needs a signed-in user by default. Only the folders and pages listed below are
    // opened to anonymous visitors.
    options.Conventions.AuthorizeFolder("/");
    options.Conventions.AllowAnonymousToFolder("/Account");
    options.Conventions.AllowAnonymousToPage("/Error");
    options.Conventions.AllowAnonymousToPage("/Platform/Login");
    options.Conventions.AllowAnonymousToPage("/Landing");
});
// The default scheme serves store users. A second named scheme, with its own login path, serves
// the platform owner.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.LoginPath = "/Account/Login")
    .AddCookie("PlatformOwnerCookie", options => options.LoginPath = "/Platform/Login");
// The PlatformOwner policy checks only the owner cookie and requires the role "Propietario".
builder.Services.AddAuthorization(options => options.AddPolicy("PlatformOwner", policy =>
    policy.AddAuthenticationSchemes("PlatformOwnerCookie").RequireRole("Propietario")));

var app = builder.Build();

// PosDbContext is scoped, so it is resolved in a temporary scope. Initialization finishes before
// the app starts serving.
using (var scope = app.Services.CreateScope())
    await DatabaseInitializer.InitializeAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>());

app.UseExceptionHandler("/Error");
app.UseStaticFiles();
app.UseRouting();
// Authentication runs first so that TenantMiddleware and RoleAccessMiddleware can read the
// signed-in user. Both run before authorization.
app.UseAuthentication();
app.UseMiddleware<TenantMiddleware>();
app.UseMiddleware<RoleAccessMiddleware>();
app.UseAuthorization();
// The layout's notifications: the user's own notices (AI alerts) and, for an administrator, the delivery notices.
app.MapGet("/api/notificaciones", async (ClaimsPrincipal user, PosDbContext db) =>
{
    // A missing or non-numeric id falls back to 0, so only notices for operator 0 would match.
    var operatorId = int.TryParse(user.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : 0;
    var own = await db.SystemNotifications.AsNoTracking().Where(x => x.OperatorId == operatorId).OrderByDescending(x => x.CreatedUtc).Take(40)
        .Select(x => new { x.Id, tipo = x.Type, titulo = x.Title, mensaje = x.Message, enlace = x.Link, leido = x.Read, fecha = x.CreatedUtc }).ToListAsync();
    // Both projections use the same member names, in the same order, which Concat needs to join
    // the lists.
    var deliveries = user.IsInRole("Administrador")
        ? await db.DeliveryNotifications.AsNoTracking().Where(x => x.RecipientKind == "Administrador" && x.RecipientKey == "admin").OrderByDescending(x => x.CreatedUtc).Take(40)
            .Select(x => new { x.Id, tipo = x.Type, titulo = x.Title, mensaje = x.Message, enlace = "/Domicilios", leido = x.Read, fecha = x.CreatedUtc }).ToListAsync()
        : [];
    // Each source already has its newest 40. The merge sorts again and keeps 40 in total, so
    // noLeidos counts unread items among those 40 only.
    var eventos = own.Concat(deliveries).OrderByDescending(x => x.fecha).Take(40).ToList();
    return Results.Ok(new { eventos, noLeidos = eventos.Count(x => !x.leido) });
}).RequireAuthorization();
// A store's root opens the point of sale; the root address leads to the sign-in that finds a store.
app.MapRazorPages();

// Blocks until the host shuts down.
app.Run();

public partial class Program;
