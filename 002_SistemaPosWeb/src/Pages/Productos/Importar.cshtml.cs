/*
 * Imports products from an uploaded Excel or CSV file for the current tenant and offers a blank
 * template for download. The file is read into string rows, the header row is normalized and
 * checked for required columns, and each later row is validated against existing product codes and
 * tenant categories. Unknown categories are created and inactive ones reactivated along the way.
 * Any row error aborts the whole import. Otherwise categories, products and initial inventory
 * movements are saved in one transaction before redirecting to inventory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Productos;

/// <summary>
/// The framework rejects bodies over 8 MB before the handler runs, and the handler checks the file
/// length again.
/// </summary>
[RequestSizeLimit(8 * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 8 * 1024 * 1024)]
public class ImportarModel(PosDbContext db) : PageModel
{
    [BindProperty]
    public IFormFile? File { get; set; }
    public List<string> Errors { get; private set; } = [];
    public int ImportedCount { get; private set; }

    /// <summary>
    /// Handles the template download request by streaming the generated workbook with its
    /// spreadsheet content type.
    /// </summary>
    public IActionResult OnGetPlantilla() => base.File(ProductExcelService.CreateTemplate(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "plantilla-productos.xlsx");

    public async Task<IActionResult> OnPostAsync()
    {
        if (File == null || File.Length == 0) { Errors.Add("Selecciona un archivo Excel (.xlsx) o CSV."); return Page(); }
        if (File.Length > 8 * 1024 * 1024) { Errors.Add("El archivo no puede superar 8 MB."); return Page(); }
        IReadOnlyList<string[]> rows;
        try { await using var stream = File.OpenReadStream(); rows = await ProductExcelService.ReadAsync(stream, File.FileName); }
        catch { Errors.Add("No se pudo leer el archivo. Descarga la plantilla y respeta sus columnas."); return Page(); }
        // Row 0 is the header, so at least one more row is needed before any product can be
        // imported.
        if (rows.Count < 2) { Errors.Add("El archivo debe tener encabezados y al menos un producto."); return Page(); }
        var headers = rows[0].Select(ProductExcelService.NormalizeHeader).ToArray();
        var required = new[] { "CODIGO", "NOMBRE", "CATEGORIA", "PRECIO" };
        var missing = required.Where(r => !headers.Contains(r)).ToList();
        if (missing.Count > 0) { Errors.Add("Faltan columnas obligatorias: " + string.Join(", ", missing) + "."); return Page(); }
        // Maps each normalized header to its column position; if a header repeats, the first
        // column wins.
        var index = headers.Select((name, position) => (name, position)).GroupBy(x => x.name).ToDictionary(g => g.Key, g => g.First().position);
        // Query filters are bypassed with an explicit tenant check so inactive categories are
        // loaded too and can be matched and reactivated below instead of duplicated.
        var categories = await db.Categories.IgnoreQueryFilters().Where(c => c.TenantId == db.CurrentTenantId).ToListAsync();
        var categoryMap = categories.ToDictionary(c => ProductExcelService.NormalizeHeader(c.Name), c => c);
        var newCategories = new List<Category>();
        var existingCodes = await db.Products.AsNoTracking().Select(p => p.Code).ToListAsync();
        // Holds existing codes and every accepted file code, both upper-cased, so a code repeated
        // inside the file is rejected just like one already stored.
        var seenCodes = existingCodes.Select(c => c.ToUpperInvariant()).ToHashSet();
        var products = new List<Product>();
        for (var i = 1; i < rows.Count; i++)
        {
            // An absent column or a row shorter than the header yields an empty string rather than
            // an exception.
            string Value(string name) => index.TryGetValue(name, out var pos) && pos < rows[i].Length ? rows[i][pos].Trim() : "";
            var code = Value("CODIGO").ToUpperInvariant();
            var name = Value("NOMBRE");
            var categoryName = Value("CATEGORIA");
            var rowErrors = new List<string>();
            if (string.IsNullOrWhiteSpace(code)) rowErrors.Add("código vacío");
            else if (!seenCodes.Add(code)) rowErrors.Add("código repetido o ya existente");
            if (string.IsNullOrWhiteSpace(name)) rowErrors.Add("nombre vacío");
            Category? category = null;
            if (string.IsNullOrWhiteSpace(categoryName)) rowErrors.Add("categoría vacía");
            else if (!categoryMap.TryGetValue(ProductExcelService.NormalizeHeader(categoryName), out category))
            {
                // Registered in the map so later rows naming the same category reuse this
                // instance.
                category = new Category { TenantId = db.CurrentTenantId, Name = categoryName, NormalizedName = ProductExcelService.NormalizeHeader(categoryName), Active = true, Version = System.Guid.NewGuid() };
                categoryMap[category.NormalizedName] = category;
                newCategories.Add(category);
            }
            else if (!category.Active) { category.Active = true; category.Version = System.Guid.NewGuid(); }
            // Price must be positive, at most 10,000,000 and have no more than two decimals: 12.34
            // passes and becomes 1234 cents, while 12.345 is rejected.
            if (!ProductExcelService.TryParseDecimal(Value("PRECIO"), out var price) || price <= 0 || price > 10_000_000 || price != decimal.Round(price, 2)) rowErrors.Add("precio inválido");
            // Text that does not parse leaves stock at 0 without an error.
            int.TryParse(Value("EXISTENCIAS"), out var stock);
            if (stock < 0 || stock > 1_000_000) rowErrors.Add("existencias inválidas");
            // Reported as i + 1 because the header is spreadsheet row 1, so rows[1] shows as "Fila
            // 2".
            if (rowErrors.Count > 0) Errors.Add($"Fila {i + 1}: {string.Join("; ", rowErrors)}.");
            else products.Add(new Product
            {
                TenantId = db.CurrentTenantId,
                Code = code,
                Name = name,
                CategoryId = category!.Id,
                CategoryRecord = category,
                Category = category.Name,
                PriceCents = (long)(price * 100),
                Stock = ProductExcelService.TryParseBool(Value("CONTROLINVENTARIO"), true) ? stock : 0,
                TrackStock = ProductExcelService.TryParseBool(Value("CONTROLINVENTARIO"), true),
                Active = ProductExcelService.TryParseBool(Value("ACTIVO"), true),
                Version = System.Guid.NewGuid()
            });
        }
        // Errors stop the import before anything is written, so a file is stored completely or not
        // at all.
        if (Errors.Count > 0) return Page();
        await using var transaction = await db.Database.BeginTransactionAsync();
        if (newCategories.Count > 0)
        {
            db.Categories.AddRange(newCategories);
            // Saving the new categories first gives them their keys, which the loop below copies
            // onto the products.
            await db.SaveChangesAsync();
        }
        foreach (var product in products)
        {
            if (product.CategoryRecord != null)
                product.CategoryId = product.CategoryRecord.Id;
        }
        db.Products.AddRange(products);
        // Only stock-tracked products with positive stock get an opening inventory movement.
        foreach (var product in products.Where(p => p.TrackStock && p.Stock > 0))
            db.InventoryMovements.Add(new InventoryMovement { TenantId = db.CurrentTenantId, Product = product, ProductName = product.Name, ProductCode = product.Code, Kind = "Importación", QuantityDelta = product.Stock, StockAfter = product.Stock, Note = "Existencias iniciales importadas desde Excel", Actor = User.Identity?.Name ?? "Sistema" });
        await db.SaveChangesAsync();
        // Without this commit, disposing the transaction discards both saves.
        await transaction.CommitAsync();
        TempData["ProductSaved"] = $"Se importaron {products.Count} productos correctamente.";
        return RedirectToPage("/Inventario/Index");
    }
}
