/*
 * Keeps this desktop's link to a main till on the local network. A connection record is validated,
 * passed around as a base64 JSON invitation code, checked against the server certificate's SHA-256
 * hash, and stored as JSON under root/Network. NetworkFiles reads these records while letting
 * other processes write or replace them, and writes by moving a temporary file into place.
 * PendingDeviceTask and PendingDeviceTasks keep one JSON file per pending task under
 * root/DeviceTasks. Each read, save, change and delete is serialized across processes by a named
 * mutex derived from the root path.
 */
namespace Draredor.Desktop.Network;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class NetworkConnection
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8743;
    public string Fingerprint { get; set; } = "";
    public string Token { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public Guid Device { get; set; }
    // Tenant and BaseUrl are read by NetworkProxy (001).
    public Guid Tenant { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string BaseUrl => $"https://{Host}:{Port}";

    /// <summary>
    /// Host names and IPv6 literals fail the first check. Name and Tenant are never checked, so an
    /// invitation passes with either one empty.
    /// </summary>
    public bool Valid()
    {
        if (!System.Net.IPAddress.TryParse(Host, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var b0 = ip.GetAddressBytes()[0];
        var b1 = ip.GetAddressBytes()[1];
        var private10 = b0 == 10;
        var private192 = b0 == 192 && b1 == 168;
        var private172 = b0 == 172 && b1 >= 16 && b1 <= 31;
        if (!private10 && !private192 && !private172)
        {
            return false;
        }

        if (Port < 1024 || Port > 65535)
        {
            return false;
        }

        if (Device == Guid.Empty)
        {
            return false;
        }

        // Sixty-four hex characters is the length of a SHA-256 hex string, the form Pins compares
        // against. Uri.IsHexDigit accepts either case.
        if (Fingerprint.Length != 64 || !Fingerprint.All(Uri.IsHexDigit))
        {
            return false;
        }

        if (Token.Length != 64 || !Token.All(Uri.IsHexDigit))
        {
            return false;
        }

        return Slug.Length is >= 3 and <= 63 && Slug.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    }

    /// <summary>
    /// Serializes every public property except BaseUrl, Token included, so the code carries the
    /// credential itself; Parse reverses this.
    /// </summary>
    public string Invitation()
    {
        var json = JsonSerializer.Serialize(this);
        return "DRAREDOR1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    public static NetworkConnection Parse(string value)
    {
        // Trimming first lets a pasted code with surrounding spaces or newlines pass the prefix
        // check. The 5000-character cap is checked before any decoding.
        value = value.Trim();

        if (value.Length > 5000 || !value.StartsWith("DRAREDOR1:", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Copia el código completo generado en la caja principal.");
        }

        // A malformed base64 body throws FormatException and bad JSON throws JsonException; these
        // propagate unchanged instead of the messages used here. A body that decodes to JSON null
        // reaches the null check.
        var bytes = Convert.FromBase64String(value["DRAREDOR1:".Length..]);
        var connection = JsonSerializer.Deserialize<NetworkConnection>(Encoding.UTF8.GetString(bytes))
            ?? throw new InvalidOperationException("El código de conexión no es válido.");

        if (!connection.Valid())
        {
            throw new InvalidOperationException("El código de conexión no es válido.");
        }

        return connection;
    }

    public static string FileName(string root) =>
        Path.Combine(root, "Network", "client.json");

    /// <summary>
    /// Returns null only when the file is absent. A file that exists but is null or fails Valid
    /// throws, so callers can tell an unset connection from a broken one.
    /// </summary>
    public static NetworkConnection? Load(string root)
    {
        if (!File.Exists(FileName(root)))
        {
            return null;
        }

        var item = NetworkFiles.Read<NetworkConnection>(FileName(root));
        if (item == null || !item.Valid())
        {
            throw new InvalidDataException(
                "La conexión de red local no es válida. Revisa la configuración de esta caja.");
        }

        return item;
    }

    /// <summary>
    /// Refuses an invalid record, so Load does not reject a file this method wrote.
    /// </summary>
    public void Save(string root)
    {
        if (!Valid())
        {
            throw new InvalidDataException("Conexión inválida.");
        }

        NetworkFiles.Write(FileName(root), this);
    }

    /// <summary>
    /// The main till's certificate is trusted only by its SHA-256 fingerprint (either case), not by
    /// chain or host name. The hash is taken of the raw certificate, as Mono has no
    /// GetCertHashString(HashAlgorithmName).
    /// </summary>
    public bool Pins(System.Security.Cryptography.X509Certificates.X509Certificate? certificate) =>
        certificate is not null &&
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).Equals(Fingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public static class NetworkFiles
{
    public static T? Read<T>(string path)
    {
        // The sharing flags let another process write, replace or delete the file while it is open
        // for reading.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return JsonSerializer.Deserialize<T>(stream);
    }

    public static void Write<T>(string path, T value)
    {
        // Writing to path.tmp and then moving it over path means readers see either the previous
        // complete file or the new one.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, path, true);
    }
}

public sealed class PendingDeviceTask : IAsyncDisposable
{
    /// <summary>
    /// Used by JSON deserialization and by the placeholders in Read; root stays null, so
    /// DisposeAsync does nothing.
    /// </summary>
    public PendingDeviceTask() { }

    // The scope NetworkProxy (001) holds while it forwards a request to the main till: an operation
    // "sending" in DeviceTasks until the main one answers, so a request cut short by a closed app
    // shows in the shell's pending tasks.
    public PendingDeviceTask(string root, Guid device)
    {
        this.root = root;
        Kind = "operation";
        State = "sending";
        Title = "Operación en la caja principal";
        Scope = PendingDeviceTasks.Scope(root);
        DestinationId = device.ToString("D");
        // The file is written before the forwarded request starts. Scope loads client.json, so a
        // broken connection file makes this constructor throw.
        new PendingDeviceTasks(root).Save(this);
    }

    private readonly string? root;

    public ValueTask DisposeAsync()
    {
        // Complete deletes the task file. File.Delete ignores a missing file, so disposing twice
        // does no harm.
        if (root is not null) new PendingDeviceTasks(root).Complete(Id);
        return default;
    }

    /// <summary>
    /// Also names the task's file in N format, and Read and Change require the stored Id to match
    /// it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string State { get; set; } = "waiting";
    public int Sale { get; set; }
    public string? Printer { get; set; }
    public bool Uncertain { get; set; }
    public string? Reference { get; set; }
    public string? UsbId { get; set; }
    public string Scope { get; set; } = "";
    public string Host { get; set; } = "";
    public string? LocalArchive { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Next { get; set; } = DateTimeOffset.UtcNow;
    public int Attempts { get; set; }
    // Read by the shell's older worklist of discount notices (MainWindow.ShowDeviceWorklist).
    public string Detail { get; set; } = "";
    public string? DestinationId { get; set; }
    public string? DestinationName { get; set; }
    public bool Hidden { get; set; }
}

public sealed class PendingDeviceTasks(string root)
{
    private string Folder => Path.Combine(root, "DeviceTasks");

    private string FileName(Guid id) =>
        Path.Combine(Folder, id.ToString("N") + ".json");

    private T Locked<T>(Func<T> operation)
    {
        // Upper-casing the full path makes case variants of one root share a lock. Hashing keeps
        // backslashes and length out of the mutex name, and Local\ limits it to the session.
        var normalized = Path.GetFullPath(root).ToUpperInvariant();
        var identity = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 32);
        using var mutex = new Mutex(false, @"Local\Draredor.DeviceTasks." + identity);
        var obtained = false;
        try
        {
            try
            {
                // Waits at most three seconds; a timeout becomes the IOException below.
                obtained = mutex.WaitOne(TimeSpan.FromSeconds(3));
            }
            catch (AbandonedMutexException)
            {
                // The previous holder exited without releasing. Ownership still passes to this
                // thread, so the operation runs and finally releases it.
                obtained = true;
            }

            if (!obtained)
            {
                throw new IOException(
                    "La lista de pendientes está ocupada. Inténtalo nuevamente.");
            }

            // Exceptions from the operation propagate only after finally has released the mutex.
            return operation();
        }
        finally
        {
            if (obtained)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    public List<PendingDeviceTask> Read()
    {
        return Locked(() =>
        {
            var items = new List<PendingDeviceTask>();
            if (!Directory.Exists(Folder))
            {
                return items;
            }

            foreach (var path in Directory.EnumerateFiles(Folder, "*.json"))
            {
                // Only files named with the canonical UUID (N) format
                // are valid tasks; secondary files, traversal attempts,
                // or Windows device names such as CON are ignored
                if (!Guid.TryParseExact(
                        Path.GetFileNameWithoutExtension(path), "N", out var fileId))
                {
                    continue;
                }

                try
                {
                    var item = NetworkFiles.Read<PendingDeviceTask>(path)
                        ?? throw new InvalidDataException();

                    // Id is authoritative; a mismatch between
                    // filename and content is treated as corrupt
                    if (item.Id != fileId)
                    {
                        throw new InvalidDataException();
                    }

                    items.Add(item);
                }
                catch (Exception exception)
                    when (exception is IOException or InvalidDataException or System.Text.Json.JsonException)
                {
                    // Keeping the file's Id lets Complete later delete the unreadable file.
                    // Created defaults to now, so placeholders sort after older readable tasks.
                    items.Add(new PendingDeviceTask
                    {
                        Id = fileId,  // preserve identity of corrupt registry
                        Kind = "review",
                        State = "review",
                        Title = "Pendiente que requiere revisión",
                        Error = "No se pudo leer el registro. " +
                                "No se ejecutará automáticamente."
                    });
                }
            }

            // Oldest first by Created.
            return items.OrderBy(item => item.Created).ToList();
        });
    }

    public void Save(PendingDeviceTask task)
    {
        Locked(() =>
        {
            Write(task);
            return true;
        });
    }

    /// <summary>
    /// Read, update and write all run under one lock, so two processes changing the same task
    /// cannot lose each other's update. Returns false when no file exists. Null content or an Id
    /// mismatch throws instead of being overwritten.
    /// </summary>
    public bool Change(Guid id, Action<PendingDeviceTask> update)
    {
        return Locked(() =>
        {
            var file = FileName(id);
            if (!File.Exists(file))
            {
                return false;
            }

            var item = NetworkFiles.Read<PendingDeviceTask>(file)
                ?? throw new InvalidDataException();
            if (item.Id != id)
            {
                throw new InvalidDataException();
            }

            update(item);
            Write(item);
            return true;
        });
    }

    private void Write(PendingDeviceTask task)
    {
        // The empty Guid is rejected, so no task file is written under that name.
        if (task.Id == Guid.Empty)
        {
            throw new InvalidDataException();
        }

        Directory.CreateDirectory(Folder);
        // Each write gets its own temporary name, so concurrent writes never share a partial file.
        // A stray file ending in .tmp does not match Read's *.json filter.
        var temporary = FileName(task.Id) + "." +
                        Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(task);
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Flush(true) forces the bytes to disk before the move, so the renamed file holds
                // the full content.
                stream.Flush(true);
            }

            File.Move(temporary, FileName(task.Id), true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary is gone and Delete does nothing; after a
                // failure it removes the partial file. Errors are swallowed so cleanup cannot hide
                // the original exception.
                File.Delete(temporary);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public void Complete(Guid id)
    {
        Locked(() =>
        {
            // Completing a task whose file is already gone does nothing, since File.Delete ignores
            // a missing file.
            File.Delete(FileName(id));
            return true;
        });
    }

    // The scope is derived exclusively from the local connection identity;
    // network device identifiers, IP addresses, or hostnames cannot alter it
    public static string Scope(string root)
    {
        // Load throws on an invalid client.json, so Scope throws too. Changing Device, Fingerprint
        // or Slug changes the 64-character hash, which moves tasks into a new scope.
        var connection = NetworkConnection.Load(root);
        return connection == null
            ? "local"
            : NetworkConnection.Hash(
                connection.Device + ":" + connection.Fingerprint + ":" + connection.Slug);
    }
}
