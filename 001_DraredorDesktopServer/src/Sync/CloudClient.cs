/*
 * Talks to the cloud sync service over the named HTTP client "desktop-sync", signing each request
 * with the device secret as a bearer token. JSON GET and POST calls turn any non-success reply
 * into a CloudReplyException. That exception maps the reply's problem code or status to a user
 * message. Photo upload and download move vault files keyed by name with a SHA-256 value.
 * SyncAsync combines uploading the batch's photos, posting the batch and fetching the photos from
 * the answer.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Draredor.Sync;

namespace Draredor.Desktop.Server.Sync;

/// <summary>
/// A body over 200,000 characters is not used as the exception message.
/// </summary>
public sealed class CloudReplyException(HttpStatusCode code, string body)
    : Exception(body.Length > 200_000 ? "El servicio respondió con un tamaño inesperado." : body)
{
    public HttpStatusCode Code => code;
    public string Body => body;
    public int StatusCode => (int)code;
    public string? ProblemCode
    {
        get
        {
            // Bodies over 64 KiB, bodies that are not JSON objects, and a missing or non-string
            // "code" all give null. The body is parsed again on each read.
            if (Body.Length > 64 * 1024) return null;
            try
            {
                using var document = JsonDocument.Parse(Body);
                return document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() : null;
            }
            catch (JsonException) { return null; }
        }
    }
    /// <summary>
    /// Known problem codes come first; otherwise the status picks the message: 401 and 403 share
    /// one text, 409 has its own, and everything else gets a generic retry text.
    /// </summary>
    public string UserMessage => ProblemCode switch
    {
        "schema_mismatch" => "La sincronización no está disponible por el momento. Tus cambios están guardados y puedes seguir trabajando. Si el problema continúa, contacta a soporte.",
        "slug_taken" => "El identificador del negocio ya existe en la web. Revisa el negocio vinculado antes de continuar.",
        "already_linked" => "El negocio está vinculado a otra instalación. Revisa la vinculación; tus datos locales se conservan.",
        "incomplete_business" => "La información del negocio está incompleta en el servidor. Revisa su configuración antes de sincronizar.",
        _ => Code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? "El servicio no autorizó esta instalación. Revisa la vinculación del negocio."
            : Code is HttpStatusCode.Conflict
                ? "Hay información de tu negocio que necesita revisión antes de sincronizar. Tus cambios están guardados. Abre el Centro de sincronización para revisar el estado."
                : "No pudimos completar la sincronización. Tus cambios están guardados. Inténtalo nuevamente más tarde.",
    };
}

public sealed class CloudClient(IHttpClientFactory clients, DeviceIdentity identity)
{
    public async Task<T> GetAsync<T>(SyncSettings settings, string path, CancellationToken token)
    {
        using var request = Create(settings, HttpMethod.Get, path);
        using var response = await clients.CreateClient("desktop-sync").SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        // The full body is read before the status is checked, so the exception carries the
        // server's reply.
        if (!response.IsSuccessStatusCode) throw new CloudReplyException(response.StatusCode, text);
        return SyncJson.Read<T>(text);
    }

    public async Task<T> PostAsync<T>(SyncSettings settings, string path, object body, CancellationToken token)
    {
        using var request = Create(settings, HttpMethod.Post, path);
        // The body is serialized with SyncJson, the same serializer used to read replies.
        request.Content = new StringContent(SyncJson.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await clients.CreateClient("desktop-sync").SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, token);
        var text = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode) throw new CloudReplyException(response.StatusCode, text);
        return SyncJson.Read<T>(text);
    }

    /// <summary>
    /// Enrolment names no settings: it goes to the default endpoint, as an import does. Login and
    /// password, when given, are the owner's, for the cloud to check.
    /// </summary>
    public Task<EnrollmentResult> RegisterAsync(Enrollment enrollment, string? login, string? password, CancellationToken token) =>
        PostAsync<EnrollmentResult>(new SyncSettings(), $"business/{enrollment.Business:D}/enroll",
            new { enrollment, login, password }, token);

    /// <summary>
    /// The batch's photos go first and the answer's photos come into the vault after it, because
    /// applying the rows publishes their photos from the vault.
    /// </summary>
    public async Task<SyncResponse> SyncAsync(SyncSettings settings, SyncRequest request, string dataRoot, CancellationToken network)
    {
        var vault = new PhotoVault(dataRoot, request.Business);
        await UploadAsync(settings, request.Business, vault,
            await vault.ManifestAsync(request.Changes.Select(change => change.Row), network), network);
        var response = await PostAsync<SyncResponse>(settings, $"business/{request.Business:D}/sync", request, network);
        await DownloadAsync(settings, request.Business, vault, response.Photos, network);
        return response;
    }

    /// <summary>
    /// The path is joined to the settings endpoint with one slash, so it must not start with a
    /// slash.
    /// </summary>
    private HttpRequestMessage Create(SyncSettings settings, HttpMethod method, string path) => new(method,
        settings.Endpoint + "/" + path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", identity.Secret) } };

    public async Task UploadAsync(SyncSettings settings, Guid business, PhotoVault vault,
        Dictionary<string, string> photos, CancellationToken token)
    {
        // Each key is a photo name and each value is the hash sent in the X-Content-SHA256 header.
        foreach (var photo in photos)
        {
            using var request = Create(settings, HttpMethod.Put,
                $"business/{business:D}/photos/{PhotoVault.Validate(photo.Key)}");
            request.Headers.Add("X-Content-SHA256", photo.Value);
            // The file stream belongs to the request content and is disposed together with the
            // request.
            request.Content = new StreamContent(File.OpenRead(vault.Vault(photo.Key)));
            using var response = await clients.CreateClient("desktop-sync").SendAsync(request, token);
            // The first failed upload stops the loop, and later photos are not sent.
            if (!response.IsSuccessStatusCode) throw new CloudReplyException(response.StatusCode,
                await response.Content.ReadAsStringAsync(token));
        }
    }

    public async Task DownloadAsync(SyncSettings settings, Guid business, PhotoVault vault,
        Dictionary<string, string> photos, CancellationToken token)
    {
        foreach (var photo in photos)
        {
            // A local file is kept when its uppercase hex SHA-256 matches the expected value
            // exactly. This comparison is case-sensitive.
            if (File.Exists(vault.Vault(photo.Key)))
            {
                await using var existing = File.OpenRead(vault.Vault(photo.Key));
                if (Convert.ToHexString(await SHA256.HashDataAsync(existing, token)) == photo.Value) continue;
            }
            using var request = Create(settings, HttpMethod.Get,
                $"business/{business:D}/photos/{PhotoVault.Validate(photo.Key)}");
            using var response = await clients.CreateClient("desktop-sync").SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode) throw new CloudReplyException(response.StatusCode,
                await response.Content.ReadAsStringAsync(token));
            await using var input = await response.Content.ReadAsStreamAsync(token);
            // The expected hash is passed to PutAsync together with the streamed body.
            await vault.PutAsync(photo.Key, input, photo.Value, token);
        }
    }
}
