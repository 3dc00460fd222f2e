/*
 * Starts the local desktop web server process. It reads its settings from environment variables,
 * builds an ASP.NET Core host over a SQLite database under the data root, and prepares that
 * database. Each request first passes one custom middleware. That middleware checks LAN or
 * loopback credentials and the Host header, answers a few desktop endpoints itself, and hands
 * everything else either to a network proxy or, one request at a time through a shared semaphore,
 * to the Razor pipeline. Later middleware enforce the network tenant, the lock screen and tenant
 * redirects before role checks and authorization. Training mode, a saved network connection and
 * LAN hosting decide which hosted services and routes exist. Once started, the process prints its
 * loopback URL on a DRAREDOR_READY line and stops when its parent process exits.
 */
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;
using SistemaPos.Web.Security;
using Draredor.Desktop.Diagnostics;
using Draredor.Desktop.Network;
using Draredor.Desktop.Server.Sync;

namespace Draredor.Desktop.Server;

/// <summary>
/// Holds the data root location and the single entry point that configures, starts and runs the
/// server until shutdown.
/// </summary>
public static class DesktopServer
{
    /// <summary>DRAREDOR_LOCAL_DATA, or %LOCALAPPDATA%\Draredor\Local.</summary>
    public static string DataRoot => Path.GetFullPath(Environment.GetEnvironmentVariable("DRAREDOR_LOCAL_DATA") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Draredor", "Local"));

    /// <summary>
    /// The args parameter never reaches the host. The builder gets an empty argument list, and
    /// configuration comes only from user secrets and the in-memory values set below.
    /// </summary>
    public static async Task RunAsync(string[] args)
    {
        // DataRoot is recomputed on every read, so it is captured once here and reused for every
        // path below.
        var dataRoot = DataRoot;
        var secret = Environment.GetEnvironmentVariable("DRAREDOR_LOCAL_TOKEN");
        // Loopback requests must send this value in X-Draredor-Desktop. A missing or short value
        // stops startup before anything is bound or opened.
        if (secret is null || secret.Length < 32)
            throw new InvalidOperationException("Inicia el servidor desde Draredor Local.");

        // Port 0 lets Kestrel pick a free port. The bound address is reported on the DRAREDOR_READY
        // line. A non-numeric value throws here.
        var port = int.Parse(Environment.GetEnvironmentVariable("DRAREDOR_LOCAL_PORT") ?? "0");
        // Only the exact string "true" turns training on. Any other value, including "True",
        // leaves it off.
        var training = Environment.GetEnvironmentVariable("DRAREDOR_TRAINING") == "true";
        // A training instance never loads the saved network connection, so training always serves
        // its own local database.
        var connection = training ? null : NetworkConnection.Load(dataRoot);
        // In training, or when a saved connection exists, a fresh NetworkHostSettings instance is
        // used instead of the saved host settings.
        var network = training || connection is not null ? new NetworkHostSettings() : NetworkHostSettings.Load(dataRoot);
        // Setting DRAREDOR_DISABLE_LAN to "true" keeps the LAN listener closed even when the
        // settings enable it.
        var listenOnLan = network.Enabled && Environment.GetEnvironmentVariable("DRAREDOR_DISABLE_LAN") != "true";
        // The certificate is loaded only when the LAN HTTPS listener will be opened. The using
        // declaration disposes it when RunAsync returns.
        using var certificate = listenOnLan ? LocalNetwork.Certificate(dataRoot) : null;
        // When a connection exists, requests that pass the desktop checks are forwarded through
        // this proxy instead of the local pipeline, and the proxy is disposed on return.
        using var proxy = connection is null ? null : new NetworkProxy(connection, dataRoot);
        // Static assets and site.js come from the application folder, while data, keys and the
        // database live under dataRoot.
        var bundleRoot = AppContext.BaseDirectory;
        // Served from memory at /js/navigation.js. It disables MiraLinNavigation and turns
        // same-origin miralin:visit events into full page loads. It also wires the nomina and
        // turnos tab buttons to show only the matching panel, starting with the button marked
        // is-active or else the first one.
        const string navigationScript = """
(()=>{
  'use strict';
  window.MiraLinNavigation=false;
  window.DraredorLocalDocumentNavigation=true;
  document.addEventListener('miralin:visit',event=>{
    const target=new URL(event.detail.url,location.href);
    if(target.origin===location.origin)location.assign(target.href);
  });
  function initTabs(){
    for(const kind of ['nomina','turnos']){
      const buttons=[...document.querySelectorAll(`[data-${kind}-tab]`)];
      const panels=[...document.querySelectorAll(`[data-${kind}-panel]`)];
      if(!buttons.length||!panels.length)continue;
      const activate=name=>{
        for(const button of buttons){const active=button.dataset[`${kind}Tab`]===name;button.classList.toggle('is-active',active);button.setAttribute('aria-selected',String(active));}
        for(const panel of panels)panel.hidden=panel.dataset[`${kind}Panel`]!==name;
      };
      for(const button of buttons)button.addEventListener('click',()=>activate(button.dataset[`${kind}Tab`]));
      activate((buttons.find(button=>button.classList.contains('is-active'))||buttons[0]).dataset[`${kind}Tab`]);
    }
  }
  initTabs();
})();
""";
        // site.js is read and adapted once at startup and then served from memory, so edits to the
        // file take effect only after a restart.
        var siteScript = DesktopSidebar.AdaptSiteScript(
            await File.ReadAllTextAsync(Path.Combine(bundleRoot, "wwwroot", "js", "site.js")));
        // App_Data holds pos.db and the data protection keys folder, so it is created before
        // anything below uses it.
        Directory.CreateDirectory(Path.Combine(dataRoot, "App_Data"));
        // Runs before the host is built, so it acts before data protection first reads the keys
        // folder.
        RestoreService.PreserveKeys(dataRoot, Path.Combine(dataRoot, "App_Data"));
        // The content root is the data root. The environment name is fixed to Development instead
        // of being read from the process environment.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = dataRoot,
            WebRootPath = Path.Combine(bundleRoot, "wwwroot"),
            EnvironmentName = Environments.Development,
            ApplicationName = typeof(DesktopServer).Assembly.GetName().Name
        });
        // Clearing the sources drops appsettings files, environment variables and the command
        // line. The in-memory values are added after user secrets, so they win for the same keys.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddUserSecrets<PosDbContext>(optional: true);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Saas:RootDomain"] = "localhost",
            ["Database:Provider"] = "Sqlite",
            ["AI:Draredor:ApiKey"] = SystemAiDefaults.ApiKey,
            ["Logging:LogLevel:Default"] = "Warning"
        });
        // Two listeners: plain HTTP on loopback at the requested port, and optionally HTTPS on
        // every interface at the saved LAN port.
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, port);
            if (listenOnLan)
            {
                // The port must lie between 1024 and 65535. For example, 8443 passes, while 80 or
                // 70000 throws when Kestrel applies these options at start.
                if (network.Port is < 1024 or > 65535)
                    throw new InvalidDataException("Puerto de red local inválido.");
                // certificate is non-null here because it was loaded exactly when listenOnLan is
                // true.
                options.Listen(IPAddress.Any, network.Port, listen => listen.UseHttps(certificate!));
            }
        });
        // Registers whether the LAN listener is active and its port as a singleton for other
        // services to read.
        builder.Services.AddSingleton(new NetworkRuntime(listenOnLan, network.Port));
        builder.Services.AddOptions<SaasOptions>().Configure(o => o.RootDomain = "localhost");
        builder.Services.AddScoped<TenantContext>();
        builder.Services.AddHttpContextAccessor();
        // Each scope gets an audit context built from the request accessor and tagged
        // "Escritorio".
        builder.Services.AddScoped(services => new ActionAuditContext(
            services.GetRequiredService<IHttpContextAccessor>(), "Escritorio"));
        builder.Services.AddScoped<StoreAddress>();
        builder.Services.AddScoped<StoreRegistrationService>();
        builder.Services.AddScoped<SiteProvisioningService>();
        builder.Services.AddScoped<PlatformAiSettingsService>();
        builder.Services.AddScoped<PlatformAiTenantLimitService>();
        builder.Services.AddScoped<PlatformBusinessLimitsService>();
        builder.Services.AddScoped<PlatformPlansService>();
        builder.Services.AddScoped<LocalRegistration>();
        builder.Services.AddSingleton(new LocalFiles(dataRoot));
        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddSingleton<LocalWorkGate>();
        // Automatic backups run only for a standalone non-training instance. The legacy backup
        // protector on the next line runs in any non-training instance.
        if (!training && connection is null) builder.Services.AddHostedService<AutomaticBackups>();
        if (!training) builder.Services.AddHostedService<LegacyBackupProtector>();
        builder.Services.AddSingleton<DeviceIdentity>();
        builder.Services.AddSingleton<CloudClient>();
        // Named client for sync traffic. It allows 10 minutes per request and 20 seconds to
        // connect, never follows redirects, and decompresses any supported encoding.
        builder.Services.AddHttpClient("desktop-sync", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(10);
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            AutomaticDecompression = System.Net.DecompressionMethods.All
        });
        builder.Services.AddSingleton<SyncCoordinator>();
        // The hosted service resolves the same SyncCoordinator singleton, so the Progress and
        // Cancel calls in the middleware reach the instance that is actually running.
        if (!training && connection is null)
            builder.Services.AddHostedService(services => services.GetRequiredService<SyncCoordinator>());
        builder.Services.AddSingleton<BusinessImport>();
        builder.Services.AddSingleton<LocalLoginHandoff>();
        builder.Services.AddScoped<BusinessVisibility>();
        builder.Services.AddScoped<SyncCenter>();
        builder.Services.AddScoped<EquipmentDiagnostics>();
        // As with sync, the hosted service reuses the BusinessImport singleton and runs only in a
        // standalone non-training instance.
        if (!training && connection is null)
            builder.Services.AddHostedService(services => services.GetRequiredService<BusinessImport>());
        // Keys are kept under App_Data/keys with a fixed application name, so authentication and
        // antiforgery cookies stay readable across restarts of this app.
        builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataRoot, "App_Data", "keys")))
            .SetApplicationName("Draredor.Local");
        // Every page requires an authenticated user except the Account folder, the error page and
        // the listed desktop pages.
        builder.Services.AddRazorPages(options =>
            {
                options.Conventions.AuthorizeFolder("/");
                options.Conventions.AllowAnonymousToFolder("/Account");
                options.Conventions.AllowAnonymousToPage("/Error");
                options.Conventions.AllowAnonymousToPage("/Desktop");
                options.Conventions.AllowAnonymousToPage("/DesktopSetup");
                options.Conventions.AllowAnonymousToPage("/DesktopImport");
                options.Conventions.AllowAnonymousToPage("/DesktopImportLogin");
                options.Conventions.AllowAnonymousToPage("/DesktopRestore");
                options.Conventions.AllowAnonymousToPage("/DesktopBackups");
                options.Conventions.AllowAnonymousToPage("/DesktopSyncCenter");
            })
            .AddMvcOptions(options =>
            {
                // These three filters are added globally, so they run for every page and
                // controller action.
                options.Filters.Add<LocalAntiforgeryRecovery>();
                options.Filters.Add<DesktopCashCount>();
                options.Filters.Add<DesktopChrome>();
            })
            .AddApplicationPart(typeof(PosDbContext).Assembly);
        builder.Services.AddAntiforgery(options =>
        {
            options.Cookie.Name = "DraredorLocal.Antiforgery";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            // SameAsRequest marks the cookie Secure on the HTTPS LAN listener but not on the plain
            // HTTP loopback listener.
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        });
        builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                options.LoginPath = "/Account/Login";
                options.Cookie.Name = "DraredorLocal";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                // Sessions last 8 hours and slide forward with activity.
                options.ExpireTimeSpan = TimeSpan.FromHours(8);
                options.SlidingExpiration = true;
                // Events come from DI per request, which is why DesktopCookieEvents is registered
                // as scoped just below.
                options.EventsType = typeof(DesktopCookieEvents);
            });
        builder.Services.AddScoped<DesktopCookieEvents>();
        builder.Services.AddScoped<DesktopAccess>();
        builder.Services.AddAuthorization();
        builder.Services.AddRateLimiter(options =>
        {
            // Every throttled POST uses the same partition key, so the 15-per-minute budget is
            // shared by all clients. With QueueLimit 0, the 16th POST in a window gets this 429 at
            // once.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Only POSTs to login, setup and unlock are throttled; page views and JSON requests remain unlimited.
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
                HttpMethods.IsPost(context.Request.Method) &&
                (context.Request.Path.StartsWithSegments("/Account") ||
                    context.Request.Path == "/DesktopSetup" ||
                    (context.Request.Path == "/DesktopAccess" && string.Equals(context.Request.Query["handler"],
                        "Unlock", StringComparison.OrdinalIgnoreCase)))
                    ? RateLimitPartition.GetFixedWindowLimiter("local-auth", _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 15,
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0
                    })
                    : RateLimitPartition.GetNoLimiter("local"));
        });
        // The database file is App_Data/pos.db with foreign keys enforced. DesktopModelCustomizer
        // replaces the model customizer. The pending-model-changes warning is ignored, so it is
        // not raised as an error.
        builder.Services.AddDbContext<PosDbContext>(options => options.UseSqlite(
            new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(dataRoot, "App_Data", "pos.db"),
                ForeignKeys = true
            }.ToString(),
            sqlite => { }).ReplaceService<Microsoft.EntityFrameworkCore.Infrastructure.IModelCustomizer,
            DesktopModelCustomizer>().ConfigureWarnings(warnings =>
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning)));
        builder.Services.AddScoped<IPasswordHasher<Operator>, PasswordHasher<Operator>>();
        builder.Services.AddScoped<CheckoutService>();
        builder.Services.AddScoped<PreorderWorkflow>();
        builder.Services.AddScoped<InventoryService>();
        builder.Services.AddScoped<WarrantyService>();
        builder.Services.AddScoped<PurchasingService>();
        builder.Services.AddScoped<ProductPhotoStorage>();
        var app = builder.Build();
        // FileShare.None makes the open throw if another process already holds the file, so a
        // second server on the same data root stops here. The lock is held until RunAsync returns.
        await using var instanceLock = new FileStream(
            Path.Combine(dataRoot, "instance.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // The startup scope runs in order: startup backup protection first, then schema
        // initialization and upgrades, then sync state, dirty tracking, access and cash-count
        // setup.
        using (var scope = app.Services.CreateScope())
        {
            if (!training && connection is null)
            {
                // Only a standalone non-training instance protects the data with a backup before
                // the schema is touched.
                await BackupSchedules.ProtectStartupAsync(
                    scope.ServiceProvider.GetRequiredService<LocalFiles>(),
                    scope.ServiceProvider.GetRequiredService<BackupService>());
            }
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            await DatabaseInitializer.InitializeAsync(db);
            await DesktopDatabaseUpgrades.EnsureAsync(db, scope.ServiceProvider.GetRequiredService<LocalFiles>());
            await new Draredor.Sync.StateStore(db).EnsureAsync();
            await DirtyTracker.EnsureAsync(db);
            await scope.ServiceProvider.GetRequiredService<DesktopAccess>().EnsureAsync();
            await DesktopCashCount.EnsureAsync(db);
            // Training seeds a practice business only when no tenant exists yet. Its password is
            // 24 random bytes written as 48 hex characters. The slug "capacitacion" and user
            // "practica" are the ones the training-entry endpoint looks up.
            if (training && !await db.Tenants.AnyAsync())
                await scope.ServiceProvider.GetRequiredService<LocalRegistration>().CreateAsync(
                    "Negocio de práctica", "capacitacion", "practica",
                    Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), "Tienda");
        }
        // One semaphore is shared by the diagnostics endpoints and by every request that reaches
        // the rest of the pipeline.
        var workGate = app.Services.GetRequiredService<LocalWorkGate>();
        var gate = workGate.Semaphore;
        // This middleware is registered before UseExceptionHandler, so exceptions thrown directly
        // in it are not routed to /Error.
        app.Use(async (context, next) =>
        {
            // A LAN request is recognized by arriving on the LAN port. The loopback listener uses
            // a different port.
            var networkRequest = listenOnLan && context.Connection.LocalPort == network.Port;
            if (networkRequest)
            {
                // A LAN request that fails authentication gets 403 before any other check.
                if (!LocalNetwork.Authenticate(context, dataRoot))
                {
                    context.Response.StatusCode = 403;
                    return;
                }
                context.Response.Headers.CacheControl = "no-store";
                // The readiness probe answers protocol 1 without touching the gate or the
                // database.
                if (context.Request.Path == "/desktop/network/ready")
                {
                    await context.Response.WriteAsJsonAsync(new { protocol = 1 });
                    return;
                }
                if (context.Request.Path == "/desktop/network/diagnostics")
                {
                    // WaitAsync sits outside the try block. If the client disconnects while
                    // waiting, it throws and Release is skipped, so the gate is released only
                    // after it was acquired.
                    await gate.WaitAsync(context.RequestAborted);
                    try { await context.Response.WriteAsJsonAsync(await context.RequestServices
                        .GetRequiredService<EquipmentDiagnostics>().ReadAsync(context.Request)); }
                    finally { gate.Release(); }
                    return;
                }
                // Any other LAN path must appear in the LocalNetwork allow list.
                if (!LocalNetwork.Allowed(context.Request.Path))
                {
                    context.Response.StatusCode = 403;
                    return;
                }
            }
            var host = context.Request.Host.Host;
            if (host != "127.0.0.1" && host != "localhost" && !host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            // A missing header yields an empty string, which fails the comparison because its
            // length differs. LAN requests skip this token check because they were authenticated
            // above.
            var supplied = context.Request.Headers["X-Draredor-Desktop"].ToString();
            if (!networkRequest && !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(supplied), Encoding.UTF8.GetBytes(secret)))
            {
                context.Response.StatusCode = 403;
                return;
            }
            // Every response that gets past these checks is marked no-store.
            context.Response.Headers.CacheControl = "no-store";
            if (context.Request.Path == "/desktop/api/diagnostics")
            {
                await gate.WaitAsync(context.RequestAborted);
                try { await context.Response.WriteAsJsonAsync(await context.RequestServices.GetRequiredService<EquipmentDiagnostics>().ReadAsync(context.Request)); }
                finally { gate.Release(); }
                return;
            }
            // Training never has a connection, so the proxy path and the training blocks below
            // never meet. A proxied request also skips the gate.
            if (proxy is not null)
            {
                await proxy.ForwardAsync(context);
                return;
            }
            // StartsWithSegments blocks "/DesktopImport" and its subpaths but not
            // "/DesktopImportLogin". The plain StartsWith on "/DesktopSync" also blocks
            // "/DesktopSyncCenter".
            if (training && (context.Request.Path.StartsWithSegments("/DesktopImport",
                    StringComparison.OrdinalIgnoreCase) ||
                context.Request.Path.Value!.StartsWith("/DesktopSync", StringComparison.OrdinalIgnoreCase) ||
                context.Request.Path == "/DesktopOnline" || context.Request.Path == "/DesktopNetwork" ||
                context.Request.Path == "/DesktopBackups" || context.Request.Path == "/DesktopRestore" ||
                context.Request.Path == "/desktop/api/backup"))
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("Esta opción no está disponible durante la capacitación.");
                return;
            }
            // Sync status is answered without taking the request gate.
            if (context.Request.Path == "/desktop/api/sync-status")
            {
                // cancelling is true whenever the work gate has a pause reason, and that same
                // reason is reported as the operation.
                await context.Response.WriteAsJsonAsync(new
                {
                    cancelling = workGate.PauseReason is not null,
                    operation = workGate.PauseReason,
                    progress = app.Services.GetRequiredService<SyncCoordinator>().Progress
                });
                return;
            }
            // Only POST cancels. A GET to this path falls through to the rest of the pipeline.
            if (context.Request.Path == "/desktop/api/sync-cancel" && HttpMethods.IsPost(context.Request.Method))
            {
                app.Services.GetRequiredService<SyncCoordinator>().Cancel();
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            // Online orders and preorders answer 404 on the desktop. The match is case-insensitive
            // and includes subpaths.
            if (context.Request.Path.StartsWithSegments("/PedidosOnline", StringComparison.OrdinalIgnoreCase) ||
                context.Request.Path.StartsWithSegments("/Preventas", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // GET on the register page redirects to setup. Every other method on that path gets
            // 404 on the next check.
            if (HttpMethods.IsGet(context.Request.Method) && context.Request.Path == "/Account/Register")
            {
                context.Response.Redirect("/DesktopSetup");
                return;
            }
            if (context.Request.Path == "/Account/Register")
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            var rootPath = context.Request.Path == "/";
            var loopback = host is "127.0.0.1" or "localhost";
            if (rootPath && loopback)
            {
                context.Response.Redirect("/Desktop");
                return;
            }
            // Requests run one at a time so they wait for the current operation on the SQLite database.
            await gate.WaitAsync(context.RequestAborted);
            // The gate stays held for the whole rest of the pipeline, including pages and mapped
            // endpoints.
            try { await next(); }
            finally { gate.Release(); }
        });
        // Registered after the first middleware, so it only catches failures from later
        // components. /Error is an anonymous page.
        app.UseExceptionHandler("/Error");
        // The in-memory scripts are checked before static files, so GETs for these paths never
        // reach the wwwroot files of the same name. Other methods fall through.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.Equals("/js/navigation.js", StringComparison.OrdinalIgnoreCase) &&
                HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.ContentType = "text/javascript; charset=utf-8";
                await context.Response.WriteAsync(navigationScript, context.RequestAborted);
                return;
            }
            if (context.Request.Path.Equals("/js/site.js", StringComparison.OrdinalIgnoreCase) &&
                HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.ContentType = "text/javascript; charset=utf-8";
                await context.Response.WriteAsync(siteScript, context.RequestAborted);
                return;
            }
            await next();
        });
        // Static files are served before authentication, so assets need no login.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(bundleRoot, "wwwroot"))
        });
        app.UseRouting();
        // The rate limiter sits after routing and before authentication, so throttled login POSTs
        // are rejected before any credential work.
        app.UseRateLimiter();
        app.UseAuthentication();
        app.Use(async (context, next) =>
        {
            // The import login page always runs as an anonymous user.
            if (context.Request.Path == "/DesktopImportLogin")
                context.User = new ClaimsPrincipal(new ClaimsIdentity());
            await next();
        });
        // Later middleware read TenantContext.Current, so they must stay after this one.
        app.UseMiddleware<TenantMiddleware>();
        app.Use(async (context, next) =>
        {
            // When LAN authentication stored a tenant id, the request must resolve to that same
            // tenant. A request with no resolved tenant also differs and gets 403.
            if (context.Items.TryGetValue("desktop-network-tenant", out var fixedTenant) &&
                context.RequestServices.GetRequiredService<TenantContext>().Current?.Id != (Guid)fixedTenant!)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next();
        });
        app.Use(async (context, next) =>
        {
            // The lock applies only to an authenticated user with a resolved tenant.
            if (context.User.Identity?.IsAuthenticated is true &&
                context.RequestServices.GetRequiredService<TenantContext>().Current is not null)
            {
                var access = context.RequestServices.GetRequiredService<DesktopAccess>();
                var state = await access.StateAsync(context.User, false, false);
                // While locked, only the unlock page and logout stay reachable.
                if (state.Locked && context.Request.Path != "/DesktopAccess" &&
                    context.Request.Path != "/Account/Logout")
                {
                    // Browser page GETs are redirected to the unlock page. Other requests,
                    // including JSON fetches, get 423 with a locked flag that scripts can detect.
                    if (HttpMethods.IsGet(context.Request.Method) &&
                        !context.Request.Headers.Accept.ToString().Contains("application/json"))
                    {
                        context.Response.Redirect("/DesktopAccess");
                        return;
                    }
                    context.Response.StatusCode = 423;
                    await context.Response.WriteAsJsonAsync(new { locked = true });
                    return;
                }
            }
            await next();
        });
        app.Use(async (context, next) =>
        {
            var tenant = context.RequestServices.GetRequiredService<TenantContext>();
            if (tenant.Current is not null)
            {
                // With a tenant, the root path and a GET to the login page by a signed-in user
                // both go to /PuntoVenta.
                if (context.Request.Path == "/" ||
                    (HttpMethods.IsGet(context.Request.Method) && context.Request.Path == "/Account/Login" &&
                     context.User.Identity?.IsAuthenticated is true))
                {
                    context.Response.Redirect("/PuntoVenta");
                    return;
                }
            }
            await next();
        });
        // Role checks run before endpoint authorization and after tenant, lock and redirect
        // handling.
        app.UseMiddleware<SistemaPos.Web.Security.RoleAccessMiddleware>();
        app.UseAuthorization();
        // Like every mapped endpoint, this one still passes the token or LAN check and the gate in
        // the first middleware.
        app.MapGet("/desktop/api/health", () => Results.Ok(new { name = "desktop", ready = true }));
        if (training)
        {
            // Returns a one-use login link for the practice operator of the training business.
            app.MapGet("/desktop/api/training-entry", async (
                PosDbContext db, LocalLoginHandoff handoff, StoreAddress address, HttpRequest request) =>
            {
                // SingleAsync throws if the practice business or operator is missing or
                // duplicated. Both are created at startup when a training instance has no tenant.
                var business = await db.Tenants.AsNoTracking()
                    .SingleAsync(t => t.Slug == "capacitacion");
                var user = await db.Operators.AsNoTracking().IgnoreQueryFilters()
                    .SingleAsync(u => u.TenantId == business.Id && u.Username == "practica");
                // The link points to the anonymous import login page for the business slug. Its
                // token is issued from the business id, operator id and password hash.
                return Results.Ok(new
                {
                    url = address.Url(request, business.Slug, "/DesktopImportLogin") + "?token=" +
                        handoff.Issue(business.Id, user.Id, user.PasswordHash)
                });
            });
        }
        // Training blocks this path in the first middleware. Otherwise it creates a manual backup
        // and returns the file path.
        app.MapPost("/desktop/api/backup", async (BackupService backups) =>
        {
            var path = await backups.CreateAsync(BackupKind.Manual);
            return Results.Ok(new { path });
        });
        // Returns a fixed empty notification list, but only to authenticated users.
        app.MapGet("/api/notificaciones", () =>
            Results.Ok(new { eventos = Array.Empty<object>(), noLeidos = 0 })).RequireAuthorization();
        app.MapRazorPages();
        // StartAsync binds the listeners, so a requested port of 0 is resolved to a real port
        // here.
        await app.StartAsync();
        // A missing or non-numeric parent id means no parent is watched. A numeric id with no
        // matching process throws from GetProcessById.
        using var parent = int.TryParse(Environment.GetEnvironmentVariable("DRAREDOR_PARENT_PID"), out var parentId)
            ? System.Diagnostics.Process.GetProcessById(parentId) : null;
        if (parent is not null)
        {
            parent.EnableRaisingEvents = true;
            parent.Exited += (_, _) => app.Lifetime.StopApplication();
            // This check after subscribing covers a parent that exited before the handler was
            // attached.
            if (parent.HasExited) app.Lifetime.StopApplication();
        }
        Console.WriteLine("DRAREDOR_READY=" + app.Urls.Single(url => url.StartsWith("http://127.0.0.1:",
            StringComparison.OrdinalIgnoreCase)));
        // After shutdown, the using declarations release the parent handle, the instance lock, the
        // proxy and the certificate as RunAsync returns.
        await app.WaitForShutdownAsync();
    }
}
