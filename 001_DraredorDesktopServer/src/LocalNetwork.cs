/*
 * Serves the host side of the local network. It creates a self-signed TLS certificate once under
 * the root folder and reloads it from then on. It lists the IPv4 addresses other devices could use
 * to reach this machine. It checks the device headers on incoming requests against
 * NetworkHostSettings and rewrites accepted requests to look like local calls for that device's
 * tenant. It also limits which paths networked clients may reach.
 */
using System.Net.NetworkInformation; using System.Net.Sockets; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using Microsoft.AspNetCore.Http; using Microsoft.AspNetCore.Mvc; using Draredor.Desktop.Network;
namespace Draredor.Desktop.Server;
public static class LocalNetwork
{
 public static string CertificateFile(string root)=>Path.Combine(root,"Network","host.pfx");
 public static X509Certificate2 Certificate(string root)
 {
  var file=CertificateFile(root);
  // The certificate is only generated when the file is missing, so an existing host.pfx is reused
  // as it stands. Validity starts one day in the past and runs five years.
  if(!File.Exists(file)){Directory.CreateDirectory(Path.GetDirectoryName(file)!);using var rsa=RSA.Create(2048);
   var request=new CertificateRequest("CN=Draredor Caja Principal",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
   // The extensions mark it as a non-CA end-entity certificate whose key can sign and encipher,
   // the usages a TLS server key needs.
   request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
   request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
   using var certificate=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),DateTimeOffset.UtcNow.AddYears(5));File.WriteAllBytes(file,certificate.Export(X509ContentType.Pfx));}
  // A null password matches the export above, which sets no password.
  return X509CertificateLoader.LoadPkcs12FromFile(file,null,X509KeyStorageFlags.DefaultKeySet);
 }
 /// <summary>
 /// Only up, non-loopback, IPv4 unicast addresses are kept. Each candidate is put into a
 /// NetworkConnection whose other fields have the right shape (64-character token and fingerprint),
 /// so NetworkConnection.Valid decides whether the address itself is acceptable.
 /// </summary>
 public static List<string> Addresses()=>NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up && n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Select(n=>n.Address).Where(ip=>ip.AddressFamily==AddressFamily.InterNetwork).Select(ip=>ip.ToString()).Where(ip=>new NetworkConnection{Host=ip,Device=Guid.NewGuid(),Slug="test",Token=new string('A',64),Fingerprint=new string('A',64)}.Valid()).Distinct().ToList();
 public static bool Authenticate(HttpContext context,string root)
 {
  // Every check below returns false instead of throwing, so a rejected request is just reported as
  // not authenticated.
  var c=NetworkHostSettings.Load(root);if(!c.Enabled)return false;
  if(!Guid.TryParse(context.Request.Headers["X-Draredor-Device"],out Guid id))return false;
  string token=context.Request.Headers["X-Draredor-Device-Key"].ToString();
  if(token.Length!=64)return false;
  NetworkDevice? device=c.Devices.SingleOrDefault(d=>d.Id==id && !d.Revoked);
  if(device==null)return false;
  // Only the hash of the presented token is compared to the stored hash, in fixed time, so
  // comparison time does not reveal how many leading characters match.
  if(!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(device.TokenHash),System.Text.Encoding.ASCII.GetBytes(NetworkConnection.Hash(token))))return false;
  if(!int.TryParse(context.Request.Headers["X-Draredor-Client-Port"],out int clientPort) || clientPort<1 || clientPort>65535)return false;
  // The main till answers as if the client till had called its own slug.localhost address over
  // plain HTTP on the port it reported.
  context.Request.Host=new HostString(device.Slug+".localhost",clientPort);
  context.Request.Scheme="http";
  context.Items["desktop-network-client"]=true;
  context.Items["desktop-network-tenant"]=device.Tenant;
  context.Items["AuditDevice"]=device.Name;
  return true;
 }
 /// <summary>
 /// The /desktop segment and any path starting with /Desktop are refused, except exactly
 /// /DesktopAccess. For example, /desktop/x gives false, /DesktopSettings gives false,
 /// /DesktopAccess gives true and /Sales gives true.
 /// </summary>
 public static bool Allowed(PathString path)=>!path.StartsWithSegments("/desktop",StringComparison.OrdinalIgnoreCase) && (!path.Value!.StartsWith("/Desktop",StringComparison.OrdinalIgnoreCase)||path.Equals("/DesktopAccess",StringComparison.OrdinalIgnoreCase));
}
