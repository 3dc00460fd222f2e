/*
 * Reuses the product edit page for creation: GET always shows an empty form, and POST forces Id to
 * 0 and Version to empty so the base handler inserts a new product.
 */
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Productos;

public class CrearModel(PosDbContext db, ProductPhotoStorage photos) : EditarModel(db, photos)
{
    public override Task<Microsoft.AspNetCore.Mvc.IActionResult> OnGetAsync(int? id) => base.OnGetAsync(null);
    public override Task<Microsoft.AspNetCore.Mvc.IActionResult> OnPostAsync(string? next)
    {
        Input.Id = 0;
        Input.Version = Guid.Empty;
        return base.OnPostAsync(next);
    }
}
