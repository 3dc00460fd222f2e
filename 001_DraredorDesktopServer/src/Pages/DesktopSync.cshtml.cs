/*
 * Lets an administrator configure sync with the cloud for the current business, start a run and
 * answer a conflict. Each handler first reloads the replica state, whose Meta dictionary holds the
 * saved config, status flags, enrollment and any conflict. It then edits those keys and writes the
 * state back through StateStore. SyncCoordinator queues runs and reports their progress. Without a
 * resolved business, handlers redirect to /Desktop, and the status poll returns 404.
 */
#pragma warning disable CA1005
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Draredor.Desktop.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;
using Draredor.Desktop.Server.Sync;
using Draredor.Sync;

namespace Draredor.Desktop.Server.Pages;

[Authorize(Roles = "Administrador")]
public sealed class DesktopSyncModel(PosDbContext db, TenantContext tenant, SyncCoordinator coordinator) : PageModel
{
    [BindProperty] public SyncSettings Settings { get; set; } = new();
    public ReplicaState State { get; private set; } = new();
    public SyncProgress? Progress => coordinator.Status(tenant.Id);
    /// <summary>
    /// Queued work counts as syncing even before any progress is reported; among phases, only the
    /// three listed count as running.
    /// </summary>
    public bool IsSyncing => coordinator.IsQueued(tenant.Id) || Progress?.Phase is "collecting" or "registering" or "uploading";
    public List<SyncConflict> Conflicts { get; private set; } = [];
    [TempData] public string? Notice { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (tenant.Current is null) return Redirect("/Desktop");
        await Load();
        Settings = SyncSettings.From(State);
        // An empty cloud identifier defaults to the local business's slug.
        if (Settings.CloudSlug.Length == 0) Settings.CloudSlug = tenant.Current.Slug;
        return Page();
    }

    async Task Load()
    {
        // With no stored state, a fresh one is built for this tenant and its organization; nothing
        // is written here.
        State = await new StateStore(db).ReadAsync(tenant.Id) ?? new() { Tenant = tenant.Id, Organization = tenant.Current!.OrganizationId };
        // The conflict entry is stored as JSON; only its Conflicts list is kept for display.
        if (State.Meta.TryGetValue("conflict", out var conflict)) Conflicts = SyncJson.Read<ConflictReply>(conflict).Conflicts;
    }

    /// <summary>Polling checks the row, not the whole replica. This keeps the
    /// management screen cheap even while a large sync is in flight.</summary>
    public async Task<IActionResult> OnGetStatusAsync()
    {
        if (tenant.Current is null) return NotFound();
        await Load();
        // error and lastSuccess are null when their keys are absent, and conflict only reports
        // whether one is pending.
        return new JsonResult(new
        {
            running = IsSyncing,
            message = Progress?.Message ?? "Listo para conectar tu negocio",
            error = State.Meta.GetValueOrDefault("error"),
            lastSuccess = State.Meta.GetValueOrDefault("lastSuccess"),
            conflict = State.Meta.ContainsKey("conflict")
        });
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        if (tenant.Current is null) return Redirect("/Desktop");
        await Load();
        try
        {
            // The credential remains server-sealed; the transition must not
            // require replaying a secret that was never sent to the browser.
            Settings.Endpoint = SyncSettings.From(State).Endpoint;
            // The form's binding result for the endpoint no longer applies after the overwrite
            // above, so it is dropped from validation.
            ModelState.Remove($"{nameof(Settings)}.{nameof(SyncSettings.Endpoint)}");
            // Online mode always forces the background pause value, whatever the form sent.
            if (Settings.Mode == "online") Settings.Pause = "background";
            if (!ModelState.IsValid) throw new InvalidOperationException("Revisa los valores del formulario.");
            // The owner is the signed-in user's NameIdentifier claim, parsed as an integer.
            Settings.Owner = int.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
            Settings.Validate();
            var previous = SyncSettings.From(State);
            // Once a batch is pending or registered, the cloud identifier is fixed unless the
            // cloud rejected it. For example, if it is registered as "tienda" and the form sends
            // "tienda2", this throws unless slugRejected is set.
            if ((State.Meta.ContainsKey("pending") || State.Meta.ContainsKey("registered")) &&
                Settings.CloudSlug != previous.CloudSlug && !State.Meta.ContainsKey("slugRejected"))
                throw new InvalidOperationException("El identificador queda vinculado al primer lote. Conserva el valor actual.");
            // Remove returns true only when the rejection flag existed, so the stored enrollment
            // gets the new slug and the flag is cleared in the same save.
            if (State.Meta.Remove("slugRejected") && State.Meta.TryGetValue("enrollment", out var stored))
                State.Meta["enrollment"] = SyncJson.Serialize(SyncJson.Read<Enrollment>(stored) with { Slug = Settings.CloudSlug });
            State.Meta["config"] = SyncJson.Serialize(Settings);
            State.Meta.Remove("attention"); State.Meta.Remove("error");
            // The next scheduled run is recomputed from the current UTC time and stored as
            // round-trip ("O") text.
            State.Meta["next"] = Settings.Next(DateTimeOffset.UtcNow).ToString("O");
            await new StateStore(db).SaveAsync(tenant.Id, State);
            // Only enabled online settings queue a run right away; other combinations are saved
            // without queuing.
            if (Settings.Enabled && Settings.Mode == "online") coordinator.Request(tenant.Id);
            Notice = "Configuración guardada.";
            return RedirectToPage();
        }
        catch (InvalidOperationException ex) { ModelState.AddModelError("", ex.Message); return Page(); }
    }

    public async Task<IActionResult> OnPostNowAsync()
    {
        if (tenant.Current is null) return Redirect("/Desktop");
        await Load();
        // Checks the saved settings, not the form, so a run cannot start until Enabled has been
        // saved.
        if (!SyncSettings.From(State).Enabled) { Notice = "Activa y guarda la sincronización primero."; return RedirectToPage(); }
        // Clears the previous attention and error flags so the status poll stops reporting them
        // once the run is requested.
        State.Meta.Remove("attention"); State.Meta.Remove("error");
        await new StateStore(db).SaveAsync(tenant.Id, State);
        coordinator.Request(tenant.Id);
        Notice = "Sincronización solicitada. Puedes continuar trabajando.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostResolveAsync(string preference)
    {
        if (tenant.Current is null) return Redirect("/Desktop");
        await Load();
        // Without a pending conflict this is a plain redirect; any preference other than the two
        // known values gets 400.
        if (!State.Meta.ContainsKey("conflict")) return RedirectToPage();
        if (preference is not ("incoming" or "current")) return BadRequest();
        // The cloud cannot force a no-guess decision into a local replica.
        // This only wakes the owner's running app, which shows the dedicated
        // modal instead of racing this management screen.
        State.Meta["resolution"] = preference;
        await new StateStore(db).SaveAsync(tenant.Id, State);
        Notice = "Revisión solicitada. Los saldos incoherentes seguirán bloqueados para corregirlos.";
        return RedirectToPage();
    }
}
