// STAND-IN for the Draredor cloud that the desktop imports businesses from and syncs with
// (CloudClient, BusinessImport, SyncCoordinator). The real service is not in the repository; this is
// a small replacement on loopback over https, with a self-signed certificate for 127.0.0.1 and
// localhost that the run must trust (<data>/cloud.pem, for example through SSL_CERT_FILE).
// Each business is a ReplicaState whose maps hold the latest version of every row, kept with the
// batch receipts by Draredor.Sync's StateStore (SQLite, <data>/cloud.db); rows are merged with
// ReplicaCodec.Merge and photos kept in a PhotoVault under <data>.
// Environment: DRAREDOR_CLOUD_DATA (folder, default ./cloud-data), DRAREDOR_CLOUD_PORT (default 0),
// DRAREDOR_CLOUD_DELAY (milliseconds each sync waits before answering: a slow network).
// It prints DRAREDOR_CLOUD_READY=<endpoint>, the value for the desktop's DRAREDOR_SYNC_ENDPOINT.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Draredor.Sync;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

var data = Path.GetFullPath(Environment.GetEnvironmentVariable("DRAREDOR_CLOUD_DATA") ?? "cloud-data");
Directory.CreateDirectory(data);
var delay = int.Parse(Environment.GetEnvironmentVariable("DRAREDOR_CLOUD_DELAY") ?? "0");
var certificate = Certificate(data);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = data });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback,
    int.Parse(Environment.GetEnvironmentVariable("DRAREDOR_CLOUD_PORT") ?? "0"), listen => listen.UseHttps(certificate)));
var app = builder.Build();
var gate = new SemaphoreSlim(1, 1);
await using (var db = Open()) await new StateStore(db).EnsureAsync();
var cloud = app.MapGroup("/api/desktop-sync/v1");

// Import: the owner's user and password (checked as the desktop's hasher does) bring the whole
// business to a new device, which is trusted from then on.
cloud.MapPost("/import", (ImportRequest request, HttpRequest http) => Work(async store =>
{
    var state = (await store.ListAsync()).FirstOrDefault(item => item.Meta["slug"] == request.Slug);
    var owner = state is null ? null : Rows(state).FirstOrDefault(row => Verify(row, request.Username, request.Password));
    if (state is null || owner is null || Bearer(http) != request.Secret || !Rows(state).Any(row =>
            row is { Entity: nameof(EmployeeProfile), Deleted: false } && row.References.GetValueOrDefault("OperatorId")?.Row == owner.Id &&
            row.Values["Role"].GetString() == "Administrador" && row.Values["Active"].GetBoolean()))
        return Problem(401, "unauthorized", "Revisa el negocio, tu usuario y contraseña.");
    if (request.Schema != state.Meta["schema"]) return Problem(409, "schema_mismatch", "La versión de la aplicación no coincide con la del negocio.");
    Trust(state, request.Device, request.Secret);
    await store.SaveAsync(state.Tenant, state);
    return Json(new ImportResult(state.Tenant, state.Meta["schema"], state.Meta["webUrl"], owner.Id, await Snapshot(state)));
}));

