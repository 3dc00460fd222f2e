namespace Draredor.Desktop.Server;

// The backup types that the server's start, diagnostics and pages name. Only the schedule is
// read and saved here; making, protecting and restoring copies is the [backups] issue's work, and
// until then those calls refuse with an IOException.
public sealed class BackupSchedule
{
    public bool Enabled { get; set; } = true;
    public string Time { get; set; } = "22:00";
    public int KeepDaily { get; set; } = 14;
    public string? Error { get; set; }
}

public static class BackupSchedules
{
    static string FileName(LocalFiles files) => Path.Combine(files.Backups, "schedule.json");

    public static BackupSchedule Read(LocalFiles files) => File.Exists(FileName(files))
        ? System.Text.Json.JsonSerializer.Deserialize<BackupSchedule>(File.ReadAllText(FileName(files))) ?? new()
        : new();

    public static void Save(LocalFiles files, BackupSchedule schedule)
    {
        Directory.CreateDirectory(files.Backups);
        File.WriteAllText(FileName(files), System.Text.Json.JsonSerializer.Serialize(schedule));
    }

    public static Task ProtectStartupAsync(LocalFiles files, BackupService backups) => Task.CompletedTask;
}

public sealed class BackupService
{
    public Task<string> CreateAsync(BackupKind kind, string? recoveryCode = null) =>
        throw new IOException("Los respaldos todavía no están disponibles en esta versión.");
}

public sealed class AutomaticBackups : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}

public static class BackupProtection
{
    public static Task DecryptAsync(string archive, Stream output, string? recoveryCode) =>
        throw new IOException("Los respaldos todavía no están disponibles en esta versión.");

    public static Task<string> ProtectLegacyAsync(string zip) =>
        throw new IOException("Los respaldos todavía no están disponibles en esta versión.");
}
