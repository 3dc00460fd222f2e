/*
 * Lets a signed-in user edit the landing page, whose settings live in one row with Id 1. GET runs
 * LandingSchema.EnsureAsync, then loads the stored row into Current and into the form. POST trims
 * the text fields and validates them. It then creates or updates row 1, fixes up the colors,
 * stores any uploaded images under the web root and saves. Finally it redirects back with a toast.
 * An image that fails the checks raises InvalidOperationException, which the POST turns into a
 * form error.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Configuracion;

/// <summary>
/// The request limit is 8 MiB (8,388,608 bytes), while each image may be up to 6 MiB, so two images
/// of about 6 MiB each cannot go in one post.
/// </summary>
[Authorize]
[RequestSizeLimit(8 * 1024 * 1024)]
public sealed class LandingModel(PosDbContext db, IWebHostEnvironment environment) : PageModel
{
    [BindProperty]
    public InputModel Input { get; set; } = new();

    [BindProperty]
    public IFormFile? Logo { get; set; }

    [BindProperty]
    public IFormFile? HeroImage { get; set; }

    /// <summary>
    /// Current is the stored row for display; when no row exists yet it is a fresh LandingSettings
    /// with its own property defaults.
    /// </summary>
    public LandingSettings Current { get; private set; } = new();

    public async Task OnGetAsync()
    {
        await LandingSchema.EnsureAsync(db);
        await LoadAsync();
    }
    public async Task<IActionResult> OnPostAsync()
    {
        await LandingSchema.EnsureAsync(db);
        // Trimming turns a missing value into an empty string, so the fields assigned to the row
        // below are never null.
        Input.BrandName = Input.BrandName?.Trim() ?? "";
        Input.Eyebrow = Input.Eyebrow?.Trim() ?? "";
        Input.HeroTitle = Input.HeroTitle?.Trim() ?? "";
        Input.HeroEmphasis = Input.HeroEmphasis?.Trim() ?? "";
        Input.HeroDescription = Input.HeroDescription?.Trim() ?? "";
        // On validation failure, LoadAsync refreshes Current from the database before the page is
        // shown again with its errors.
        if (!ModelState.IsValid) { await LoadAsync(); return Page(); }

        var row = await db.LandingSettings.SingleOrDefaultAsync(x => x.Id == 1);
        // The first successful POST creates row 1, and later posts update it.
        if (row is null) { row = new LandingSettings { Id = 1 }; db.LandingSettings.Add(row); }
        row.BrandName = Input.BrandName;
        row.Eyebrow = Input.Eyebrow;
        row.HeroTitle = Input.HeroTitle;
        row.HeroEmphasis = Input.HeroEmphasis;
        row.HeroDescription = Input.HeroDescription;
        // The form regex already checks both colors, and NormalizeColor adds a second guard by
        // falling back to the built-in default color.
        row.AccentColor = NormalizeColor(Input.AccentColor, "#0d9f7e");
        row.InkColor = NormalizeColor(Input.InkColor, "#10263a");
        try
        {
            // Images are written to disk before SaveChangesAsync, and only a field that got a new
            // upload replaces its stored file name.
            if (Logo is not null) row.LogoFileName = await SaveImageAsync(Logo, "logo");
            if (HeroImage is not null) row.HeroImageFileName = await SaveImageAsync(HeroImage, "hero");
            // Each save stamps a new Version GUID and the UTC time of the change.
            row.Version = Guid.NewGuid();
            row.UpdatedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        catch (InvalidOperationException ex)
        {
            ModelState.AddModelError("", ex.Message);
            await LoadAsync();
            return Page();
        }
        TempData["ToastSuccess"] = "La landing se actualizó correctamente.";
        // Redirecting after a successful save means a browser refresh reloads the page instead of
        // posting again.
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        var row = await db.LandingSettings.AsNoTracking().SingleOrDefaultAsync(x => x.Id == 1);
        Current = row ?? new LandingSettings();
        Input = new InputModel
        {
            BrandName = Current.BrandName,
            Eyebrow = Current.Eyebrow,
            HeroTitle = Current.HeroTitle,
            HeroEmphasis = Current.HeroEmphasis,
            HeroDescription = Current.HeroDescription,
            AccentColor = Current.AccentColor,
            InkColor = Current.InkColor
        };
    }

    /// <summary>
    /// Accepts 1 to 6,291,456 bytes (6 × 1024 × 1024) and the extensions png, jpg, jpeg or webp,
    /// compared in lower case so "Logo.PNG" passes. The file gets a name made of the prefix, a
    /// 32-hex-digit GUID and that extension, for example "hero-&lt;guid&gt;.webp". Only the name is
    /// returned, for the caller to store.
    /// </summary>
    private async Task<string> SaveImageAsync(IFormFile file, string prefix)
    {
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (file.Length <= 0 || file.Length > 6_291_456 || extension is not (".png" or ".jpg" or ".jpeg" or ".webp"))
            throw new InvalidOperationException("La imagen debe ser PNG, JPG o WebP y no superar 6 MB.");

        var folder = Path.Combine(environment.WebRootPath, "uploads", "landing");
        Directory.CreateDirectory(folder);
        var fileName = $"{prefix}-{Guid.NewGuid():N}{extension}";
        await using var stream = System.IO.File.Create(Path.Combine(folder, fileName));
        await file.CopyToAsync(stream);
        return fileName;
    }

    /// <summary>
    /// Returns the trimmed value only if it is "#" plus six hex digits, keeping its case, so "
    /// #0D9F7E " gives "#0D9F7E", while "#fff" or null give the fallback.
    /// </summary>
    private static string NormalizeColor(string value, string fallback)
    {
        var color = (value ?? "").Trim();
        return Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$") ? color : fallback;
    }

    public sealed class InputModel
    {
        [Required, StringLength(80)] public string BrandName { get; set; } = "Draredor";
        [Required, StringLength(100)] public string Eyebrow { get; set; } = "TU NEGOCIO, EN ORDEN";
        [Required, StringLength(120)] public string HeroTitle { get; set; } = "Vende mejor.";
        [Required, StringLength(120)] public string HeroEmphasis { get; set; } = "Crece con claridad.";
        [Required, StringLength(400)] public string HeroDescription { get; set; } =
            "Draredor reúne ventas, inventario, caja y clientes en una sola plataforma.";
        [Required, RegularExpression("^#[0-9a-fA-F]{6}$", ErrorMessage = "Usa un color hexadecimal como #0d9f7e.")]
        public string AccentColor { get; set; } = "#0d9f7e";
        [Required, RegularExpression("^#[0-9a-fA-F]{6}$", ErrorMessage = "Usa un color hexadecimal como #10263a.")]
        public string InkColor { get; set; } = "#10263a";
    }
}