// Enrolment: a desktop business goes online under a free slug; the device that enrols it is trusted.
cloud.MapPost("/business/{id:guid}/enroll", (Guid id, EnrollRequest body, HttpRequest http) => Work(async store =>
{
    var enrollment = body.Enrollment;
    var state = await store.ReadAsync(id);
    if (state is not null)
        return Trusted(state, http) ? Json(new EnrollmentResult(id, state.Meta["webUrl"]))
            : Problem(409, "already_linked", "El negocio está vinculado a otra instalación.");
    if ((await store.ListAsync()).Any(item => item.Meta["slug"] == enrollment.Slug))
        return Problem(409, "slug_taken", "El identificador del negocio ya existe en la web.");
    if (id != enrollment.Tenant.Id || enrollment.Owner.Entity != nameof(Operator))
        return Problem(409, "incomplete_business", "La información del negocio está incompleta.");
    if (body.Login is not null && !Verify(enrollment.Owner, body.Login, body.Password ?? ""))
        return Problem(401, "unauthorized", "Revisa el usuario y la contraseña del administrador.");
    state = new ReplicaState { Tenant = id, Organization = enrollment.Organization.Id };
    foreach (var row in new[] { enrollment.Tenant, enrollment.Organization, enrollment.Owner })
        state.Maps[row.Id] = new ReplicaMap { Entity = row.Entity, Baseline = row };
    state.Meta["slug"] = enrollment.Slug;
    state.Meta["schema"] = enrollment.Schema;
    state.Meta["webUrl"] = $"https://{enrollment.Slug}.localhost";
    Trust(state, enrollment.Device, Bearer(http));
    await store.SaveAsync(id, state);
    return Json(new EnrollmentResult(id, state.Meta["webUrl"]));
}));

// Sync: a batch is taken whole or refused whole. A replayed batch gets its receipt; a row changed on
// both sides is merged, and fields both sides changed answer 409 with the conflicts and the cloud's rows.
cloud.MapPost("/business/{id:guid}/sync", async (Guid id, SyncRequest request, HttpRequest http) =>
{
    await Task.Delay(delay, http.HttpContext.RequestAborted);
    return await Work(async store =>
    {
        var state = await store.ReadAsync(id);
        if (state is null || !Trusted(state, http)) return Problem(403, "device_authority_required", "Este equipo no está autorizado para el negocio.");
        if (request.Business != id || request.Schema != state.Meta["schema"]) return Problem(400, "schema_mismatch", "La versión de la aplicación no coincide con la del negocio.");
        SyncResponse? receipt;
        try { receipt = await store.ReceiptAsync(id, request.Batch, SyncJson.Hash(SyncJson.Serialize(request))); }
        catch (InvalidDataException error) { return Problem(400, "batch_reused", error.Message); }
        if (receipt is not null) return Json(receipt);
        var conflicts = new List<SyncConflict>();
        var merged = new List<SyncRow>();
        foreach (var change in request.Changes)
        {
            var current = state.Maps.GetValueOrDefault(change.Row.Id)?.Baseline;
            try { merged.Add(current is null || current.Hash == change.Baseline?.Hash ? change.Row : ReplicaCodec.Merge(current, change)); }
            catch (SyncConflictException conflict) { conflicts.AddRange(conflict.Conflicts); }
        }
        if (conflicts.Count > 0)
            return Results.Json(new ConflictReply("Hay cambios simultáneos que requieren revisión.", conflicts,
                await Answer(state, request, [])), SyncJson.Options, statusCode: 409);
        foreach (var row in merged) state.Maps[row.Id] = new ReplicaMap { Entity = row.Entity, Baseline = row };
        var response = await Answer(state, request, request.Changes.ToDictionary(change => change.Row.Id, change => change.Row.Hash));
        await store.SaveAsync(id, state);
        await store.ReceiptAsync(id, request, response);
        return Json(response);
    });
});

cloud.MapGet("/business/{id:guid}/snapshot", (Guid id, HttpRequest http) => Work(async store =>
    await store.ReadAsync(id) is { } state && Trusted(state, http) ? Json(await Snapshot(state))
        : Problem(403, "device_authority_required", "Este equipo no está autorizado para el negocio.")));

cloud.MapPut("/business/{id:guid}/photos/{name}", (Guid id, string name, HttpRequest http) => Work(async store =>
{
    if (await store.ReadAsync(id) is not { } state || !Trusted(state, http)) return Problem(403, "device_authority_required", "Este equipo no está autorizado para el negocio.");
    try { await new PhotoVault(data, id).PutAsync(name, http.Body, http.Headers["X-Content-SHA256"].ToString(), http.HttpContext.RequestAborted); }
    catch (InvalidDataException error) { return Problem(400, "invalid_photo", error.Message); }
    return Results.NoContent();
}));

