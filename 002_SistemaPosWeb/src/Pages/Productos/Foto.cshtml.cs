/*
 * Serves a product's stored photo from disk by product id. It returns 404 when the product, its
 * file name, the file or a known image extension is missing. Its headers stop content sniffing,
 * sandbox the response and allow private caching.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Productos;

public class FotoModel(PosDbContext db, ProductPhotoStorage photos) : PageModel
{
    public async Task<IActionResult> OnGetAsync(int id)
    {
        var product = await db.Products.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id);
        var path = photos.PathFor(product?.PhotoFileName);
        if (path is null || !System.IO.File.Exists(path)) return NotFound();
        // The match is case-sensitive, so only lowercase .jpg, .png and .webp files are served.
        var contentType = Path.GetExtension(path) switch { ".jpg" => "image/jpeg", ".png" => "image/png", ".webp" => "image/webp", _ => null };
        if (contentType is null) return NotFound();
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        // 86400 seconds is one day.
        Response.Headers["Cache-Control"] = "private, max-age=86400";
        Response.Headers["Content-Security-Policy"] = "default-src 'none'; sandbox";
        return new PhysicalFileResult(path, contentType);
    }
}
