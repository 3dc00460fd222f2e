using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Draredor.Desktop.Server.Sync;

namespace Draredor.Desktop.Server;

/// <summary>
/// Time is read as "HH:mm" in Bogotá time. KeepDaily is how many daily copies survive pruning.
/// Error holds the last daily-backup failure, or null after a success.
/// </summary>
public sealed class BackupSchedule
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// It must be exactly two-digit hours and minutes, such as "22:00". Any other form makes
    /// RunDueAsync throw, and that failure is stored in Error.
    /// </summary>
    public string Time { get; set; } = "22:00";
    public int KeepDaily { get; set; } = 14;
    public string? Error { get; set; }
}

public static class BackupSchedules
{
    static string FileName(LocalFiles files) => Path.Combine(files.Backups, "schedule.json");

    /// <summary>
    /// A missing file, or one holding JSON null, gives the defaults. Malformed JSON throws.
    /// </summary>
    public static BackupSchedule Read(LocalFiles files) => File.Exists(FileName(files))
        ? System.Text.Json.JsonSerializer.Deserialize<BackupSchedule>(File.ReadAllText(FileName(files))) ?? new()
        : new();

    public static void Save(LocalFiles files, BackupSchedule schedule)
    {
        // The folder may not exist yet when the schedule is saved before any backup was made.
        Directory.CreateDirectory(files.Backups);
        File.WriteAllText(FileName(files), System.Text.Json.JsonSerializer.Serialize(schedule));
    }

    /// <summary>
    /// Before the start touches the database, makes the daily backup that was due while the app
    /// was closed. A failure is recorded in the schedule and the start goes on.
    /// </summary>
    public static Task ProtectStartupAsync(LocalFiles files, BackupService backups) =>
        RunDueAsync(files, backups, CancellationToken.None);

    /// <summary>
    /// A daily backup is due when none was made since the last scheduled time (Bogotá). Daily
    /// copies beyond KeepDaily are removed, oldest first.
    /// </summary>
    internal static async Task RunDueAsync(LocalFiles files, BackupService backups, CancellationToken cancellation)
    {
        string? error = null;
        try
        {
            var schedule = Read(files);
            // This return leaves the try block, so an earlier Error stays in the schedule as it
            // was.
            if (!schedule.Enabled || !File.Exists(Path.Combine(files.Data, "pos.db"))) return;
            // An unknown zone id throws here, and the message is recorded as Error.
            var zone = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone);
            // Example with Time 22:00: at 21:30 the due time is yesterday's 22:00, and at 23:10 it
            // is today's 22:00.
            var due = now.Date + TimeOnly.ParseExact(schedule.Time, "HH:mm").ToTimeSpan();
            if (due > now) due = due.AddDays(-1);
            // Bogotá is UTC-5, so a 22:00 due time becomes 03:00 UTC on the next day. It is
            // compared against the files' UTC write times.
            var dueUtc = TimeZoneInfo.ConvertTimeToUtc(due, zone);
            // This is a local function so that the list is read again after the backup below. The
            // newest copy comes first.
            List<FileInfo> Dailies() => Directory.Exists(files.Backups)
                ? new DirectoryInfo(files.Backups).EnumerateFiles("Draredor-Diario-*.draredor")
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToList() : [];
            // Any daily copy written at or after the due time counts. Restarts and the 30-second
            // checks therefore make no second copy.
            if (!Dailies().Any(f => f.LastWriteTimeUtc >= dueUtc))
                await backups.CreateAsync(BackupKind.Daily, cancellation);
            // Only the newest KeepDaily copies are kept. A KeepDaily of 0 or less deletes every
            // daily copy, including the one just made.
            foreach (var old in Dailies().Skip(schedule.KeepDaily)) old.Delete();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        { error = "No se pudo crear el respaldo diario: " + exception.Message; }
        // The schedule is read again so that changes saved during the backup are not lost. It is
        // written only when Error changes, so a success clears an old error and a repeated failure
        // writes nothing.
        var latest = Read(files);
        if (latest.Error == error) return;
        latest.Error = error;
        Save(files, latest);
    }
}

