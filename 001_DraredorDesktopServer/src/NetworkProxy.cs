/*
 * Relays an HTTP request received by this till to the main till at connection.BaseUrl and streams
 * the answer back. Each relayed request carries the tenant, device id, device key and local port
 * headers that LocalNetwork.Authenticate reads on the receiving side. The HttpClient trusts the
 * server only when its certificate's SHA-256 hash matches the stored fingerprint. Request headers
 * are filtered before sending, and response headers are filtered before being copied back. One
 * instance holds one HttpClient for its lifetime, which Dispose releases.
 */
using System.Net; using System.Net.Http.Headers; using System.Security.Cryptography.X509Certificates; using Microsoft.AspNetCore.Http; using Draredor.Desktop.Network;
namespace Draredor.Desktop.Server;
public sealed class NetworkProxy(NetworkConnection connection,string root):IDisposable
{
 /// <summary>
 /// Redirects are not followed and the client keeps no cookies, so 3xx responses and Set-Cookie
 /// reach the browser unchanged. The callback replaces normal chain validation with a
 /// case-insensitive fingerprint match.
 /// </summary>
 readonly HttpClient client=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=false,ServerCertificateCustomValidationCallback=(_,certificate,_,_)=>certificate!=null&&certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).Equals(connection.Fingerprint,StringComparison.OrdinalIgnoreCase)}){Timeout=TimeSpan.FromMinutes(5)};
 /// <summary>
 /// The device and forwarding headers are removed from browser input, so only the values set in
 /// ForwardAsync reach the main till. Content-Length is also removed because the content object
 /// below supplies its own.
 /// </summary>
 static readonly HashSet<string> HopHeaders=new(StringComparer.OrdinalIgnoreCase){"Host","Connection","Keep-Alive","Transfer-Encoding","TE","Trailer","Upgrade","Proxy-Authorization","Proxy-Authenticate","Content-Length","X-Draredor-Desktop","X-Draredor-Device","X-Draredor-Device-Key","X-Draredor-Client-Port","Forwarded","X-Forwarded-For","X-Forwarded-Host","X-Forwarded-Proto"};
 public async Task ForwardAsync(HttpContext context)
 {
  // The pending task stays open for the whole forward and is disposed when the method ends,
  // including when it throws.
  await using var pending=new PendingDeviceTask(root,connection.Device);
  // The body is read fully into memory, so the outgoing content has a known length.
  using var body=new MemoryStream();await context.Request.Body.CopyToAsync(body);
  using var request=new HttpRequestMessage(new HttpMethod(context.Request.Method),connection.BaseUrl+context.Request.Path+context.Request.QueryString);
  request.Headers.TryAddWithoutValidation("X-Draredor-Desktop",connection.Tenant.ToString());
  request.Headers.TryAddWithoutValidation("X-Draredor-Device",connection.Device.ToString());
  request.Headers.TryAddWithoutValidation("X-Draredor-Device-Key",connection.Token);
  // The main till requires this port to be between 1 and 65535, and answers for this till's own
  // address (slug.localhost on the port this server listens on).
  request.Headers.TryAddWithoutValidation("X-Draredor-Client-Port",context.Connection.LocalPort.ToString());
  // TryAddWithoutValidation on request headers does not accept content headers such as
  // Content-Type, which is why the content type is set separately on the next lines.
  foreach(var header in context.Request.Headers)if(!HopHeaders.Contains(header.Key))request.Headers.TryAddWithoutValidation(header.Key,header.Value.ToArray());
  request.Content=new ByteArrayContent(body.ToArray());
  if(context.Request.ContentType!=null)request.Content.Headers.ContentType=MediaTypeHeaderValue.Parse(context.Request.ContentType);
  if(context.Request.Headers.ContainsKey("If-None-Match"))request.Headers.TryAddWithoutValidation("If-None-Match",context.Request.Headers["If-None-Match"].ToString());
  // Reading only the headers first lets the body stream through, and a browser disconnect cancels
  // the upstream call.
  using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,context.RequestAborted);
  // The status is copied unchanged, so 304 and redirect answers reach the browser as sent.
  context.Response.StatusCode=(int)response.StatusCode;
  if(response.Headers.ETag is not null)context.Response.Headers.ETag=response.Headers.ETag.ToString();
  if(response.Content.Headers.ContentDisposition is not null)context.Response.Headers.ContentDisposition=response.Content.Headers.ContentDisposition.ToString();
  if(response.Content.Headers.ContentType!=null)context.Response.ContentType=response.Content.Headers.ContentType.ToString();
  // Set-Cookie is passed on, so the sign-in and antiforgery cookies of the main till are kept by
  // this till's browser. ETag, Content-Type and Content-Disposition were already set above and must
  // not be overwritten here.
  var exclude=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Content-Type","Content-Length","Transfer-Encoding","Connection","Keep-Alive","Proxy-Authenticate","Proxy-Authorization","TE","Trailer","Upgrade","ETag","Content-Disposition"};
  // Response and content headers are merged. A key that appears in both takes the value written
  // last.
  foreach(var header in response.Headers.Concat(response.Content.Headers))if(!exclude.Contains(header.Key))context.Response.Headers[header.Key]=header.Value.ToArray();
  await using var source=await response.Content.ReadAsStreamAsync();await source.CopyToAsync(context.Response.Body,context.RequestAborted);
 }
 /// <summary>
 /// Disposing the client also releases the handler created with it.
 /// </summary>
 public void Dispose()=>client.Dispose();
}
