/*
 * Edits or creates a product through a bound form, including stock entries and an optional photo.
 * GET copies a product into Input, or leaves Input empty for a new product, and sends products
 * coded as services or add-ons to their own pages. POST reloads the product and validates the
 * input. It checks that the code is unique and that Version matches, then applies the changes and
 * stores any new photo. It adds an InventoryMovement for initial or added stock and saves. The
 * photo is written before SaveChangesAsync, so a failed save deletes the new file, and the old
 * file is deleted only after a successful save.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Productos;

/// <summary>
/// Limits the whole request and its multipart body to 8 MiB (8 × 1024 × 1024 bytes), which also
/// bounds the size of an uploaded photo.
/// </summary>
[RequestSizeLimit(8_388_608L)]
[RequestFormLimits(MultipartBodyLengthLimit = 8_388_608L)]
public class EditarModel : PageModel
{
    private readonly PosDbContext db; private readonly ProductPhotoStorage photos;
    /// <summary>
    /// Starts with the placeholder image and no categories, so the page can render before anything
    /// is loaded.
    /// </summary>
    public EditarModel(PosDbContext db, ProductPhotoStorage photos) { this.db = db; this.photos = photos; Input = new ProductInput(); ExistingPhotoUrl = "/images/products/producto.svg"; Categories = []; }
    [BindProperty] public ProductInput Input { get; set; } = null!;
    [BindProperty] public IFormFile? Photo { get; set; }
    /// <summary>
    /// Takes effect only when no new Photo is uploaded.
    /// </summary>
    [BindProperty] public bool RemovePhoto { get; set; }
    public bool HasExistingPhoto { get; set; }
    public string ExistingPhotoUrl { get; set; } = "";
    public List<Category> Categories { get; set; } = [];
    /// <summary>
    /// Keeps the product's current category even if it is inactive, so an existing product can
    /// still be saved with that category; any other inactive category is left out and fails
    /// validation later.
    /// </summary>
    private async Task LoadCategoriesAsync(int? current = null) => Categories = await db.Categories.AsNoTracking().Where(c => c.Active || c.Id == current).OrderBy(c => c.Name).ToListAsync();

    public virtual async Task<IActionResult> OnGetAsync(int? id)
    {
        if (id is not null)
        {
            var p = await db.Products.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id);
            if (p is null) return NotFound();
            // The prefix "SERVICIO-" is 9 characters, so "SERVICIO-12" redirects with editId 12; a
            // suffix that is not a number falls through to normal editing.
            if (p.Code.StartsWith("SERVICIO-", StringComparison.OrdinalIgnoreCase) && int.TryParse(p.Code[9..], out var serviceId)) return RedirectToPage("/Servicios/Servicios", new { editId = serviceId });
            if (p.Code.StartsWith("COMPLEMENTO-", StringComparison.OrdinalIgnoreCase) && int.TryParse(p.Code[12..], out var addOnId)) return RedirectToPage("/Servicios/Complementos", new { editId = addOnId });
            HasExistingPhoto = !string.IsNullOrEmpty(p.PhotoFileName);
            ExistingPhotoUrl = ProductArtwork.For(p);
            // Prices are stored in cents, so 12345 becomes 123.45.
            Input = new ProductInput { Id = p.Id, Version = p.Version, Code = p.Code, Name = p.Name, CategoryId = p.CategoryId, Price = p.PriceCents / 100m, Stock = p.Stock, Active = p.Active, TrackStock = p.TrackStock };
        }
        await LoadCategoriesAsync(Input.CategoryId);
        return Page();
    }

    public virtual async Task<IActionResult> OnPostAsync(string? next)
    {
        // Id 0 means a new product for the context's current tenant; otherwise the tracked entity
        // is loaded so changes can be saved.
        var product = Input.Id == 0
            ? new Product { TenantId = db.CurrentTenantId }
            : await db.Products.SingleOrDefaultAsync(p => p.Id == Input.Id);
        if (product is null) return NotFound();
        // Unlike GET, this blocks any code with either prefix, whatever follows it.
        if (product.Code.StartsWith("SERVICIO-", StringComparison.OrdinalIgnoreCase) || product.Code.StartsWith("COMPLEMENTO-", StringComparison.OrdinalIgnoreCase))
        {
            ModelState.AddModelError("", "Los servicios y complementos se editan desde el módulo Servicios.");
            return Page();
        }
        if (Input.Id != 0)
        {
            // Stock posted for an existing product is ignored and its validation error is cleared,
            // so stock changes only through AddStock.
            Input.Stock = product.Stock;
            ModelState.Remove($"{nameof(Input)}.{nameof(Input.Stock)}");
            if (Input.AddStock > 0 && !Input.TrackStock) ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.AddStock)}", "Activa el control de existencias para agregar unidades.");
            // Written as a subtraction so the sum is never computed: stock 999990 with AddStock 20
            // gives 999990 > 999980, which is an error.
            if (Input.AddStock > 0 && product.Stock > 1_000_000 - Input.AddStock) ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.AddStock)}", "El saldo final no puede superar 1.000.000 de unidades.");
        }
        else if (Input.AddStock != 0) ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.AddStock)}", "Indica las unidades en Existencias iniciales al crear el producto.");
        // Set before any early return so a redisplayed form shows the right photo and category
        // list.
        HasExistingPhoto = !string.IsNullOrEmpty(product.PhotoFileName);
        ExistingPhotoUrl = ProductArtwork.For(product);
        await LoadCategoriesAsync(product.CategoryId);
        // Only categories loaded above are accepted.
        var category = Categories.SingleOrDefault(c => c.Id == Input.CategoryId);
        if (category is null) ModelState.AddModelError($"{nameof(Input)}.{nameof(Input.CategoryId)}", "Selecciona una categoría activa de tu tienda.");
        // 10.005 rounds to 10.01 and is rejected, while 10.50 passes.
        if (Input.Price != decimal.Round(Input.Price, 2)) ModelState.AddModelError("", "El precio admite hasta dos decimales.");
        if (string.IsNullOrWhiteSpace(Input.Code) || string.IsNullOrWhiteSpace(Input.Name)) ModelState.AddModelError("", "Completa el nombre y el código.");
        // The checks above accumulate so the user sees every error at once.
        if (!ModelState.IsValid) return Page();
        // " abc-1 " is stored and compared as "ABC-1".
        var code = Input.Code.Trim().ToUpperInvariant();
        if (await db.Products.AnyAsync(p => p.Code == code && p.Id != Input.Id)) { ModelState.AddModelError("", "Ya hay un producto con ese código."); return Page(); }
        // The form carries the Version read when the page was loaded, and every save issues a new
        // one, so a mismatch means another save happened in between.
        if (Input.Id != 0 && product.Version != Input.Version) { ModelState.AddModelError("", "Otro proceso modificó el producto. Recarga la página."); return Page(); }
        product.Code = code;
        product.Name = Input.Name.Trim();
        // Never null here, because a missing category added an error and returned above.
        product.CategoryId = category!.Id;
        product.Category = category.Name;
        // At most 10,000,000 × 100 cents, and at most two decimals, so the multiplication is
        // exact; checked throws on overflow instead of wrapping.
        product.PriceCents = checked((long)(Input.Price * 100m));
        // A new product that does not track stock starts at 0 whatever Stock was posted.
        if (Input.Id == 0) product.Stock = Input.TrackStock ? Input.Stock : 0;
        else if (Input.AddStock > 0) product.Stock += Input.AddStock;
        product.TrackStock = Input.TrackStock;
        product.Active = Input.Active;
        product.Version = Guid.NewGuid();
        var oldPhoto = product.PhotoFileName;
        string? newPhoto = null;
        try
        {
            if (Photo is not null) newPhoto = await photos.SaveAsync(Photo);
        }
        catch (PhotoValidationException ex)
        {
            // The validation message is shown next to the photo field.
            ModelState.AddModelError(nameof(Photo), ex.Message);
            return Page();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ModelState.AddModelError(nameof(Photo), "No se pudo guardar la fotografía. Inténtalo de nuevo.");
            return Page();
        }
        // A new photo wins; otherwise RemovePhoto clears the photo; otherwise the old file name is
        // kept.
        product.PhotoFileName = newPhoto ?? (RemovePhoto ? null : oldPhoto);
        if (Input.Id == 0) db.Products.Add(product);
        // For initial stock, QuantityDelta and StockAfter are the same value.
        if (Input.Id == 0 && product.TrackStock && product.Stock > 0) db.InventoryMovements.Add(new InventoryMovement { TenantId = db.CurrentTenantId, Product = product, ProductName = product.Name, ProductCode = product.Code, Kind = "Inicial", QuantityDelta = product.Stock, StockAfter = product.Stock, Note = "Existencias iniciales al crear el producto", Actor = User.Identity?.Name ?? "Sistema" });
        // A blank note is replaced with the default text, and StockAfter is the stock after the
        // addition.
        if (Input.Id != 0 && Input.AddStock > 0) db.InventoryMovements.Add(new InventoryMovement { TenantId = db.CurrentTenantId, Product = product, ProductName = product.Name, ProductCode = product.Code, Kind = "Entrada", QuantityDelta = Input.AddStock, StockAfter = product.Stock, Note = string.IsNullOrWhiteSpace(Input.StockNote) ? "Entrada desde la ficha del producto" : Input.StockNote.Trim(), Actor = User.Identity?.Name ?? "Sistema" });
        // The product and its movement go to the database in a single SaveChangesAsync call; on
        // failure the new file is deleted and the old one stays referenced.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateConcurrencyException) { photos.TryDelete(newPhoto); ModelState.AddModelError("", "El inventario cambió. Recarga la página antes de guardar."); return Page(); }
        catch (DbUpdateException) { photos.TryDelete(newPhoto); ModelState.AddModelError("", "No se pudo guardar. Revisa el código y la categoría."); return Page(); }
        // Runs only after a successful save, and only when the photo was replaced or removed.
        if (oldPhoto != product.PhotoFileName) photos.TryDelete(oldPhoto);
        // TempData keeps the message across the redirect.
        TempData["ProductSaved"] = Input.Id == 0
            ? "Producto creado correctamente."
            : Input.AddStock > 0 ? $"Producto actualizado. Se agregaron {Input.AddStock} unidades al inventario. Saldo: {product.Stock}." : "Producto actualizado correctamente.";
        // "new" is honored only when creating, to open another empty form.
        return next == "new" && Input.Id == 0 ? RedirectToPage("Crear") : RedirectToPage("/Inventario/Index");
    }

    /// <summary>
    /// Id 0 marks a new product. Stock is used only on creation and AddStock only on edits.
    /// </summary>
    public sealed class ProductInput
    {
        public int Id { get; set; }
        public Guid Version { get; set; }
        [Required, StringLength(60)] public string Code { get; set; } = "";
        [Required, StringLength(120)] public string Name { get; set; } = "";
        [Required(ErrorMessage = "Selecciona una categoría."), Range(1, int.MaxValue)] public int? CategoryId { get; set; }
        /// <summary>
        /// Invariant parsing reads the limits with a dot as the decimal separator whatever the
        /// server culture.
        /// </summary>
        [Range(typeof(decimal), "0.01", "10000000", ParseLimitsInInvariantCulture = true, ErrorMessage = "El precio debe estar entre 0,01 y 10.000.000 COP.")] public decimal Price { get; set; }
        [Range(0, 1_000_000)] public int Stock { get; set; }
        [Range(0, 1_000_000, ErrorMessage = "La entrada debe estar entre 0 y 1.000.000 de unidades.")] public int AddStock { get; set; }
        [StringLength(250)] public string StockNote { get; set; } = "Entrada desde la ficha del producto";
        public bool Active { get; set; } = true;
        public bool TrackStock { get; set; } = true;
    }
}