/// <summary>
/// Makes protected copies of App_Data: a consistent snapshot of pos.db and the other files
/// beside it, with the backup.json that RestoreService reads.
/// </summary>
public sealed class BackupService(LocalFiles files)
{
    public async Task<string> CreateAsync(BackupKind kind, CancellationToken? cancellation = null)
    {
        var token = cancellation ?? CancellationToken.None;
        var database = Path.Combine(files.Data, "pos.db");
        if (!File.Exists(database)) throw new FileNotFoundException("No hay datos para respaldar en este equipo.");
        Directory.CreateDirectory(files.Backups);
        // RunDueAsync counts and prunes only "Draredor-Diario-" files. Manual and pre-update
        // copies are never pruned there.
        var prefix = kind switch { BackupKind.Daily => "Draredor-Diario-", BackupKind.BeforeUpdate => "Draredor-AntesDeActualizar-", _ => "Draredor-Manual-" };
        // The UTC time plus 8 GUID digits keeps two copies made in the same second apart.
        var target = Path.Combine(files.Backups, prefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".draredor");
        var staging = Path.Combine(files.Root, ".backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var snapshot = Path.Combine(staging, "pos.db");
            // The SQLite online backup gives a consistent copy of the live database. Pooling is
            // off so that no pooled connection keeps pos.db or the snapshot open after disposal.
            await using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            await using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = snapshot, Pooling = false }.ToString()))
            {
                await source.OpenAsync(token);
                await copy.OpenAsync(token);
                source.BackupDatabase(copy);
            }
            var zip = Path.Combine(staging, "payload.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var manifest = new StreamWriter(archive.CreateEntry("backup.json").Open()))
                    await manifest.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new
                    {
                        format = "draredor-local-backup", version = 1, kind = kind.ToString(), createdUtc = DateTime.UtcNow
                    }));
                archive.CreateEntryFromFile(snapshot, "App_Data/pos.db");
                // The live database and its journals are replaced by the snapshot above.
                foreach (var file in Directory.EnumerateFiles(files.Data, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(files.Data, file).Replace('\\', '/');
                    // The test is a prefix match on the path relative to App_Data. Any other
                    // top-level entry whose name starts with "pos.db" is also left out.
                    if (relative.StartsWith("pos.db", StringComparison.Ordinal)) continue;
                    token.ThrowIfCancellationRequested();
                    archive.CreateEntryFromFile(file, "App_Data/" + relative);
                }
            }
            // The copy is written under ".partial" and renamed only when complete. A file carrying
            // the final name is therefore always whole, and the finally block removes a leftover
            // partial.
            await BackupProtection.ProtectAsync(zip, target + ".partial");
            File.Move(target + ".partial", target);
            return target;
        }
        finally
        {
            if (File.Exists(target + ".partial")) File.Delete(target + ".partial");
            Directory.Delete(staging, true);
        }
    }
}

/// <summary>Makes the daily backup at its time while the app is open.</summary>
public sealed class AutomaticBackups(LocalFiles files, BackupService backups, LocalWorkGate gate) : BackgroundService
{
    /// <summary>Checks 10 seconds after start, then every 30 seconds, under the request gate.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Cancellation while waiting acquires nothing, so no Release is owed.
                await gate.Semaphore.WaitAsync(stoppingToken);
                try { await BackupSchedules.RunDueAsync(files, backups, stoppingToken); }
                finally { gate.Semaphore.Release(); }
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}

/// <summary>
/// A .draredor file is a ZIP encrypted with its own random key in AES-GCM chunks. The key is kept
/// in the file twice: wrapped with this user profile's key ring, so that the same equipment and
/// profile open it without asking, and as a SHA-256 check for the recovery code, which is the key
/// itself in hex and opens the copy anywhere.
/// </summary>
public static class BackupProtection
{
    /// <summary>
    /// These 16 bytes open every file. A file is laid out as: magic, wrapped-key length (4 bytes),
    /// wrapped key, SHA-256 of the key (32 bytes), then chunks.
    /// </summary>
    static readonly byte[] Magic = "DRAREDOR-BACKUP1"u8.ToArray();
    const int ChunkBytes = 1024 * 1024;

