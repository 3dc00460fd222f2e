/*
 * This page shows whether the current tenant's data syncs online and lets administrators turn
 * online mode on or off. Load reads the stored replica state and the coordinator's progress, then
 * builds one OnlineView from them. The page, the JSON status handler and both POST handlers all
 * call it. Enabling and disabling rewrite the serialized config in the state's metadata, save it,
 * and then tell the coordinator to run or cancel for this tenant.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Draredor.Desktop.Server.Sync;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;
using System.Security.Claims;

namespace Draredor.Desktop.Server.Pages;

/// <summary>
/// Revision defaults to "0". Load overwrites it from the stored "viewRevision" entry.
/// </summary>
public sealed record OnlineView(
    bool Enabled,
    string State,
    string Label,
    string Message,
    bool Busy,
    string? LastSuccess,
    string Revision = "0");

public sealed class DesktopOnlineModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;
    private readonly SyncCoordinator coordinator;

    public DesktopOnlineModel(
        PosDbContext db,
        TenantContext tenant,
        SyncCoordinator coordinator)
    {
        this.db = db;
        this.tenant = tenant;
        this.coordinator = coordinator;
        Status = new OnlineView(
            false,
            "local",
            "Local",
            "Tus datos se guardan en este equipo.",
            false,
            null);
    }

    public OnlineView Status { get; private set; }
    public bool CanConfigure => User.IsInRole("Administrador");
    [TempData]
    public string? Notice { get; set; }

    /// <summary>
    /// Callers check tenant.Current for null before calling, which the null-forgiving use in the
    /// fallback state depends on.
    /// </summary>
    private async Task<ReplicaState> Load()
    {
        ReplicaState state = await new StateStore(db).ReadAsync(tenant.Id)
            ?? new ReplicaState { Tenant = tenant.Id, Organization = tenant.Current!.OrganizationId };
        var config = SyncSettings.From(state);
        var progress = coordinator.Status(tenant.Id);
        bool active = config.Enabled && config.Mode == "online";
        // A null progress or any other phase counts as not syncing unless the tenant is queued.
        bool syncing = active && (coordinator.IsQueued(tenant.Id) || progress?.Phase is "collecting" or "registering" or "uploading");
        string? last = state.Meta.GetValueOrDefault("lastSuccess");
        // lastSuccess counts only if it parses and is under 20 seconds old. For example, 15 s ago
        // gives true, while 25 s ago, missing or unparseable gives false.
        bool connected = DateTimeOffset.TryParse(last, out DateTimeOffset confirmed)
            && DateTimeOffset.UtcNow - confirmed < TimeSpan.FromSeconds(20);
        // The first matching case wins. The order is: not active, then conflict or attention, then
        // syncing, then connection "offline", then connection "retry", then a recent success, and
        // otherwise connecting.
        Status = !active
            ? new OnlineView(false, "local", "Local",
                "Tus datos se guardan en este equipo.", false, last)
            : state.Meta.ContainsKey("conflict") || state.Meta.ContainsKey("attention")
                ? new OnlineView(true, "review", "Revisar sincronización",
                    "Puedes seguir trabajando localmente. Revisa los cambios pendientes en Sincronización.",
                    false, last)
                : syncing
                    ? new OnlineView(true, "syncing",
                        connected && !state.Meta.ContainsKey("connection") ? "Online · Sincronizando" : "Conectando…",
                        "Guardamos tus cambios en este equipo mientras los sincronizamos con la web.",
                        true, last)
                    : state.Meta.GetValueOrDefault("connection") == "offline"
                        ? new OnlineView(true, "offline", "Sin conexión",
                            "Sigue trabajando. Tus cambios se enviarán automáticamente cuando vuelva internet.",
                            false, last)
                        : state.Meta.GetValueOrDefault("connection") == "retry"
                            ? new OnlineView(true, "waiting", "Conexión pendiente",
                                "El servidor no está disponible. Tus cambios siguen guardados y volveremos a intentarlo.",
                                false, last)
                            : connected
                                ? new OnlineView(true, "online", "Online",
                                    "Tu negocio está conectado. Los cambios se envían y reciben automáticamente.",
                                    false, last)
                                : new OnlineView(true, "syncing", "Conectando…",
                                    "Preparando la conexión con tu negocio. Puedes seguir trabajando.",
                                    true, last);
        // Set after the chain so that every branch carries the same revision.
        Status = Status with
        {
            Revision = state.Meta.GetValueOrDefault("viewRevision") ?? "0"
        };
        return state;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        if (tenant.Current == null) return Redirect("/Desktop");
        await Load();
        return Page();
    }

    public async Task<IActionResult> OnGetStatusAsync()
    {
        if (tenant.Current == null) return NotFound();
        await Load();
        return new JsonResult(Status);
    }

    public async Task<IActionResult> OnPostEnableAsync()
    {
        // The role check comes before the tenant check, so a non-administrator gets Forbid even
        // with no tenant selected.
        if (!CanConfigure) return Forbid();
        if (tenant.Current == null) return Redirect("/Desktop");
        ReplicaState state = await Load();
        var config = SyncSettings.From(state);
        config.Enabled = true;
        config.Mode = "online";
        config.Pause = "background";
        // An empty cloud slug falls back to the local tenant's slug. A slug already set is kept.
        if (config.CloudSlug.Length == 0) config.CloudSlug = tenant.Current.Slug;
        // The owner must be the signed-in account's numeric identifier. A missing or non-integer
        // claim stops here, before anything is saved.
        if (!int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out int accountId)) return Forbid();
        config.Owner = accountId;
        // If validation fails, its message becomes the notice and the state is not saved.
        try { config.Validate(); }
        catch (InvalidOperationException error)
        {
            Notice = error.Message;
            return RedirectToPage();
        }
        state.Meta["config"] = SyncJson.Serialize(config);
        // The "O" format stores a round-trip timestamp set to now.
        state.Meta["next"] = DateTimeOffset.UtcNow.ToString("O");
        // Clears flags left by earlier runs. Otherwise "attention" would keep the view in review,
        // and "connection" in offline or waiting.
        foreach (string key in new[] { "attention", "error", "connection" }) state.Meta.Remove(key);
        // The state is saved before the coordinator is asked to run, so the stored config already
        // says online.
        await new StateStore(db).SaveAsync(tenant.Id, state);
        coordinator.Request(tenant.Id);
        Notice = "Online activado. Si se corta internet, puedes seguir trabajando sin cambiar de pantalla.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDisableAsync()
    {
        if (!CanConfigure) return Forbid();
        if (tenant.Current == null) return Redirect("/Desktop");
        ReplicaState state = await Load();
        var config = SyncSettings.From(state);
        // Only Enabled and Mode change. Cloud slug, owner and other metadata stay in place for
        // re-enabling.
        config.Enabled = false;
        config.Mode = "manual";
        state.Meta["config"] = SyncJson.Serialize(config);
        await new StateStore(db).SaveAsync(tenant.Id, state);
        coordinator.Cancel(tenant.Id);
        Notice = "Ahora trabajas solo en este equipo. Tus datos se conservan.";
        return RedirectToPage();
    }
}
