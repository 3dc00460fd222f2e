using Microsoft.AspNetCore.Http;

namespace SistemaPos.Web.Data;

/// <summary>
/// Who and where an action comes from, for the action history that PosDbContext writes: the
/// current request, the program that serves it (web, desktop) and the device that sent it.
/// </summary>
public sealed class ActionAuditContext(IHttpContextAccessor accessor, string source)
{
    public HttpContext? Http => accessor.HttpContext;
    public string Source { get; } = source;
    /// <summary>The device header a desktop till sends, else the browser's user agent.</summary>
    public string Device => Http is null ? "" : Http.Request.Headers["X-Draredor-Device"].FirstOrDefault() ?? Http.Request.Headers.UserAgent.ToString();
}
