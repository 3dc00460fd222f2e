/*
 * Imports a business from the cloud into the local database as a background job, one at a time.
 * Start hands a single request to a one-slot channel, and ExecuteAsync reads from it and runs
 * Import. Import asks the cloud for the business, checks it is not already present, downloads its
 * photos and then writes the tenant, organization, rows and sync state in one transaction. The
 * shared progress record reports each step and any error. Database work is done while holding the
 * local work gate's semaphore, which is released during the photo download.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Sync;

public sealed class BusinessImport(IServiceScopeFactory scopes, CloudClient cloud, DeviceIdentity device, LocalFiles files,
    LocalWorkGate gate, Microsoft.Extensions.Logging.ILogger<BusinessImport> logger, LocalLoginHandoff handoff)
    : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Capacity 1, together with the running flag, keeps at most one import queued or in progress.
    /// </summary>
    private readonly Channel<Work> queue = Channel.CreateBounded<Work>(1);
    private int running;
    /// <summary>
    /// The whole record is replaced on each step and never changed in place, so readers always see
    /// one consistent message, slug and token.
    /// </summary>
    private volatile ImportProgress progress = new(false, "Trae tu negocio y sigue trabajando desde este equipo.", null, false);
    public ImportProgress Progress => progress;
    /// <summary>
    /// A token is exposed only while the handoff still reports it as available.
    /// </summary>
    public string? LoginToken => progress.LoginToken is { } token && handoff.Available(token) ? token : null;

    public bool Start(string slug, string username, string password, bool synchronize)
    {
        // The flag goes from 0 to 1 for only one caller; a second Start while an import is running
        // returns false.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return false;
        progress = new(true, "Conectando con tu negocio…", null, false);
        // If the write fails, the flag is reset so a later Start can try again.
        if (queue.Writer.TryWrite(new(slug, username, password, synchronize))) return true;
        Interlocked.Exchange(ref running, 0);
        return false;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var work in queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                await Import(work, stoppingToken);
            }
            catch (CloudReplyException e)
            {
                // A 401 gets a specific credentials message; other failures use the mapped message
                // from the exception.
                var message = e.Code == HttpStatusCode.Unauthorized
                    ? "Revisa el negocio, tu usuario y contraseña. Necesitas un administrador activo."
                    : e.UserMessage;
                // For a 409 with no problem code, a "message" property in the JSON body replaces
                // the local text.
                if (e.Code == HttpStatusCode.Conflict && e.ProblemCode is null)
                {
                    try
                    {
                        using var document = JsonDocument.Parse(e.Body);
                        var root = document.RootElement;
                        if (root.TryGetProperty("message", out var serverMessage)) message = serverMessage.GetString() ?? message;
                    }
                    catch (JsonException) { /* Usa el mensaje local cuando el servidor no envió JSON. */ }
                }
                progress = new(false, message, null, false);
            }
            catch (Exception e) when (e is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(e, "No se pudo completar la importación del negocio {Slug}.", work.Slug);
                // Messages from these two exception types are the ones Import writes for the user,
                // so they are shown unchanged.
                var userMessage = e is InvalidOperationException or InvalidDataException ? e.Message : "La descarga se interrumpió. Puedes volver a intentarlo; tus negocios existentes se conservan.";
                progress = new(false, userMessage, null, false);
            }
            finally { Interlocked.Exchange(ref running, 0); }
        }
    }

    private async Task Import(Work work, CancellationToken token)
    {
        string schema;
        // The local schema is read in a short-lived scope and sent so the cloud can answer with a
        // matching format.
        using (var bootstrap = scopes.CreateScope()) schema = new ReplicaCodec(bootstrap.ServiceProvider.GetRequiredService<PosDbContext>()).Schema;
        // The client id is the first 16 bytes of a SHA-256 hash of device id and slug, so retrying
        // the same slug on the same device sends the same id.
        var clientId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(device.Id.ToString("D") + "|web-import|" + work.Slug))
            .AsSpan(0, 16));
        var settings = new SyncSettings { CloudSlug = work.Slug, Enabled = work.Synchronize };
        var result = await cloud.PostAsync<ImportResult>(settings, "import", new ImportRequest(
            clientId, device.Id, device.Secret, schema, work.Slug, work.Username, work.Password), token);
        // An empty business id is rejected along with a schema mismatch.
        if (result.Schema != schema || result.Business == Guid.Empty)
            throw new InvalidDataException("La versión recibida no es compatible con esta aplicación.");
        await gate.Semaphore.WaitAsync(token);
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // The business is refused if its id is already present, including rows hidden by query
            // filters, or if any saved replica state has the same web URL.
            if (await db.Tenants.IgnoreQueryFilters().AnyAsync(row => row.Id == result.Business) ||
                (await new StateStore(db).ListAsync()).Any(state =>
                    state.Meta.GetValueOrDefault("webUrl") == result.WebUrl))
                throw new InvalidOperationException("Este negocio ya está en tu equipo. Ábrelo desde Mis negocios; no se reemplazaron sus datos.");
        }
        finally { gate.Semaphore.Release(); }

        progress = new(true, "Descargando los datos y las fotos de tu negocio…", null, false);
        var vault = new PhotoVault(files.Data, result.Business);
        await cloud.DownloadAsync(settings, result.Business, vault, result.Data.Photos, token);

        progress = new(true, "Preparando tu negocio en este equipo…", null, false);
        await gate.Semaphore.WaitAsync(token);
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            await using var tx = await db.Database.BeginTransactionAsync(token);
            // This is checked again because the gate was released during the download.
            if (await db.Tenants.IgnoreQueryFilters().AnyAsync(row => row.Id == result.Business))
                throw new InvalidOperationException("El negocio ya está en este equipo.");
            var roots = result.Data.Rows.Where(row => row is { Entity: "Tenant", Deleted: false }).ToArray();
            var organizations = result.Data.Rows.Where(row => row is { Entity: "BusinessOrganization", Deleted: false }).ToArray();
            // The payload must contain exactly one live Tenant row and one live
            // BusinessOrganization row.
            if (roots.Length != 1 || organizations.Length != 1)
                throw new InvalidDataException("La descarga no incluye los datos completos del negocio y su organización. Actualiza el servicio de sincronización e inténtalo nuevamente.");
            var root = roots[0]; var organization = organizations[0];
            var org = await db.Organizations.SingleOrDefaultAsync(row => row.Id == organization.Id);
            var existing = await new StateStore(db).ListAsync();
            // An organization already mapped by another local business is reused instead of being
            // created twice.
            var related = existing.FirstOrDefault(o => o.Maps.TryGetValue(organization.Id, out var m) && m.Entity == "BusinessOrganization");
            if (org is null && related is not null)
                org = await db.Organizations.SingleOrDefaultAsync(row => row.Id == related.Organization);
            if (org is null)
            {
                org = new BusinessOrganization { Id = organization.Id, Name = organization.Values["Name"].GetString()!, CreatedUtc = organization.Values["CreatedUtc"].GetDateTime() };
                db.Organizations.Add(org);
            }

            var slug = work.Slug; var suffix = 1;
            // A taken slug gets a numbered suffix after its first 40 characters: "tienda" becomes
            // "tienda-1", then "tienda-2".
            while (await db.Tenants.AnyAsync(row => row.Slug == slug))
                slug = $"{work.Slug[..Math.Min(40, work.Slug.Length)]}-{suffix++}";
            var business = new Tenant { Id = result.Business, OrganizationId = org.Id, Slug = slug,
                Name = root.Values["Name"].GetString()!, BusinessType = root.Values["BusinessType"].GetString(),
                IsHeadquarters = root.Values["IsHeadquarters"].GetBoolean(), CreatedUtc = root.Values["CreatedUtc"].GetDateTime() };
            scope.ServiceProvider.GetRequiredService<TenantContext>().Resolve(business);
            db.Tenants.Add(business);
            // The tenant and organization are saved before the codec binds them to their cloud row
            // ids.
            await db.SaveChangesAsync(token);

            var state = new ReplicaState { Tenant = business.Id, Organization = org.Id };
            var codec = new ReplicaCodec(db);
            codec.Bind(state, root.Id, business); codec.Bind(state, organization.Id, org);
            // The snapshot is taken before the rows are applied and is passed to ApplyAsync.
            var snapshot = await codec.CaptureAsync(state);
            // Photos are published from the vault before the rows that refer to them are applied.
            vault.Publish(result.Data.Rows);
            await codec.ApplyAsync(state, snapshot, result.Data.Rows);
            foreach (var row in result.Data.Rows)
            {
                // Rows that ApplyAsync did not map get a placeholder key, so every received row
                // has a baseline.
                if (!state.Maps.ContainsKey(row.Id))
                    state.Maps[row.Id] = new ReplicaMap { Entity = row.Entity, Key = "deleted:" + row.Id };
                state.Maps[row.Id].Baseline = row;
            }
            // The owner id from the reply must resolve to an Operator in the snapshot.
            if (!snapshot.Objects.TryGetValue(result.Owner, out var ownerObject) || ownerObject is not SistemaPos.Web.Domain.Operator admin)
                throw new InvalidDataException("No se encontró al administrador del negocio.");
            settings.Owner = admin.Id; settings.Validate();
            state.Meta["config"] = SyncJson.Serialize(settings);
            state.Meta["registered"] = "true"; state.Meta["webUrl"] = result.WebUrl;
            state.Meta["lastSuccess"] = DateTimeOffset.UtcNow.ToString("O");
            state.Meta["next"] = settings.Next(DateTimeOffset.UtcNow).ToString("O");
            // The current dirty revision is recorded, so changes made before the import are not
            // counted as pending.
            state.Meta["lastDirty"] = (await DirtyTracker.RevisionAsync(db, business.Id)).ToString();
            await new StateStore(db).SaveAsync(business.Id, state);
            await tx.CommitAsync(token);
            // Progress is set only after the commit, with the final slug and a login handoff for
            // the owner.
            progress = new(false, "Tu negocio ya está listo. Iniciando sesión…", slug, true, handoff.Issue(business.Id, admin.Id, admin.PasswordHash));
        }
        finally { gate.Semaphore.Release(); }
    }
    private sealed record Work(string Slug, string Username, string Password, bool Synchronize);
}
