using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Draredor.Desktop.Diagnostics;
using Draredor.Desktop.Network;

namespace Draredor.Desktop;

/// <summary>
/// The local server (server/Draredor.LocalServer.exe beside the shell) as a child process: started
/// with a fresh token, its data folder and this process's id (it stops when the shell exits), and
/// called over its /desktop/api endpoints with the token header.
/// </summary>
internal sealed class LocalProcess(bool training) : IDisposable
{
    private const string TokenHeader = "X-Draredor-Desktop";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private Process? process;
    private HttpClient? client;

    public bool Training { get; } = training;

    /// <summary>DRAREDOR_LOCAL_DATA, or %LOCALAPPDATA%\Draredor\Local; training keeps its own data under Capacitacion.</summary>
    public string DataRoot { get; } = Path.Combine(MainRoot, training ? "Capacitacion" : "");

    /// <summary>The data folder of the main (not training) server.</summary>
    public static string MainRoot => Environment.GetEnvironmentVariable("DRAREDOR_LOCAL_DATA") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draredor", "Local");

    public string Token { get; private set; } = "";

    /// <summary>The server's loopback address while it runs, otherwise null.</summary>
    public Uri? Address { get; private set; }

    /// <summary>A till joined to a main one (Network/client.json); the server then forwards every request.</summary>
    public bool IsNetworkClient => !Training && File.Exists(NetworkConnection.FileName(DataRoot));

    public async Task StartAsync()
    {
        Stop();
        Directory.CreateDirectory(DataRoot);
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        Token = Convert.ToHexString(bytes);
        var start = ServerStart();
        start.Environment["DRAREDOR_LOCAL_TOKEN"] = Token;
        start.Environment["DRAREDOR_PARENT_PID"] = Environment.ProcessId.ToString();
        start.Environment["DRAREDOR_TRAINING"] = Training ? "true" : "false";
        var ready = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new StringBuilder();
        var started = process = new Process { StartInfo = start };
        started.OutputDataReceived += (_, e) =>
        {
            // The end of the output, before the ready line, means the server stopped.
            if (e.Data is null) ready.TrySetResult(null);
            else if (e.Data.StartsWith("DRAREDOR_READY=", StringComparison.Ordinal)) ready.TrySetResult(e.Data.Substring("DRAREDOR_READY=".Length));
        };
        started.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.AppendLine(e.Data); };
        started.Start();
        started.BeginOutputReadLine();
        started.BeginErrorReadLine();
        string? address;
        try { address = await ready.Task.WaitAsync(TimeSpan.FromMinutes(2)); }
        catch (TimeoutException) { address = null; }
        if (address is null)
        {
            // After its exit, WaitForExit() also waits for the end of its error output.
            if (started.WaitForExit(10_000)) started.WaitForExit();
            Stop();
            string detail;
            lock (errors) detail = errors.ToString().Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
            // "Unhandled exception. System.IO.InvalidDataException: <message>" keeps only the message.
            var cut = detail.IndexOf("Exception: ", StringComparison.Ordinal);
            if (cut >= 0) detail = detail.Substring(cut + "Exception: ".Length);
            throw new InvalidOperationException("No se pudo iniciar el servidor local de Draredor. " + detail);
        }
        Address = new Uri(address);
        client = new HttpClient { BaseAddress = Address, Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.Add(TokenHeader, Token);
    }

    /// <summary>The server executable under server/, on this DataRoot, its output read by the shell.</summary>
    private ProcessStartInfo ServerStart()
    {
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server");
        var executable = Path.Combine(folder, "Draredor.LocalServer.exe");
        // Built outside Windows, the server's launcher has no extension.
        if (!File.Exists(executable)) executable = Path.Combine(folder, "Draredor.LocalServer");
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.Environment["DRAREDOR_LOCAL_DATA"] = DataRoot;
        return start;
    }

    /// <summary>
    /// Runs one of the server's backup jobs (exit code 0 done, 1 failed, 2 the copy needs its
    /// recovery code, with the message on the error output) and returns its output.
    /// </summary>
    private async Task<string> RunServerJobAsync(string recoveryCode, params string[] arguments)
    {
        var start = ServerStart();
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        if (recoveryCode.Length > 0) start.Environment["DRAREDOR_RECOVERY_CODE"] = recoveryCode;
        using var job = Process.Start(start) ?? throw new IOException("No se pudo iniciar el servidor local de Draredor.");
        var output = job.StandardOutput.ReadToEndAsync();
        var error = job.StandardError.ReadToEndAsync();
        await job.WaitForExitAsync();
        var message = (await error).Trim();
        if (job.ExitCode == 2) throw new BackupVerificationRequiredException(message);
        if (job.ExitCode != 0) throw new IOException(message.Length > 0 ? message : "El servidor local no pudo completar la operación.");
        return (await output).Trim();
    }

    public void Stop()
    {
        Address = null;
        client?.Dispose();
        client = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(10_000);
            }
        }
        // The server may exit between the check and the kill.
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        process.Dispose();
        process = null;
    }

    public void Dispose() => Stop();

    private HttpClient Client => client ?? throw new InvalidOperationException("El servidor local no está iniciado.");

    private async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        using (response)
        {
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return document.RootElement.Clone();
        }
    }

    /// <summary>A manual backup under DataRoot\Backups; returns its path.</summary>
    public async Task<string> BackupAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync(await Client.PostAsync("/desktop/api/backup", null, cancellationToken))).GetProperty("path").GetString()!;

    public async Task<DiagnosticsReport> DiagnosticsAsync() =>
        JsonSerializer.Deserialize<DiagnosticsReport>(await Client.GetStringAsync("/desktop/api/diagnostics"), Json)
        ?? throw new IOException("No se pudo leer el estado del equipo.");

    /// <summary>{cancelling, operation, progress}: the work the server paused for a sync, and each business's sync.</summary>
    public async Task<JsonElement> SyncStatusAsync() => await ReadAsync(await Client.GetAsync("/desktop/api/sync-status"));

    public async Task CancelSyncAsync()
    {
        using var response = await Client.PostAsync("/desktop/api/sync-cancel", null);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The one-use sign-in link of the practice business (training only).</summary>
    public async Task<string> TrainingEntryAsync() =>
        (await ReadAsync(await Client.GetAsync("/desktop/api/training-entry"))).GetProperty("url").GetString()!;

    /// <summary>
    /// Replaces the data with the archive's: the server is stopped (the restore takes its data
    /// folder) and stays stopped; the caller starts it again.
    /// </summary>
    public async Task RestoreAsync(string archive, string? recoveryCode)
    {
        Stop();
        await RunServerJobAsync(recoveryCode ?? "", "--restore", Path.GetFullPath(archive));
    }

    public Task<string> BackupRecoveryCodeAsync(string archive) =>
        RunServerJobAsync("", "--backup-recovery-code", Path.GetFullPath(archive));

    // The discount notices of the older worklist (ShowDeviceWorklist): no server code answers them.
    public Task ReconcileDiscountNoticeReadStateAsync() => throw DiscountsUnavailable();

    public Task<bool?> ReceiverDiscountExistsAsync(string destinationId) => throw DiscountsUnavailable();

    public Task<int> LastNetworkReadCodeAsync() => throw DiscountsUnavailable();

    private static NotSupportedException DiscountsUnavailable() =>
        new("El servidor local no atiende los avisos de descuento.");

    public void OpenDataFolder()
    {
        Directory.CreateDirectory(DataRoot);
        Process.Start(new ProcessStartInfo(DataRoot) { UseShellExecute = true });
    }
}
