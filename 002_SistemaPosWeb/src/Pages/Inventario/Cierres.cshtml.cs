/*
 * Runs a physical inventory closure. The GET lists active stock-tracked products, with count
 * fields prefilled from current stock, and summarises recent closures. The POST overwrites each
 * product's stock with its submitted count inside one transaction. Each adjustment is logged as an
 * InventoryMovement whose note starts with a generated closure reference, and LoadAsync groups
 * movements by that prefix to rebuild the closure list. A failed check rolls back and redisplays
 * the page, while success commits and redirects with a TempData message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Inventario;

public class CierresModel : PageModel
{
    private readonly PosDbContext db;
    public CierresModel(PosDbContext db)
    {
        this.db = db;
        Products = [];
        RecentClosures = [];
        Counts = [];
    }

    public List<Product> Products { get; private set; }
    public List<ClosureSummary> RecentClosures { get; private set; }
    /// <summary>
    /// Posted counts keyed by product Id; LoadAsync only fills keys that are absent, so values the
    /// user typed survive a redisplay.
    /// </summary>
    [BindProperty] public Dictionary<int, int> Counts { get; set; }
    [BindProperty] public string? Note { get; set; }
    [TempData] public string? Success { get; set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var products = await db.Products
            .Where(p => p.Active && p.TrackStock)
            .OrderBy(p => p.Name)
            .ToListAsync();

        if (products.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "No hay productos con control de existencias para cerrar.");
            await LoadAsync();
            return Page();
        }

        var note = string.IsNullOrWhiteSpace(Note) ? "Conteo físico" : Note.Trim();
        if (note.Length > 180) ModelState.AddModelError("Note", "La nota no puede superar 180 caracteres.");
        // Reference format is CI-yyyyMMdd-HHmmss-NNN in UTC, where NNN runs from 100 to 998
        // because the upper bound of Next is exclusive.
        var closureId = $"CI-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Random.Shared.Next(100, 999)}";

        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        await using var tx = await db.Database.BeginTransactionAsync();
        foreach (var product in products)
        {
            // Every product needs a count from 0 to 1,000,000; one missing or out-of-range entry
            // rolls back the whole closure before anything is saved.
            if (!Counts.TryGetValue(product.Id, out var physicalStock) || physicalStock < 0 || physicalStock > 1_000_000)
            {
                ModelState.AddModelError(string.Empty, $"Indica una existencia válida para {product.Name}.");
                await tx.RollbackAsync();
                await LoadAsync();
                return Page();
            }

            var oldStock = product.Stock;
            // For example, stock 12 counted as 9 gives a delta of -3 and StockAfter 9; an
            // unchanged product still gets a zero-delta movement.
            var delta = physicalStock - oldStock;
            product.Stock = physicalStock;
            product.Version = Guid.NewGuid();
            db.InventoryMovements.Add(new InventoryMovement
            {
                TenantId = db.CurrentTenantId,
                Product = product,
                ProductName = product.Name,
                ProductCode = product.Code,
                Kind = "Cierre inventario",
                QuantityDelta = delta,
                StockAfter = physicalStock,
                Note = $"{closureId} · {note}",
                Actor = User.Identity?.Name ?? "Sistema"
            });
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        Success = $"Cierre {closureId} registrado. Se ajustaron {products.Count} productos.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        Products = await db.Products.AsNoTracking()
            .Where(p => p.Active && p.TrackStock)
            .OrderBy(p => p.Name)
            .ToListAsync();
        // AsEnumerable moves the grouping into memory, and rows arrive newest first, so the first
        // ten groups are the ten latest closures and First().Actor comes from each one's newest
        // row.
        var closures = db.InventoryMovements.AsNoTracking()
            .Where(m => m.Kind == "Cierre inventario")
            .OrderByDescending(m => m.CreatedUtc)
            .Select(m => new { m.CreatedUtc, m.Note, m.Actor })
            .AsEnumerable();
        RecentClosures = closures
            .GroupBy(x => x.Note.Split(" · ")[0])
            .Take(10)
            .Select(g => new ClosureSummary(g.Key, g.Max(x => x.CreatedUtc), g.First().Actor, g.Count(), g.Sum(x => x.Note.Contains("·") ? 1 : 0)))
            .ToList();
        foreach (var product in Products)
            Counts.TryAdd(product.Id, product.Stock);
    }

    public sealed record ClosureSummary(string Reference, DateTime CreatedUtc, string Actor, int Products, int Adjustments);
}
