/*
 * Sync profile stored as JSON under the "config" key of a replica state's meta; From reads it
 * back, or returns defaults when the key is absent. Validate normalizes the endpoint and slug and
 * checks modes and ranges, throwing InvalidOperationException on the first failed group of checks.
 * Next turns the mode into the time of the next run. Validate should come before Next, because
 * Next parses DailyTime strictly and throws on a malformed value.
 */
using Draredor.Sync;

namespace Draredor.Desktop.Server.Sync;

/// <summary>Perfil de sincronización guardado localmente.</summary>
public sealed class SyncSettings
{
    public bool Enabled { get; set; }
    public int Owner { get; set; }
    // DRAREDOR_SYNC_ENDPOINT points a new profile at another service (the stand-in in stubs/).
    public string Endpoint { get; set; } = Environment.GetEnvironmentVariable("DRAREDOR_SYNC_ENDPOINT") ?? "https://draredor.com/api/desktop-sync/v1";
    public string CloudSlug { get; set; } = "";
    public string Mode { get; set; } = "hybrid";
    public int IntervalSeconds { get; set; } = 60;
    public string DailyTime { get; set; } = "22:00";
    public string Pause { get; set; } = "background";
    public int LargeMegabytes { get; set; } = 10;
    public string? Administrator { get; set; }
    public string? Password { get; set; }

    public void Validate()
    {
        // The trailing-slash-trimmed endpoint must be an absolute https address with no user info,
        // query or fragment.
        if (!Uri.TryCreate(Endpoint.TrimEnd('/'), UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("La dirección del servicio debe usar HTTPS, sin usuario, consulta ni fragmento.");
        // The stored endpoint keeps the trimmed form, so ".../v1/" is saved as ".../v1".
        Endpoint = Endpoint.TrimEnd('/');
        // The slug is trimmed and lowercased before it is checked, so " MiTienda " is validated
        // and stored as "mitienda".
        CloudSlug = CloudSlug.Trim().ToLowerInvariant();
        if (!SistemaPos.Web.Tenancy.StoreAddress.IsValidSlug(CloudSlug))
            throw new InvalidOperationException("Revisa el identificador que tendrá el negocio en la web.");
        // IntervalSeconds must be 5 to 604800 (one week) and LargeMegabytes 1 to 1000. DailyTime
        // must parse as a 24-hour "HH:mm" time.
        if (Mode is not ("online" or "hybrid" or "interval" or "daily" or "manual")
            || Pause is not ("background" or "large" or "always")
            || IntervalSeconds is < 5 or > 604800 || LargeMegabytes is < 1 or > 1000
            || !TimeOnly.TryParseExact(DailyTime, "HH:mm", out _))
            throw new InvalidOperationException("Revisa el modo, la frecuencia, la hora y el tamaño de la pausa.");
    }

    public DateTimeOffset Next(DateTimeOffset now)
    {
        if (Mode == "online") return now.AddSeconds(5);
        // Every mode other than online and daily, including manual, waits IntervalSeconds; the
        // default of 60 gives now plus one minute.
        if (Mode != "daily") return now.AddSeconds(IntervalSeconds);
        var zone = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var scheduled = TimeOnly.ParseExact(DailyTime, "HH:mm");
        var next = local.Date.Add(scheduled.ToTimeSpan());
        // The scheduled time is built on the current Bogota date. If it is already reached, the
        // run moves to the next day: at 23:10 local with "22:00", the next run is 22:00 tomorrow,
        // and at 21:00 it is 22:00 today.
        if (next <= local.DateTime) next = next.AddDays(1);
        // The local wall time is converted back to UTC, so the returned offset is zero.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(next, DateTimeKind.Unspecified), zone));
    }

    public static SyncSettings From(ReplicaState state) => state.Meta.TryGetValue("config", out var json)
        ? SyncJson.Read<SyncSettings>(json) : new();
}
