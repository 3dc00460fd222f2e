// STAND-IN for the maker's release feed and installer download, on loopback. It serves
// the release description at /release.json (version, notes, the installer's address and its
// SHA-256) and the installer file at /installer, read on each request. The shell reads the feed's
// address from the DRAREDOR_UPDATES_URL setting. Program.cs runs it on its own; the shell's tests
// host it in their process.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Draredor.Stubs;

public sealed class UpdateFeed : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string version, notes, installer, sha256;

    public UpdateFeed(int port, string version, string notes, string installer)
    {
        (this.version, this.notes, this.installer) = (version, notes.Replace("\\", "\\\\").Replace("\"", "\\\""), installer);
        using (var sha = SHA256.Create()) using (var file = File.OpenRead(installer))
            sha256 = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        Address = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The value for DRAREDOR_UPDATES_URL.</summary>
    public string Feed => Address + "release.json";
    public string Address { get; }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = context.Response;
            byte[] body;
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/release.json":
                    body = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"notes\":\"{notes}\",\"installer\":\"{Address}installer\",\"sha256\":\"{sha256}\"}}");
                    response.ContentType = "application/json";
                    break;
                case "/installer":
                    body = File.ReadAllBytes(installer);
                    response.ContentType = "application/octet-stream";
                    break;
                default:
                    response.StatusCode = 404;
                    continue;
            }
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body, 0, body.Length);
        }
    }

    public void Dispose() => listener.Close();
}
