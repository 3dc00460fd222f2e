/*
 * Keeps single-use login tokens in memory for two minutes, each tied to a tenant, an operator and
 * a SHA-256 stamp of the password hash. `Issue` creates a token, `Available` checks it without
 * consuming it, and `Take` consumes it only for the matching tenant.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Draredor.Desktop.Server;

public sealed record LocalLoginGrant(Guid Tenant, int Operator, string PasswordStamp, DateTimeOffset Expires);

public sealed class LocalLoginHandoff
{
    readonly ConcurrentDictionary<string, LocalLoginGrant> grants = new(StringComparer.Ordinal);
    public static string Stamp(string hash) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hash)));
    public string Issue(Guid tenant, int user, string passwordHash)
    {
        // Expired grants are purged only when a new one is issued.
        foreach (var expired in grants.Where(item => item.Value.Expires <= DateTimeOffset.UtcNow)) grants.TryRemove(expired.Key, out _);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        grants[token] = new(tenant, user, Stamp(passwordHash), DateTimeOffset.UtcNow.AddMinutes(2));
        return token;
    }
    public bool Available(string? token) =>
        token is not null && grants.TryGetValue(token, out var grant) && grant.Expires > DateTimeOffset.UtcNow;
    public LocalLoginGrant? Take(string? token, Guid tenant)
    {
        if (token is null || !grants.TryGetValue(token, out var grant) || grant.Tenant != tenant
            || grant.Expires <= DateTimeOffset.UtcNow) return null;
        // TryRemove lets only one concurrent caller receive the grant.
        return grants.TryRemove(token, out grant) ? grant : null;
    }
}
