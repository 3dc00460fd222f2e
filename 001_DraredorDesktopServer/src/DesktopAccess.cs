/*
 * Stores per-operator desktop PINs and per-session lock state as JSON documents in two tables,
 * which EnsureAsync creates. A PIN carries a stamp of the operator's password hash, so it stops
 * verifying once that hash changes, and wrong guesses lead to a timed lockout. StateAsync
 * recomputes a session's lock from idle time and saves it back.
 */
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using System.Text.Json;
using Draredor.Sync;
using SistemaPos.Web.Data;

namespace Draredor.Desktop.Server;

/// <summary>PIN para salto confiable y desbloqueo local.</summary>
public sealed class DesktopAccess(PosDbContext db)
{
    public sealed class Pin
    {
        public string Hash { get; set; } = "";
        /// <summary>
        /// Idle minutes before a session locks; zero or less turns the idle lock off.
        /// </summary>
        public int Minutes { get; set; } = 5;
        public string Stamp { get; set; } = "";
        public int Failures { get; set; }
        /// <summary>
        /// Set once five wrong guesses in a row are counted; until then VerifyAsync rejects without
        /// checking the value.
        /// </summary>
        public DateTimeOffset? Retry { get; set; }
    }
    public sealed class Session
    {
        public bool Locked { get; set; }
        public DateTimeOffset Activity { get; set; } = DateTimeOffset.UtcNow;
    }
    public const string SessionClaim = "desktop_session";
    private StateStore Store => new(db);

    public async Task EnsureAsync()
    {
        await Store.SqlAsync("CREATE TABLE IF NOT EXISTS DraredorDesktopPins(Business TEXT NOT NULL,Operator INTEGER NOT NULL,Document TEXT NOT NULL,PRIMARY KEY(Business,Operator));", Array.Empty<(string,object?)>());
        await Store.SqlAsync("CREATE TABLE IF NOT EXISTS DraredorDesktopLocks(Session TEXT PRIMARY KEY,Document TEXT NOT NULL);", Array.Empty<(string,object?)>());
    }
    public async Task<Pin?> ReadAsync(Guid tenant, int user)
    {
        var value = await Store.ScalarAsync("SELECT Document FROM DraredorDesktopPins WHERE Business=@b AND Operator=@u", ("b",tenant.ToString("D")),("u",user)) as string;
        return value is null ? null : SyncJson.Read<Pin>(value);
    }
    public Task SaveAsync(Guid tenant, int user, Pin pin) => Store.SqlAsync("INSERT INTO DraredorDesktopPins(Business,Operator,Document) VALUES(@b,@u,@d) ON CONFLICT(Business,Operator) DO UPDATE SET Document=excluded.Document",("b",tenant.ToString("D")),("u",user),("d",SyncJson.Serialize(pin)));
    public static string Stamp(string password) => LocalLoginHandoff.Stamp(password);
    public static bool ValidPin(string value) => value.Length is >= 4 and <= 8 && value.All(c => c is >= '0' and <= '9');
    public static string Hash(string pin) => new PasswordHasher<string>().HashPassword("desktop-pin", pin);
    public async Task<bool> VerifyAsync(Guid tenant, int user, string value, string passwordHash)
    {
        var pin = await ReadAsync(tenant, user);
        // These early returns skip counting and saving, so they neither add failures nor extend a
        // lockout.
        if (pin is null || pin.Stamp != Stamp(passwordHash) || pin.Retry is { } retry && retry > DateTimeOffset.UtcNow) return false;
        var valid = ValidPin(value) && new PasswordHasher<string>().VerifyHashedPassword("desktop-pin", pin.Hash, value) != PasswordVerificationResult.Failed;
        pin.Failures = valid ? 0 : pin.Failures + 1;
        // Example: four failures plus a wrong PIN gives five and a Retry five minutes ahead; once
        // it passes, the next wrong guess makes six and locks again at once.
        pin.Retry = valid || pin.Failures < 5 ? null : DateTimeOffset.UtcNow.AddMinutes(5);
        await SaveAsync(tenant, user, pin);
        return valid;
    }

    public async Task<Session> StateAsync(ClaimsPrincipal principal, bool touch = false, bool force = false)
    {
        var principalKey = principal.FindFirstValue(SessionClaim);
        // Without the session claim there is no row to read, so the caller is treated as locked
        // and nothing is stored.
        if (principalKey is null) return new Session { Locked = true };
        var raw = await Store.ScalarAsync("SELECT Document FROM DraredorDesktopLocks WHERE Session=@s", ("s", principalKey)) as string;
        var value = raw is null ? new Session() : SyncJson.Read<Session>(raw);
        if (Guid.TryParse(principal.FindFirstValue("tenant_id"), out var tenant) && int.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var uid))
        {
            var pin = await ReadAsync(tenant, uid);
            // Example: Minutes 5 and last activity six minutes ago locks the session; nothing in
            // this method clears Locked again.
            if (pin is { Minutes: > 0 } && DateTimeOffset.UtcNow - value.Activity >= TimeSpan.FromMinutes(pin.Minutes)) value.Locked = true;
        }
        if (force) value.Locked = true;
        if (touch && !value.Locked) value.Activity = DateTimeOffset.UtcNow;
        // Written back on every call that has a session claim, which creates the row for a new
        // session.
        await Store.SqlAsync("INSERT INTO DraredorDesktopLocks(Session,Document) VALUES(@s,@d) ON CONFLICT(Session) DO UPDATE SET Document=excluded.Document",("s",principalKey),("d",SyncJson.Serialize(value)));
        return value;
    }
}
