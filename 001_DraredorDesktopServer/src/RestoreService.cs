/*
 * Restores the App_Data folder under a root directory from an encrypted backup archive. While
 * holding an exclusive lock file, it decrypts the archive into a fresh staging folder, checks the
 * zip manifest and each entry path, and extracts the entries. It then validates the SQLite
 * database and merges key files from the live and earlier set-aside data folders. Finally it moves
 * the live App_Data aside and moves the restored folder into its place, moving the old one back if
 * that fails. The staging folder is deleted whether the restore succeeds or throws.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Draredor.Desktop.Server;

public static class RestoreService
{
    /// <summary>
    /// Copies each *.xml file from the keys folder of every App_Data.before-restore-* folder, and
    /// then of App_Data, into destination/keys. Existing files are never overwritten, so a key
    /// already in the backup, or found in an earlier source folder, wins over a later file with the
    /// same name.
    /// </summary>
    internal static void PreserveKeys(string root, string destination)
    {
        var keyDestination = Path.Combine(destination, "keys");
        foreach (var directory in Directory.EnumerateDirectories(root, "App_Data.before-restore-*")
                     .Append(Path.Combine(root, "App_Data")))
        {
            var keys = Path.Combine(directory, "keys");
            if (!Directory.Exists(keys)) continue;
            Directory.CreateDirectory(keyDestination);
            foreach (var file in Directory.EnumerateFiles(keys, "*.xml"))
            {
                var target = Path.Combine(keyDestination, Path.GetFileName(file));
                if (!File.Exists(target)) File.Copy(file, target);
            }
        }
    }

    public static async Task RestoreAsync(string root, string archive, string? recoveryCode = null)
    {
        root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        // FileShare.None held for the whole method makes a second concurrent open of instance.lock
        // fail while the restore runs.
        await using var instanceLock = new FileStream(Path.Combine(root, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Staging lives inside root, so the later Directory.Move calls stay on one volume.
        var staging = Path.Combine(root, ".restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var payload = Path.Combine(staging, "payload.zip");
            // The decrypted stream is disposed before ZipFile opens the payload, so all bytes are
            // flushed first.
            await using (var decrypted = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                await BackupProtection.DecryptAsync(archive, decrypted, recoveryCode);
            using (var zip = ZipFile.OpenRead(payload))
            {
                var manifestEntry = zip.GetEntry("backup.json") ?? throw new InvalidDataException("No es un respaldo de Draredor Local.");
                using var manifest = await JsonDocument.ParseAsync(manifestEntry.Open());
                if (manifest.RootElement.GetProperty("format").GetString() != "draredor-local-backup" ||
                    manifest.RootElement.GetProperty("version").GetInt32() != 1)
                    throw new InvalidDataException("El formato del respaldo no es compatible.");
                // Caps the sum of declared uncompressed entry sizes at 10 GiB, including
                // backup.json; checked turns a sum overflow into an OverflowException.
                const long maximumBackupBytes = 10L * 1024 * 1024 * 1024;
                long totalBytes = 0;
                foreach (var entry in zip.Entries)
                {
                    totalBytes = checked(totalBytes + entry.Length);
                    if (totalBytes > maximumBackupBytes)
                        throw new InvalidDataException("El respaldo supera 10 GB.");
                    if (entry.FullName == "backup.json") continue;
                    var relative = entry.FullName.Replace('\\', '/');
                    // Only App_Data/ entries are allowed. Segments ".", ".." or containing ':' are
                    // rejected, and so are SQLite -wal/-shm side files, so pos.db is restored
                    // alone.
                    if (!relative.StartsWith("App_Data/", StringComparison.Ordinal) ||
                        relative.Split('/').Any(p => p == ".." || p == "." || p.Contains(':')) ||
                        relative.EndsWith("-wal", StringComparison.Ordinal) ||
                        relative.EndsWith("-shm", StringComparison.Ordinal))
                        throw new InvalidDataException("El respaldo contiene rutas no permitidas.");
                    var destination = Path.GetFullPath(Path.Combine(staging, relative));
                    // A second check runs on the normalized path. The appended separator stops a
                    // sibling such as ".restore-x2" from passing a prefix match against
                    // ".restore-x".
                    if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Ruta inválida.");
                    if (relative.EndsWith('/'))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // overwrite false makes a duplicate entry name throw instead of silently
                    // replacing a file.
                    entry.ExtractToFile(destination, false);
                }
            }
            var restored = Path.Combine(staging, "App_Data");
            // Read-only with pooling off, so no cached handle keeps pos.db open when the folder is
            // moved or deleted.
            await using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(restored, "pos.db"), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            {
                await db.OpenAsync();
                await using var check = db.CreateCommand();
                check.CommandText = "PRAGMA integrity_check";
                if ((string?)await check.ExecuteScalarAsync() != "ok") throw new InvalidDataException("La base de datos del respaldo está dañada.");
                // Throws if the Tenants table is missing; the count itself is discarded.
                check.CommandText = "SELECT COUNT(*) FROM Tenants;";
                _ = await check.ExecuteScalarAsync();
                // foreign_key_check returns one row per violation, so any row rejects the backup.
                check.CommandText = "PRAGMA foreign_key_check";
                await using var inconsistent = await check.ExecuteReaderAsync();
                if (await inconsistent.ReadAsync()) throw new InvalidDataException("El respaldo contiene relaciones inválidas.");
            }
            var current = Path.Combine(root, "App_Data");
            PreserveKeys(root, restored);
            // Folders named this way become key sources for later PreserveKeys calls.
            var previous = Path.Combine(root, "App_Data.before-restore-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
            var hadCurrent = Directory.Exists(current);
            if (hadCurrent) Directory.Move(current, previous);
            try
            {
                Directory.Move(restored, current);
            }
            catch
            {
                if (hadCurrent) Directory.Move(previous, current);
                throw;
            }
        }
        finally
        {
            // After a successful move only payload.zip and the extracted files outside App_Data
            // remain here.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
