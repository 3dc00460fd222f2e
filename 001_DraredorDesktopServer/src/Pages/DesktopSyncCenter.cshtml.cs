/*
 * Reads the sync state of the local businesses from SyncCenter for the page and as JSON for
 * polling, and retries one business by id. The retry's returned text becomes the notice shown
 * after the redirect.
 */
#pragma warning disable CA1005
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Draredor.Desktop.Server.Sync;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopSyncCenterModel(SyncCenter center) : PageModel
{
    public List<BusinessSync> Businesses { get; private set; } = [];
    [TempData] public string? Notice { get; set; }

    public async Task OnGetAsync() => Businesses = await center.ReadAsync(Request);

    public async Task<IActionResult> OnGetStatusAsync()
    {
        var businesses = await center.ReadAsync(Request);
        return new JsonResult(businesses);
    }

    public async Task<IActionResult> OnPostRetryAsync(Guid id)
    {
        Notice = await center.RetryAsync(id);
        return RedirectToPage();
    }
}
