/*
 * Fetches the primary's network diagnostics over HTTPS and deserializes them into a
 * DiagnosticsReport.
 */
using Microsoft.Web.WebView2.Core;
using Draredor.Desktop.Diagnostics;
using Draredor.Desktop.Network;
using Draredor.Desktop.Network.Management;
using Draredor.Desktop.Pairing;
using  System.Drawing.Drawing2D;
using  System.Security.Cryptography;
using  System.Text.Json;
using  System.Text.Json.Nodes;
namespace Draredor.Desktop
{
sealed partial class MainWindow
{
static async Task<DiagnosticsReport> ReadPrimaryDiagnosticsAsync(NetworkConnection connection)
{
// Certificate acceptance is decided by connection.Pins instead of default chain validation;
// redirects and proxies are disabled.
using var handler=new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false,ServerCertificateCustomValidationCallback=(_,certificate,_,_)=>connection.Pins(certificate)};
using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(6)};
// Device id (hyphenated "D" format) and token go on every request as headers.
client.DefaultRequestHeaders.Add("X-Draredor-Device",connection.Device.ToString("D"));client.DefaultRequestHeaders.Add("X-Draredor-Device-Key",connection.Token);client.DefaultRequestHeaders.Add("X-Draredor-Client-Port","5000");
// Non-success status codes throw here; the whole call is capped at six seconds.
var json=await client.GetStringAsync($"https://{connection.Host}:{connection.Port}/desktop/network/diagnostics")!;
// Web defaults match camelCase JSON; a null result becomes an IOException.
return JsonSerializer.Deserialize<DiagnosticsReport>(json,new JsonSerializerOptions(JsonSerializerDefaults.Web))??throw new IOException("No se pudo leer el estado de la principal.");
}
}
}