    /// <summary>
    /// The application name and purpose string must stay the same, or copies made earlier can no
    /// longer be unwrapped on this profile. With DPAPI on Windows, the key ring is bound to the
    /// user profile.
    /// </summary>
    static readonly Lazy<IDataProtector> Profile = new(() => DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Draredor", "BackupKeys")),
        setup =>
        {
            setup.SetApplicationName("Draredor.Backups");
            if (OperatingSystem.IsWindows()) setup.ProtectKeysWithDpapi();
        }).CreateProtector("Draredor.Backups.Archive.v1"));

    internal static async Task ProtectAsync(string zip, string destination)
    {
        // A 32-byte key gives AES-256. Each file has its own key, which is why the index-based
        // nonces can repeat across files.
        var key = RandomNumberGenerator.GetBytes(32);
        await using var input = File.OpenRead(zip);
        // CreateNew throws if the destination already exists.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        var wrapped = Profile.Value.Protect(key);
        await output.WriteAsync(Magic);
        await output.WriteAsync(BitConverter.GetBytes(wrapped.Length));
        await output.WriteAsync(wrapped);
        await output.WriteAsync(SHA256.HashData(key));
        using var aes = new AesGcm(key, 16);
        var plain = new byte[ChunkBytes];
        var cipher = new byte[ChunkBytes];
        var tag = new byte[16];
        for (long index = 0; ; index++)
        {
            var read = await input.ReadAtLeastAsync(plain, ChunkBytes, throwOnEndOfStream: false);
            // The last chunk is the first one shorter than 1 MiB. A ZIP of exactly 2 MiB is
            // written as chunks of 1 MiB, 1 MiB and 0.
            var final = read < ChunkBytes;
            // The associated data records whether the chunk is final. Together with the index
            // nonce, this makes a reordered chunk, or one passed off as final, fail
            // authentication.
            aes.Encrypt(Nonce(index), plain.AsSpan(0, read), cipher.AsSpan(0, read), tag, [final ? (byte)1 : (byte)0]);
            await output.WriteAsync(BitConverter.GetBytes(read));
            await output.WriteAsync(cipher.AsMemory(0, read));
            await output.WriteAsync(tag);
            if (final) break;
        }
    }

    /// <summary>
    /// The chunk index goes in the first 8 bytes, little-endian, and the last 4 bytes stay zero.
    /// </summary>
    static byte[] Nonce(long index)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64LittleEndian(nonce, index);
        return nonce;
    }

    /// <summary>
    /// The archive's key: from the recovery code when one is given, otherwise from this profile.
    /// Either failing asks for a (right) code.
    /// </summary>
    static async Task<byte[]> KeyAsync(Stream input, string? recoveryCode)
    {
        var magic = new byte[Magic.Length];
        var length = new byte[4];
        // The length is limited to 1..4096 so that a foreign file is rejected before a buffer is
        // allocated.
        if (await input.ReadAtLeastAsync(magic, magic.Length, false) != magic.Length || !magic.AsSpan().SequenceEqual(Magic) ||
            await input.ReadAtLeastAsync(length, 4, false) != 4 || BitConverter.ToInt32(length) is < 1 or > 4096)
            throw new InvalidDataException("No es un respaldo protegido de Draredor.");
        var wrapped = new byte[BitConverter.ToInt32(length)];
        var check = new byte[32];
        await input.ReadExactlyAsync(wrapped);
        await input.ReadExactlyAsync(check);
        if (!string.IsNullOrWhiteSpace(recoveryCode))
        {
            byte[] key;
            // Dashes, spaces and other non-hex characters are dropped, so the grouped form from
            // RecoveryCodeAsync is accepted. An odd digit count gives an empty key, which is then
            // rejected.
            try { key = Convert.FromHexString(string.Concat(recoveryCode.Where(char.IsAsciiHexDigit))); }
            catch (FormatException) { key = []; }
            // The comparison takes the same time whether or not the hashes match.
            if (key.Length != 32 || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(key), check))
                throw new BackupVerificationRequiredException("El código de recuperación no corresponde a esta copia.");
            return key;
        }
        // With no code given, the profile key ring must unwrap the key. A failure asks for a code,
        // which is exit code 2 in Program.
        try { return Profile.Value.Unprotect(wrapped); }
        catch (CryptographicException)
        { throw new BackupVerificationRequiredException("Esta copia se creó en otro equipo o perfil de Windows."); }
    }

    public static async Task DecryptAsync(string archive, Stream output, string? recoveryCode)
    {
        await using var input = File.OpenRead(archive);
        using var aes = new AesGcm(await KeyAsync(input, recoveryCode), 16);
        var cipher = new byte[ChunkBytes];
        var plain = new byte[ChunkBytes];
        var header = new byte[4];
        var tag = new byte[16];
        for (long index = 0; ; index++)
        {
            if (await input.ReadAtLeastAsync(header, 4, false) != 4) throw new InvalidDataException("El respaldo está incompleto.");
            var length = BitConverter.ToInt32(header);
            if (length is < 0 or > ChunkBytes) throw new InvalidDataException("El respaldo está dañado.");
            // The final flag must be derived the same way as in ProtectAsync, or the tag check
            // fails.
            var final = length < ChunkBytes;
            await input.ReadExactlyAsync(cipher.AsMemory(0, length));
            await input.ReadExactlyAsync(tag);
            try { aes.Decrypt(Nonce(index), cipher.AsSpan(0, length), tag, plain.AsSpan(0, length), [final ? (byte)1 : (byte)0]); }
            catch (CryptographicException) { throw new InvalidDataException("El respaldo está dañado."); }
            // Chunks are written as soon as they verify. When a later chunk fails, the output
            // already holds a prefix, and the caller must discard it.
            await output.WriteAsync(plain.AsMemory(0, length));
            if (final) return;
        }
    }

    /// <summary>The code that opens this copy on another equipment: its key, in groups of 8 hex digits.</summary>
    public static async Task<string> RecoveryCodeAsync(string archive)
    {
        await using var input = File.OpenRead(archive);
        var key = Convert.ToHexString(await KeyAsync(input, null));
        // 32 bytes give 64 hex digits, which is 8 groups of 8 digits.
        return string.Join("-", Enumerable.Range(0, key.Length / 8).Select(i => key.Substring(i * 8, 8)));
    }

    /// <summary>Encrypts an old ZIP backup beside it with the same name and date; the ZIP stays.</summary>
    public static async Task<string> ProtectLegacyAsync(string zip)
    {
        var destination = Path.ChangeExtension(zip, ".draredor");
        try { await ProtectAsync(zip, destination + ".partial"); }
        catch { File.Delete(destination + ".partial"); throw; }
        File.Move(destination + ".partial", destination);
        // The file keeps the ZIP's date, so ordering by last write time puts it at the old
        // backup's time.
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(zip));
        return destination;
    }
}
