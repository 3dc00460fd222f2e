/*
 * Supplies the error page with an identifier for the failing request; the page shows it only when
 * one was found.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SistemaPos.Web.Pages;

[ResponseCache(Location = ResponseCacheLocation.None, NoStore = true, Duration = 0)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    /// <summary>
    /// Prefers the ambient tracing activity's id and falls back to the connection's per-request
    /// trace identifier.
    /// </summary>
    public void OnGet() =>
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
}
