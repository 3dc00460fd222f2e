/*
 * Keeps each tenant's catalog photos in a "sync-photos" vault beside the live "product-photos"
 * folder. ManifestAsync collects the photo names referenced by rows, copies any missing ones from
 * live into the vault, and returns each name's SHA-256 hex. PutAsync stores an incoming photo in
 * the vault once its size and hash are checked. Publish then copies vault photos into the live
 * folder. Every path is built through Validate.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Draredor.Sync;

public sealed class PhotoVault(string dataRoot,Guid tenant)
{
 private string Live(string name)=>Path.Combine(dataRoot,"product-photos",tenant.ToString("N"),Validate(name));
 public string Vault(string name)=>Path.Combine(dataRoot,"sync-photos",tenant.ToString("N"),Validate(name));
 /// <summary>
 /// The pattern admits only 32 hex characters, one dot and an extension, so a name can never hold a
 /// path separator.
 /// </summary>
 public static string Validate(string name){ if(!Allowed.IsMatch(name)) throw new InvalidDataException("Nombre de foto no permitido."); return name; }
 /// <summary>
 /// Reads fields whose key ends with "PhotoFileName" and skips non-string or empty values. Distinct
 /// lists a photo shared by several rows only once, and one invalid name throws for the whole set.
 /// </summary>
 public static IEnumerable<string> Names(IEnumerable<SyncRow> rows)=>rows.Where(row=>!row.Deleted).SelectMany(row=>row.Values.Where(field=>field.Key.EndsWith("PhotoFileName",StringComparison.Ordinal)||field.Key=="PhotoFileName").Select(field=>field.Value.ValueKind==System.Text.Json.JsonValueKind.String?field.Value.GetString():null)).Where(name=>!string.IsNullOrEmpty(name)).Select(name=>Validate(name)!).Distinct();
 public async Task<Dictionary<string,string>> ManifestAsync(IEnumerable<SyncRow> rows,CancellationToken token=default)
 {
  var result=new Dictionary<string,string>();
  foreach(var name in Names(rows))
  { var file=Vault(name); if(!File.Exists(file)) {var live=Live(name); if(!File.Exists(live))throw new FileNotFoundException("Falta una foto del catálogo: "+name); Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.Copy(live,file);} await using var stream=File.OpenRead(file); result[name]=Convert.ToHexString(await SHA256.HashDataAsync(stream,token)); }
  return result;
 }
 public async Task PutAsync(string name,Stream source,string hash,CancellationToken token)
 {
  var destination=Vault(name); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
  // A random suffix gives concurrent uploads of the same name separate temporary files.
  var partial=destination+"."+Guid.NewGuid().ToString("N")+".partial";
  try
  {
   await using(var output=File.Create(partial))
   { var buffer=new byte[81920]; long total=0; int read; while((read=await source.ReadAsync(buffer,token))>0){ total+=read; if(total>5_242_880)throw new InvalidDataException("La foto supera 5 MB."); await output.WriteAsync(buffer.AsMemory(0,read),token); }}
   await using(var actual=File.OpenRead(partial)) if(!Convert.ToHexString(await SHA256.HashDataAsync(actual,token)).Equals(hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("La foto no coincide con su firma.");
   // An existing photo is never replaced. A matching hash leaves the new copy for the finally
   // block to delete.
   if(File.Exists(destination)){ await using var old=File.OpenRead(destination); if(!Convert.ToHexString(await SHA256.HashDataAsync(old,token)).Equals(hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ya existe una foto diferente con ese nombre."); }
   else File.Move(partial,destination);
  }
  finally { if(File.Exists(partial))File.Delete(partial); }
 }
 public void Publish(IEnumerable<SyncRow> rows)
 {
  // Stops at the first photo missing from the vault, so photos handled before it stay published.
  // Existing live files are kept.
  foreach(var name in Names(rows)) { var source=Vault(name); if(!File.Exists(source))throw new FileNotFoundException("La foto todavía no fue transferida: "+name); var destination=Live(name); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); if(!File.Exists(destination))File.Copy(source,destination); }
 }
 private static readonly Regex Allowed=new(@"^[a-f0-9]{32}\.(jpg|png|webp)$",RegexOptions.CultureInvariant);
}