cloud.MapGet("/business/{id:guid}/photos/{name}", (Guid id, string name, HttpRequest http) => Work(async store =>
{
    if (await store.ReadAsync(id) is not { } state || !Trusted(state, http)) return Problem(403, "device_authority_required", "Este equipo no está autorizado para el negocio.");
    try { var file = new PhotoVault(data, id).Vault(name); return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound(); }
    catch (InvalidDataException error) { return Problem(400, "invalid_photo", error.Message); }
}));

await app.StartAsync();
var port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
Console.WriteLine($"DRAREDOR_CLOUD_READY=https://127.0.0.1:{port}/api/desktop-sync/v1");
await app.WaitForShutdownAsync();

PosDbContext Open() => new(new DbContextOptionsBuilder<PosDbContext>()
    .UseSqlite($"Data Source={Path.Combine(data, "cloud.db")}").Options, new TenantContext());

// One request at a time, in one transaction with its receipt.
async Task<IResult> Work(Func<StateStore, Task<IResult>> work)
{
    await gate.WaitAsync();
    try
    {
        await using var db = Open();
        await using var transaction = await db.Database.BeginTransactionAsync();
        var result = await work(new StateStore(db));
        await transaction.CommitAsync();
        return result;
    }
    finally { gate.Release(); }
}

// The rows that the device does not hold as they are here: the merged ones that differ from what it
// sent, and those it does not know or knows in another version.
async Task<SyncResponse> Answer(ReplicaState state, SyncRequest request, Dictionary<Guid, string> accepted)
{
    var sent = request.Changes.ToDictionary(change => change.Row.Id, change => change.Row.Hash);
    var rows = Rows(state).Where(row => sent.TryGetValue(row.Id, out var hash) ? hash != row.Hash
        : request.Known.TryGetValue(row.Id, out var known) ? known.Hash != row.Hash : !row.Deleted).ToList();
    return new SyncResponse(request.Batch, accepted, rows, await new PhotoVault(data, state.Tenant).ManifestAsync(rows));
}

async Task<SyncResponse> Snapshot(ReplicaState state) => new(Guid.Empty, [], Rows(state).ToList(),
    await new PhotoVault(data, state.Tenant).ManifestAsync(Rows(state)));

static IEnumerable<SyncRow> Rows(ReplicaState state) => state.Maps.Values.Select(map => map.Baseline!);

static bool Verify(SyncRow row, string username, string password) => row is { Entity: nameof(Operator), Deleted: false } &&
    row.Values["NormalizedUsername"].GetString() == username.Trim().ToUpperInvariant() &&
    new PasswordHasher<Operator>().VerifyHashedPassword(new Operator(), row.Values["PasswordHash"].GetString()!, password) != PasswordVerificationResult.Failed;

static string Bearer(HttpRequest request) => request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : "";

static bool Trusted(ReplicaState state, HttpRequest request) => Bearer(request).Length > 0 &&
    SyncJson.Read<Dictionary<Guid, string>>(state.Meta["devices"]).ContainsValue(SyncJson.Hash(Bearer(request)));

static void Trust(ReplicaState state, Guid device, string secret)
{
    var devices = state.Meta.TryGetValue("devices", out var stored) ? SyncJson.Read<Dictionary<Guid, string>>(stored) : [];
    devices[device] = SyncJson.Hash(secret);
    state.Meta["devices"] = SyncJson.Serialize(devices);
}

static IResult Json<T>(T value) => Results.Json(value, SyncJson.Options);
static IResult Problem(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

static X509Certificate2 Certificate(string data)
{
    var pfx = Path.Combine(data, "cloud.pfx");
    if (!File.Exists(pfx))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Draredor cloud stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(data, "cloud.pem"), created.ExportCertificatePem());
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

sealed record EnrollRequest(Enrollment Enrollment, string? Login, string? Password);
