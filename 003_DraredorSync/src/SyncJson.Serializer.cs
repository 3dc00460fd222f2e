/*
 * JSON helpers for syncing that share one options instance with web defaults and a depth limit of
 * 96, so that serializing, reading, hashing and equality checks all produce the same text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Draredor.Sync;
public static class SyncJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web){MaxDepth=96};
    public static string Serialize<T>(T value)=>JsonSerializer.Serialize(value,Options);
    /// <summary>
    /// A null result, such as from the JSON literal null, throws InvalidDataException instead of
    /// returning null.
    /// </summary>
    public static T Read<T>(string value)=>JsonSerializer.Deserialize<T>(value,Options) ?? throw new InvalidDataException("Documento de sincronización vacío.");
    /// <summary>
    /// Gives 64 uppercase hex characters of SHA-256 over the UTF-8 bytes.
    /// </summary>
    public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public static JsonElement Value(object? value,System.Type type)
    {
        // Truncates to whole microseconds and marks the kind as Utc without converting; ticks 15
        // become 10.
        if(value is System.DateTime d)value=new System.DateTime(d.Ticks-d.Ticks%TimeSpan.TicksPerMicrosecond,System.DateTimeKind.Utc);
        var element=JsonSerializer.SerializeToElement(value,type,Options);
        // Numbers that fit in a decimal are parsed again from G29 text, which drops trailing
        // zeros, so 1.50 becomes 1.5.
        return element.ValueKind==JsonValueKind.Number && element.TryGetDecimal(out var n)
            ? JsonDocument.Parse(n.ToString("G29",System.Globalization.CultureInfo.InvariantCulture)).RootElement.Clone()
            : element;
    }
    /// <summary>
    /// Compares serialized text, so property order and number formatting both count.
    /// </summary>
    public static bool Equal<T>(T a,T b)=>Serialize(a)==Serialize(b);
}
public sealed class ReplicaSnapshot { public System.Collections.Generic.Dictionary<System.Guid,SyncRow> Rows { get; } = new(); public System.Collections.Generic.Dictionary<System.Guid,object> Objects { get; } = new(); }
