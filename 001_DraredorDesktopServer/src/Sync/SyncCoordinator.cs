using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using Draredor.Sync;

namespace Draredor.Desktop.Server.Sync;

/// <summary>
/// Local-first synchronizer: commits a durable changeset, sends it once, keeps it on failure, and
/// applies upstream rows only after validating the complete response.
/// </summary>
public sealed class SyncCoordinator : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly LocalWorkGate gate;
    private readonly LocalFiles files;
    private readonly CloudClient cloud;
    private readonly DeviceIdentity identity;
    private readonly ILogger<SyncCoordinator> log;
    private readonly ConcurrentDictionary<Guid, bool> requested = new();
    private readonly ConcurrentDictionary<Guid, SyncProgress> progress = new();
    private volatile ActiveSync? active;
    private readonly ConcurrentDictionary<Guid, bool> online = new();

    public SyncCoordinator(IServiceScopeFactory scopes, LocalWorkGate gate, LocalFiles files,
        CloudClient cloud, DeviceIdentity identity, ILogger<SyncCoordinator> log)
        => (this.scopes, this.gate, this.files, this.cloud, this.identity, this.log)
            = (scopes, gate, files, cloud, identity, log);

    /// <summary>Restore and manual operations create a pending local batch and use normal transport.</summary>
    private static bool OneShot(ReplicaState state)
        => state.Meta.ContainsKey("restoreSync") || state.Meta.ContainsKey("manualSync");

    public IEnumerable<SyncProgress> Progress => progress.Values;

    /// <summary>Current user-visible state; <c>null</c> means Draredor is ready or the tenant was never queued.</summary>
    public SyncProgress? Status(Guid id) => progress.GetValueOrDefault(id);
    public bool IsQueued(Guid id) => requested.ContainsKey(id);
    /// <summary>
    /// Repeated requests before the next loop collapse into one forced run.
    /// </summary>
    public void Request(Guid id) => requested[id] = true;

    /// <summary>Cancels current synchronization attempt without stopping the service.</summary>
    public void Cancel()
    {
        // Run's finally may dispose the source between reading active and cancelling it.
        try { active?.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Cancel a business attempt while preserving the durable local batch.</summary>
    public void Cancel(Guid tenant)
    {
        // A local copy is used because Run's finally can set active to null between the check and
        // the cancel.
        var current = active;
        if (current?.Tenant == tenant)
            try { current.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Regaining the network requests every online tenant. Losing it cancels only an attempt that
    /// started in online mode.
    /// </summary>
    private void NetworkAvailability(object? sender, NetworkAvailabilityEventArgs args)
    {
        if (args.IsAvailable)
            foreach (var id in online.Keys) Request(id);
        else
        {
            var current = active;
            if (current?.Online == true)
                try { current.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    public override void Dispose()
    {
        // The handler is on a static event and would otherwise keep this instance reachable after
        // disposal.
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailability;
        base.Dispose();
    }

    private sealed record ActiveSync(Guid Tenant, CancellationTokenSource Cancellation, bool Online = false);

    private async Task<T> Local<T>(Guid id, Func<PosDbContext, ReplicaState, Task<T>> work, bool held = false)
    {
        // Callers that already hold the gate pass held, so the gate is not awaited a second time.
        if (!held) await gate.Semaphore.WaitAsync();
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // Global query filters are bypassed because the tenant context is only resolved on the
            // next line. SingleAsync throws for an unknown id.
            var business = await db.Tenants.IgnoreQueryFilters().SingleAsync(row => row.Id == id);
            scope.ServiceProvider.GetRequiredService<SistemaPos.Web.Tenancy.TenantContext>().Resolve(business);
            await using var tx = await db.Database.BeginTransactionAsync();
            var store = new StateStore(db);
            var state = await store.ReadAsync(id) ?? new ReplicaState { Tenant = id, Organization = business.OrganizationId };
            var result = await work(db, state);
            // State is saved in the same transaction as the work. An exception before the commit
            // leaves both rows and state unchanged.
            await store.SaveAsync(id, state);
            await tx.CommitAsync();
            return result;
        }
        finally { if (!held) gate.Semaphore.Release(); }
    }

    /// <summary>Each tenant has its own scheduler state, so one account never blocks another.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailability;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // States are listed under the gate, which is released before the loop, because
                // each call below takes it itself.
                await gate.Semaphore.WaitAsync(stoppingToken);
                List<ReplicaState> states;
                try
                {
                    using var scope = scopes.CreateScope();
                    states = await new StateStore(scope.ServiceProvider.GetRequiredService<PosDbContext>()).ListAsync();
                }
                finally { gate.Semaphore.Release(); }
                foreach (var state in states)
                {
                    var settings = SyncSettings.From(state);
                    var restoring = OneShot(state);
                    if (settings.Enabled && settings.Mode == "online") online[state.Tenant] = true;
                    else if (online.TryRemove(state.Tenant, out _)) progress.TryRemove(state.Tenant, out _);
                    if (!settings.Enabled && !restoring)
                    {
                        progress.TryRemove(state.Tenant, out _);
                        continue;
                    }
                    if (state.Meta.TryGetValue("resolution", out var resolution))
                    {
                        // A user selection is applied before ordinary synchronization. The
                        // retained batch remains pending so rollback can still discard it.
                        try
                        {
                            await ResolveAsync(state.Tenant, resolution!, stoppingToken);
                            Set(state.Tenant, "ready", "Revisión aplicada. Preparando el siguiente lote.");
                        }
                        catch (Exception error)
                        {
                            // Removing the resolution stops a failing choice from being retried
                            // every cycle. The conflict stays, so the tenant remains skipped until
                            // the user chooses again.
                            await Local<bool>(state.Tenant, (db, current) =>
                            {
                                current.Meta.Remove("resolution");
                                current.Meta["error"] = error.Message;
                                return Task.FromResult(true);
                            });
                        }
                        continue;
                    }
                    // The request flag is consumed before the conflict check, so a request made
                    // while a conflict or attention is pending is dropped.
                    var force = requested.TryRemove(state.Tenant, out _);
                    if (state.Meta.ContainsKey("conflict") || state.Meta.ContainsKey("attention")) continue;
                    // A missing or unparseable "next" counts as due.
                    var due = !DateTimeOffset.TryParse(state.Meta.GetValueOrDefault("next"), out var next) || next <= DateTimeOffset.UtcNow;
                    var pending = state.Meta.ContainsKey("pending");
                    // This is only checked with no pending batch in hybrid or online mode. With no
                    // "lastDirty" the stored revision is -1, so any other revision counts as
                    // dirty.
                    var dirty = !pending && (settings.Mode is "hybrid" or "online") &&
                        await Local(state.Tenant, async (db, current) =>
                            current.Meta.GetValueOrDefault("rescan") == "true" ||
                            await DirtyTracker.RevisionAsync(db, current.Tenant) != long.Parse(current.Meta.GetValueOrDefault("lastDirty") ?? "-1"));
                    if (force || (pending && due) ||
                        (!pending && (restoring || settings.Mode != "manual") && (due || dirty)))
                        await Run(state.Tenant, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception error) { log.LogWarning(error, "No se pudo revisar la cola de sincronización."); }
            // The queue is polled every 2 seconds. A stopping token ends the loop instead of
            // throwing.
            try { await Task.Delay(2000, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private void Set(Guid id, string phase, string message, int pending = 0)
        => progress[id] = new SyncProgress(phase, message, pending, null, null, null, null,
            online.ContainsKey(id) ? "online" : null);

    private async Task Run(Guid id, CancellationToken stopping)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        // Bound one attempt so interrupted uploads, missing write permission, or a silent HTTP peer
        // cannot leave the dashboard in a permanent syncing state. The source is linked to service
        // shutdown; retries resume automatically from the saved batch on the next scheduler loop.
        {
            var wasOnline = online.TryGetValue(id, out var current);
            // Only one attempt is tracked at a time. Cancel(tenant) checks the tenant against it.
            active = new ActiveSync(id, linked, wasOnline);
            // An online-mode attempt gets 10 seconds and any other mode gets 10 minutes before the
            // linked source cancels it.
            linked.CancelAfter(wasOnline ? TimeSpan.FromSeconds(10) : TimeSpan.FromMinutes(10));
        }
        try
        {
            var linkedToken = linked.Token;
            // Shown before waiting for the gate, so the dashboard changes while local work
            // finishes.
            Set(id, "collecting", online.ContainsKey(id) ? "Conexión en vivo: preparando cambios." : "Preparando los cambios del negocio.");
            // Capture, persist, transmit, and apply under one business save gate. No local work can
            // mutate a business entity between batch capture and response validation.
            await gate.Semaphore.WaitAsync(linkedToken);
            try
            {
                // A batch is captured only when none is pending. Otherwise the saved request,
                // including its Batch id, is resent unchanged.
                var (syncSettings, sent, onlinePhotos, alreadyRegistered, enrollmentJson, responseJson) = await Local(id, async (db, state) =>
                {
                    var settings = SyncSettings.From(state);
                    settings.Validate();
                    var codec = new ReplicaCodec(db);
                    if (!state.Meta.ContainsKey("pending"))
                    {
                        var snapshot = await codec.CaptureAsync(state);
                        // A row with no baseline has a null hash and is always sent as a change.
                        var changes = snapshot.Rows.Values.Where(row => state.Maps[row.Id].Baseline?.Hash != row.Hash)
                            .Select(row => new RowChange(row, state.Maps[row.Id].Baseline)).ToList();
                        // Known versions cover only rows that already have a baseline.
                        var request = new SyncRequest(id, Guid.NewGuid(), codec.Schema, changes,
                            state.Maps.Where(pair => pair.Value.Baseline is not null)
                                .ToDictionary(pair => pair.Key, pair => new KnownVersion(pair.Value.Entity, pair.Value.Baseline!.Hash)));
                        state.Meta["pending"] = SyncJson.Serialize(request); // durable commit boundary
                        // The revision at capture time is stored with the batch.
                        state.Meta["pendingRevision"] = (await DirtyTracker.RevisionAsync(db, id)).ToString();
                        if (state.Meta.ContainsKey("restoreSync"))
                            state.Meta["restoreBatch"] = request.Batch.ToString("D");
                        if (state.Meta.ContainsKey("manualSync"))
                            state.Meta["manualBatch"] = request.Batch.ToString("D");
                        // Manifests are saved with the commit, so a metadata-only change still
                        // sends only its metadata rows.
                        state.Meta["pendingPhotos"] = SyncJson.Serialize(
                            await new PhotoVault(files.Data, id).ManifestAsync(changes.Select(change => change.Row), linkedToken));
                        if (!state.Meta.ContainsKey("registered"))
                        {
                            // Single throws when the owner operator is absent or duplicated. The
                            // attempt then fails into the retry path.
                            var business = snapshot.Objects.Single(pair => pair.Value is Operator author && author.Id == settings.Owner).Key;
                            state.Meta["enrollment"] = SyncJson.Serialize(new Enrollment(
                                id, identity.Id, "", codec.Schema, settings.CloudSlug,
                                snapshot.Rows.Values.Single(row => row.Entity == "Tenant"),
                                snapshot.Rows.Values.Single(row => row.Entity == "BusinessOrganization"),
                                snapshot.Rows[business]));
                        }
                    }
                    return (settings, SyncJson.Read<SyncRequest>(state.Meta["pending"]),
                        SyncJson.Read<Dictionary<string, string>>(state.Meta["pendingPhotos"]),
                        state.Meta.ContainsKey("registered"), state.Meta.GetValueOrDefault("enrollment"), state.Meta.GetValueOrDefault("response"));
                }, held: true);

                if (!alreadyRegistered)
                {
                    Set(id, "registering", "Conectando con el servidor web.");
                    var result = await cloud.RegisterAsync(
                        SyncJson.Read<Enrollment>(enrollmentJson!), login: syncSettings.Administrator, password: syncSettings.Password, linkedToken);
                    // Registration is stored before the upload, so a failed upload does not
                    // register again.
                    await Local(id, (_, state) =>
                    {
                        state.Meta["registered"] = "true";
                        state.Meta["webUrl"] = result.WebUrl;
                        return Task.FromResult(true);
                    }, true);
                }

                SyncResponse? response = null;
                try
                {
                    // Resume an interrupted response transaction before making another request.
                    if (responseJson is not null)
                        response = SyncJson.Read<SyncResponse>(responseJson);
                    else
                    {
                        Set(id, "uploading", online.ContainsKey(id) ? "Enviando cambios al servidor." : "Enviando cambios y fotografías.");
                        response = await cloud.SyncAsync(syncSettings, sent, files.Data, network: linkedToken);
                        // The upload succeeded. Save the complete answer durably, then apply it
                        // under the same gate.
                        await Local(id, (db, state) =>
                        {
                            state.Meta["response"] = SyncJson.Serialize(response);
                            return Task.FromResult(true);
                        }, true);
                    }
                    await Apply(id, sent, response, "current", held: true);
                    // Attachments or administrative assignments that were not accepted require another round.
                    if (sent.Changes.Any(change => response.Accepted.GetValueOrDefault(change.Row.Id) != change.Row.Hash))
                        Request(id);
                }
                catch (CloudReplyException error) when (error.StatusCode == 409)
                {
                    // The server answered with the conflicting versions; keep them for review.
                    await Local(id, (db, state) =>
                    {
                        state.Meta["conflict"] = error.Body;
                        return Task.FromResult(true);
                    }, true);
                }
                catch (SyncConflictException error)
                {
                    // Conflicts are retained as a coherent "both versions" decision. No rows are
                    // applied until the user chooses one version explicitly.
                    await Local(id, (db, state) =>
                    {
                        // The response is null when the exception came from the upload itself
                        // rather than from applying.
                        state.Meta["conflict"] = SyncJson.Serialize(new ConflictReply(error.Message, error.Conflicts, response));
                        return Task.FromResult(true);
                    }, true);
                }
            }
            finally { gate.Semaphore.Release(); }
        }
        catch (Exception error)
        {
            // A null TrustedKey does not count as disconnected; only an empty one does.
            var disconnected = identity.TrustedKey?.Length == 0 ||
                error is CloudReplyException cloud && cloud.Body.Contains("\"device_authority_required\"");
            // A 409 from registration lands here, because the inner 409 handler only wraps the
            // upload. Attention stops scheduling until an apply clears it.
            var attention = error is CloudReplyException rejected && rejected.StatusCode is 401 or 403 or 409;
            await Local(id, (db, state) =>
            {
                var attempts = int.Parse(state.Meta.GetValueOrDefault("attempts") ?? "0") + 1;
                // `online` keeps a prompt change loop; ordinary offline/manual sync backs off
                // exponentially with jitter so many tenants and service instances do not burst together.
                var seconds = SyncSettings.From(state).Mode == "online" || OneShot(state) ? 5
                    : Math.Min(900, 5 * Math.Pow(2, Math.Min(attempts, 8))) + Random.Shared.Next(1, 5);
                state.Meta["attempts"] = attempts.ToString();
                state.Meta["next"] = DateTimeOffset.UtcNow.AddSeconds(seconds).ToString("O");
                state.Meta["connection"] = disconnected ? "offline" : "retry";
                if (error is CloudReplyException webResponse && webResponse.Body.Contains("\"slug_taken\""))
                    state.Meta["slugRejected"] = "true";
                state.Meta["error"] = error is CloudReplyException reply ? reply.UserMessage :
                    error is OperationCanceledException ? "Sincronización interrumpida; el lote sigue guardado." : error.Message;
                if (error is CloudReplyException { ProblemCode: { } code }) state.Meta["errorCode"] = code;
                else state.Meta.Remove("errorCode");
                if (attention) state.Meta["attention"] = "true";
                return Task.FromResult(true);
            });
        }
        // The attempt has ended, done, failed or cancelled: the pages stop showing it as running.
        finally { linked.Dispose(); active = null; Set(id, "ready", "Sincronización terminada."); }
    }

    /// <summary>Applies a complete, idempotent response before declaring the batch uploaded.</summary>
    private Task<bool> Apply(Guid id, SyncRequest sent, SyncResponse response, string preference, bool held = false)
        => Local(id, async (db, state) =>
    {
        var codec = new ReplicaCodec(db);
        var current = await codec.CaptureAsync(state);
        var merged = new List<SyncRow>();
        foreach (var remote in response.Rows)
        {
            // A pending local change is the common ancestor even after its request is saved. Using the
            // immutable submitted row, not a later local capture, prevents stale local edits from
            // masquerading as the base of the response.
            var localBase = state.Meta.ContainsKey("response")
                ? sent.Changes.FirstOrDefault(change => change.Row.Id == remote.Id)?.Row
                : null;
            localBase ??= state.Maps.GetValueOrDefault(remote.Id)?.Baseline;
            merged.Add(ReplicaCodec.Merge(current.Rows.GetValueOrDefault(remote.Id), new RowChange(remote, localBase), preference));
        }
        new PhotoVault(files.Data, id).Publish(merged);
        // Rows, durable replication maps, and synchronization metadata are one atomic transition.
        await codec.ApplyAsync(state, current, merged);
        foreach (var row in response.Rows)
        {
            // A row with no local mapping gets a "deleted:" key so the baseline below has a map to
            // attach to.
            if (!state.Maps.ContainsKey(row.Id)) state.Maps[row.Id] = new ReplicaMap { Entity = row.Entity, Key = "deleted:" + row.Id };
            state.Maps[row.Id].Baseline = row;
        }
        // Tombstones that were applied locally but are not present in the response are accepted
        // explicitly, preserving deleted/deleted convergence across restarts.
        foreach (var change in sent.Changes.Where(change =>
            response.Accepted.ContainsKey(change.Row.Id) && response.Rows.All(row => row.Id != change.Row.Id)))
            state.Maps[change.Row.Id].Baseline = change.Row;
        // Both flags are read before the removal loop below, which deletes "response".
        var restoredBatch = state.Meta.GetValueOrDefault("restoreBatch") == sent.Batch.ToString("D") &&
            state.Meta.ContainsKey("response");
        var manualBatch = state.Meta.GetValueOrDefault("manualBatch") == sent.Batch.ToString("D") &&
            state.Meta.ContainsKey("response");
        // This also clears conflict and attention, so a tenant skipped by the scheduler becomes
        // eligible again after any successful apply.
        foreach (var key in new[] { "pending", "pendingRevision", "pendingPhotos", "response", "enrollment", "conflict", "attention", "error", "errorCode", "attempts", "resolution", "connection" })
            state.Meta.Remove(key);
        var converged = await codec.CaptureAsync(state);
        // Any difference between the received baseline and the local capture leaves rows to send.
        state.Meta["rescan"] = converged.Rows.Values.Any(row =>
            state.Maps[row.Id].Baseline?.Hash != row.Hash) ? "true" : "false";
        // Open dashboard tabs can refresh by revision when any local row changed.
        if (converged.Rows.Any(pair => !current.Rows.TryGetValue(pair.Key, out var before) || before.Hash != pair.Value.Hash))
            state.Meta["viewRevision"] = Guid.NewGuid().ToString("N");
        if (restoredBatch && state.Meta["rescan"] == "false")
        {
            state.Meta.Remove("restoreSync");
            state.Meta.Remove("restoreBatch");
            state.Meta["restoreLastSuccess"] = DateTimeOffset.UtcNow.ToString("O");
        }
        // Dismiss a manual batch only after the response is applied and the received state leaves
        // no dirty rows to capture.
        if (manualBatch && state.Meta["rescan"] == "false")
        {
            state.Meta.Remove("manualSync");
            state.Meta.Remove("manualBatch");
        }
        // Taken after applying, so rows written from the response do not count as local edits on
        // the next loop.
        state.Meta["lastDirty"] = (await DirtyTracker.RevisionAsync(db, id)).ToString();
        state.Meta["lastSuccess"] = DateTimeOffset.UtcNow.ToString("O");
        // Manual restore synchronization is a one-shot operation; ordinary tenants keep normal cadence.
        state.Meta["next"] = (OneShot(state) ? DateTimeOffset.UtcNow : SyncSettings.From(state).Next(DateTimeOffset.UtcNow)).ToString("O");
        return true;
    }, held);

    /// <summary>Applies a verified server resolution: current local version or received version.</summary>
    public async Task ResolveAsync(Guid id, string preference, CancellationToken token)
    {
        if (preference is not ("current" or "incoming")) throw new InvalidOperationException("Selecciona qué versión conservar.");
        // Read the retained batch and conflict under the same business gate used for
        // local capture/application.
        var data = await Local(id, (db, state) => Task.FromResult((
            SyncSettings.From(state),
            SyncJson.Read<SyncRequest>(state.Meta["pending"]),
            SyncJson.Read<ConflictReply>(state.Meta["conflict"]),
            hasResponse: state.Meta.ContainsKey("response"))));
        // With a stored answer, or no remote side kept with the conflict, a fresh server snapshot is
        // fetched. Otherwise the remote side kept with the conflict is used.
        var remote = data.hasResponse || data.Item3.Remote is null ? await cloud.GetAsync<SyncResponse>(data.Item1, $"business/{id:D}/snapshot", token) : data.Item3.Remote;
        if (data.hasResponse)
        {
            // Claim the complete submitted set as accepted for the snapshot being resolved.
            remote = remote with { Accepted = data.Item2.Changes.ToDictionary(change => change.Row.Id, change => change.Row.Hash) };
        }
        // Photos are downloaded before Apply publishes the merged rows.
        await cloud.DownloadAsync(data.Item1, id, new PhotoVault(files.Data, id), remote.Photos, token);
        await Apply(id, data.Item2, remote, preference);
        // `Apply` removes every conflict once the selected, coherent replica is accepted.
        Request(id);
    }
}
