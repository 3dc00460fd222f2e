/*
 * Starts a business import with the submitted store identifier and credentials, and reports its
 * progress. The form post hands the work to BusinessImport.Start and redirects. The page then
 * reads importer.Progress, and OnGetStatus returns the same state as JSON.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Draredor.Desktop.Server.Sync;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopImportModel : PageModel
{
    private readonly BusinessImport importer;
    private readonly StoreAddress address;

    public DesktopImportModel(BusinessImport importer, StoreAddress address)
    {
        this.importer = importer;
        this.address = address;
        Slug = "";
        Username = "";
        Password = "";
    }

    [BindProperty, Required, StringLength(60)] public string Slug { get; set; }
    [BindProperty, Required, StringLength(80)] public string Username { get; set; }
    [BindProperty, Required, StringLength(1024)] public string Password { get; set; }
    [BindProperty] public bool Synchronize { get; set; }
    public ImportProgress Progress => importer.Progress;
    /// <summary>
    /// Null until progress reports a slug. With a login token it links to DesktopImportLogin
    /// carrying the escaped token; otherwise it links to the store's normal login page.
    /// </summary>
    public string? OpenUrl => Progress.Slug is not { } slug ? null
        : importer.LoginToken is null ? address.Url(Request, slug, "/Account/Login")
        : address.Url(Request, slug, "/DesktopImportLogin") + "?token=" + Uri.EscapeDataString(importer.LoginToken);
    public IActionResult OnGet()
        => Progress.Completed && importer.LoginToken is not null ? Redirect(OpenUrl!) : Page();

    public IActionResult OnGetStatus() => new JsonResult(new
    {
        progress = Progress.Busy,
        message = Progress.Message,
        Progress.Completed,
        autoOpen = importer.LoginToken is not null,
        openUrl = OpenUrl
    });

    public IActionResult OnPost()
    {
        // A posted " MiTienda " becomes "mitienda" before the slug check.
        Slug = (Slug ?? "").Trim().ToLowerInvariant();
        if (!StoreAddress.IsValidSlug(Slug))
            ModelState.AddModelError(nameof(Slug), "Escribe el identificador del negocio, por ejemplo: mitienda.");
        if (!ModelState.IsValid)
        {
            // Clearing the password and its model-state entry keeps the re-rendered form from
            // showing what was typed.
            Password = "";
            ModelState.Remove(nameof(Password));
            return Page();
        }
        importer.Start(Slug, Username.Trim(), Password, Synchronize);
        return RedirectToPage();
    }
}
