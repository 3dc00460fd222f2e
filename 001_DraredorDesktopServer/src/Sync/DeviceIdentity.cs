using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Draredor.Sync;

namespace Draredor.Desktop.Server.Sync;

// Device-specific signing secret, kept protected in its own file outside the
// business database.
public sealed class DeviceIdentity
{
    readonly string? secret;
    public DeviceIdentity(LocalFiles files, IDataProtectionProvider protection, ILogger<DeviceIdentity> logger)
    {
        // Changing this purpose string makes existing identity files unreadable.
        var protector = protection.CreateProtector("Draredor.Desktop.Sync.Device.v1");
        var path = Path.Combine(files.Data, "sync-device.json");
        if (File.Exists(path))
        {
            var stored = SyncJson.Read<Stored>(File.ReadAllText(path));
            Id = stored.Id;
            // Id stays set even when the secret cannot be unprotected.
            try { secret = protector.Unprotect(stored.Secret); }
            catch (CryptographicException exception)
            {
                // Never overwrite the only identity file; local work continues and
                // sync stays blocked until the matching identity is recovered.
                logger.LogWarning(exception, "No se pudo recuperar la identidad de sincronización. El trabajo local continúa; se conserva el archivo original.");
            }
            // An existing file is never regenerated, even if it could not be read.
            return;
        }
        Id = Guid.NewGuid();
        // 32 random bytes give a 64-character hex secret.
        secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Writing to a temporary file and then moving it prevents a partially written identity
        // file at the real path.
        File.WriteAllText(path + ".tmp", SyncJson.Serialize(new Stored(Id, protector.Protect(secret))));
        File.Move(path + ".tmp", path);
    }
    // Unavailability is reported only when an operation needs this value, so
    // construction never fails because of it.
    public string Secret => secret ?? throw new InvalidOperationException("No pudimos recuperar la clave de sincronización de este equipo. Puedes seguir trabajando. Contacta a soporte para recuperar la vinculación; tus datos y cambios pendientes se conservan.");
    public Guid Id { get; }
    // Empty means the cloud no longer trusts this device; nothing sets it yet.
    public string? TrustedKey { get; set; }
    sealed record Stored(Guid Id, string Secret);
}
