/*
 * Builds a diagnostics report for the desktop host, runs a background pass that converts legacy
 * ZIP backups to protected copies, and turns a failed login antiforgery check into a redirect. The
 * diagnostics report and the background pass both work under the backups folder derived from
 * `LocalFiles`. The report compares the network contract fixed at startup with the settings
 * currently on disk. It also merges sync state and the newest backup. The background pass updates
 * pending USB copy tasks so that they point at the protected copy before the ZIP is deleted.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Core.Infrastructure;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Draredor.Desktop.Diagnostics;
using Draredor.Desktop.Network;
using Draredor.Desktop.Server.Sync;

namespace Draredor.Desktop.Server;

// Immutable startup contract of the network host.
public sealed record NetworkRuntime(bool Enabled, int Port);

// Every writable path is derived from the root directory.
public sealed record LocalFiles(string Root)
{
    public string Data => Path.Combine(Root, "App_Data");
    public string Backups => Path.Combine(Root, "Backups");
}

/// <summary>
/// Each section is read separately, so a failing settings or backup read still returns a partial
/// report, while sync errors propagate.
/// </summary>
public sealed class EquipmentDiagnostics(LocalFiles files, NetworkRuntime runtime, SyncCenter sync)
{
    public async Task<DiagnosticsReport> ReadAsync(HttpRequest request)
    {
        bool secondary = NetworkConnection.Load(files.Root) is not null;
        bool training = Environment.GetEnvironmentVariable("DRAREDOR_TRAINING") == "true";
        DiagnosticsReport report = new()
        {
            Mode = training ? "training" : secondary ? "secondary" : runtime.Enabled ? "primary" : "local",
            Version = typeof(DesktopServer).Assembly.GetName().Version?.ToString() ?? "",
        };
        if (secondary || training)
        {   // The shared equipment state belongs to its primary host, and
            // training has no authorized cashier. Show the mode without reading it.
            return report;
        }
        object? value;
        // A tenant Guid stored under this key limits device counts and businesses to that tenant;
        // without it, null means no filter.
        Guid? restricted = request.HttpContext.Items.TryGetValue("desktop-network-tenant", out value)
            ? (Guid)value! : null;
        try
        {
            var settings = NetworkHostSettings.Load(files.Root);
            report.LanEnabled = runtime.Enabled && settings.Enabled;
            report.LanPort = runtime.Port;
            // True when the saved settings no longer match what the host started with. Runtime
            // enabled on 5000 with settings enabled on 5001 gives true. Both disabled with
            // different ports gives false, because the port only matters when enabled.
            report.RestartRequired = runtime.Enabled != settings.Enabled
                || settings.Enabled && settings.Port != runtime.Port;
            // Counts only non-revoked devices, and only those of the restricted tenant when one is
            // set.
            report.AuthorizedDevices = settings.Devices.Count(d => !d.Revoked
                && (restricted is null || d.Tenant == restricted));
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException
            or UnauthorizedAccessException) { report.RestartRequired = true; }
        // Outside any try, so sync failures reach the caller.
        var businesses = await sync.ReadAsync(request);
        report.Businesses = businesses.Where(b => restricted is null || b.Id == restricted)
            .Select(b => new BusinessDiagnostic
            {
                Name = b.Name, State = b.State, Label = b.Label, Pending = b.Pending,
                Incoming = b.Incoming, Unprepared = b.Unprepared, Conflicts = b.Conflicts,
                Error = b.Error, LastSuccess = b.LastSuccess,
            }).ToList();
        try
        {
            var schedule = BackupSchedules.Read(files);
            report.Backup.Automatic = schedule.Enabled;
            report.Backup.Time = schedule.Time;
            report.Backup.Error = schedule.Error;
            // Newest non-empty .draredor file by last write time; zero-length files are never
            // reported.
            var latest = Directory.Exists(files.Backups)
                ? new DirectoryInfo(files.Backups).EnumerateFiles("Draredor-*.draredor")
                    .Where(f => f.Length > 0).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
            // With no non-empty backup, the name, time and size keep their defaults.
            if (latest is not null)
            {
                report.Backup.Name = latest.Name;
                report.Backup.CreatedUtc = latest.LastWriteTimeUtc;
                report.Backup.Bytes = latest.Length;
            }
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException
            or UnauthorizedAccessException)
        { report.Backup.Error = "No se pudo consultar la carpeta o la configuración de respaldos."; }
        return report;
    }
}

// Older versions created ZIP `.draredor` files. Convert a bounded batch in the
// background so the first healthcheck can open immediately.
public sealed class LegacyBackupProtector(LocalFiles files, ILogger<LegacyBackupProtector> logger)
    : BackgroundService
{
    /// <summary>
    /// Waits 10 seconds, then once a minute protects up to 10 legacy ZIP files; it ends quietly on
    /// shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                if (Directory.Exists(files.Backups))
                {
                    // The trailing separator keeps the prefix check from accepting a sibling
                    // folder such as "Backups2".
                    string folder = Path.GetFullPath(files.Backups) + Path.DirectorySeparatorChar;
                    foreach (string file in Directory.EnumerateFiles(files.Backups, "Draredor-*.zip")
                        .Take(10).ToArray())
                    {
                        if (stoppingToken.IsCancellationRequested) return;
                        try
                        {
                            string archive = Path.GetFullPath(file);
                            // Skips any file whose full path resolves outside the backups folder.
                            if (!archive.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
                            var queue = new PendingDeviceTasks(files.Root);
                            // An archive a USB task is copying is left untouched and retried on a
                            // later pass.
                            if (queue.Read().Any(t => t.Kind == "usb" && t.State == "copying"
                                && string.Equals(t.LocalArchive, archive, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            // Runs the conversion on the thread pool and yields the protected
                            // copy's path; the token only stops the work from starting.
                            string protectedCopy = await Task.Run(() => BackupProtection.ProtectLegacyAsync(archive), stoppingToken);
                            bool busy = false;
                            foreach (var task in queue.Read().Where(t => t.Kind == "usb"
                                && string.Equals(t.LocalArchive, archive, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Rechecks the task inside the change, because it may have started
                                // copying or moved to another archive since the read.
                                queue.Change(task.Id, current =>
                                {
                                    if (!string.Equals(current.LocalArchive, archive,
                                        StringComparison.OrdinalIgnoreCase)) return;
                                    if (current.State == "copying") { busy = true; return; }
                                    current.LocalArchive = protectedCopy;
                                    // Only a task parked in review with exactly this "unavailable"
                                    // error is requeued for an immediate retry.
                                    if (current.State == "review"
                                        && current.Error == "El respaldo local ya no está disponible. Crea una copia nueva.")
                                    {
                                        current.State = "waiting";
                                        current.Next = DateTimeOffset.UtcNow;
                                        current.Error = "Respaldo protegido disponible para reintentar la copia USB.";
                                    }
                                });
                            }
                            // The ZIP is kept while a task is copying it or still references it,
                            // and it is picked up again on a later pass.
                            if (!busy && !queue.Read().Any(t => t.Kind == "usb"
                                && string.Equals(t.LocalArchive, archive, StringComparison.OrdinalIgnoreCase)))
                                File.Delete(archive);   // Every USB reference now uses the protected copy.
                        }
                        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                        catch (Exception exception) { logger.LogWarning("No se pudo proteger una copia ZIP antigua: {Error}", exception.GetType().Name); }
                    }
                }
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}

// A failed antiforgery check on the login page must not strand the cashier
// with a bare 400.
public sealed class LocalAntiforgeryRecovery : IAlwaysRunResultFilter
{
    /// <summary>
    /// Only the login path is redirected, with a flag in the query; other paths keep the failure
    /// result. Being always-run, the filter also sees results set when another filter
    /// short-circuits.
    /// </summary>
    public void OnResultExecuting(ResultExecutingContext context)
    {
        if (context.Result is IAntiforgeryValidationFailedResult
            && context.HttpContext.Request.Path.Equals("/Account/Login", StringComparison.OrdinalIgnoreCase))
            context.Result = new RedirectResult("/Account/Login?localSessionRenewed=1");
    }
    public void OnResultExecuted(ResultExecutedContext context) { }
}
