/*
 * Defines the sync record shapes: rows with values, references and id lists, plus change and
 * version pairs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draredor.Sync;

public sealed record RowReference(Guid Row,string Property);
public sealed record SyncRow(Guid Id,string Entity,SortedDictionary<string,JsonElement> Values,SortedDictionary<string,RowReference> References,SortedDictionary<string,Guid[]> Lists,bool Deleted=false)
{ [JsonIgnore]public string Hash=>SyncJson.Hash(JsonSerializer.Serialize(this with{Values=new(Values,StringComparer.Ordinal),References=new(References,StringComparer.Ordinal),Lists=new(Lists,StringComparer.Ordinal)},SyncJson.Options)); }
public sealed record RowChange(SyncRow Row,SyncRow? Baseline);
public sealed record KnownVersion(string Entity,string Hash);
