/*
 * Builds a services-desk sale for a services tenant and parks it as a held sale, so it can be
 * charged later from the POS. Both handlers first run LoadAsync, which syncs product rows with the
 * active services and add-ons and fills the lists the page shows. The post handler checks the
 * chosen chair and professional against those lists and checks the cart against CatalogProducts.
 * It then merges the cart lines, saves one HeldSale and redirects back to this page.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed partial class VentaModel : PageModel
{
    private readonly PosDbContext db;
    private readonly TenantContext tenant;

    public VentaModel(PosDbContext db, TenantContext tenant)
    {
        this.db = db;
        this.tenant = tenant;
    }

    public List<RestaurantTable> Chairs { get; private set; } = [];
    public List<Customer> Customers { get; private set; } = [];
    public List<EmployeeProfile> Professionals { get; private set; } = [];
    public List<ServiceOffering> Services { get; private set; } = [];
    public List<ServiceComplement> Complements { get; private set; } = [];
    public List<Product> Products { get; private set; } = [];
    /// <summary>
    /// Keyed by product code, ignoring case; LoadAsync fills it with TryAdd, so if two products
    /// share a code, the first by name is kept.
    /// </summary>
    public Dictionary<string, Product> CatalogProducts { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    [BindProperty] public int? ChairId { get; set; }
    [BindProperty] public int? CustomerId { get; set; }
    [BindProperty] public int? ProfessionalId { get; set; }
    [BindProperty] public string CartJson { get; set; } = "[]";

    public async Task<IActionResult> OnGetAsync(int? appointmentId)
    {
        if (!tenant.IsServices) return NotFound();
        // Any positive appointment id sends the request to /Index with that id instead of
        // rendering this page.
        if (appointmentId is > 0) return RedirectToPage("/Index", new { appointmentId });
        await LoadAsync();
        // Only when no customer was bound does this preselect the active customer whose Document
        // is "222222"; if there is none, CustomerId stays null.
        CustomerId ??= Customers.FirstOrDefault(x => x.Document == "222222")?.Id;
        return Page();
    }

    public async Task<IActionResult> OnPostHoldAsync()
    {
        if (!tenant.IsServices) return NotFound();
        // This must run before the checks, because they look up Chairs, Professionals and
        // CatalogProducts, and every early Page() return needs the lists filled again.
        await LoadAsync();
        var chair = ChairId is int chairId
            ? Chairs.FirstOrDefault(x => x.Id == chairId)
            : null;
        if (chair is null)
        {
            TempData["ToastError"] = "Selecciona una silla disponible.";
            return Page();
        }

        var professional = ProfessionalId is int professionalId
            ? Professionals.FirstOrDefault(x => x.Id == professionalId)
            : null;
        if (professional is null)
        {
            TempData["ToastError"] = "Selecciona el profesional que atenderá el servicio.";
            return Page();
        }

        // Malformed JSON becomes null, so it gets the same error message as an empty cart.
        List<CartItem>? items;
        try
        {
            items = System.Text.Json.JsonSerializer.Deserialize<List<CartItem>>(
                CartJson,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException)
        {
            items = null;
        }
        // Every line needs a positive quantity and a ProductId found among the active catalogue
        // products.
        if (items is null || items.Count == 0 || items.Any(x => x.Quantity <= 0 || !CatalogProducts.Values.Any(p => p.Id == x.ProductId)))
        {
            TempData["ToastError"] = "Agrega al menos un servicio o producto válido.";
            return Page();
        }

        // Lines with the same product are merged and their quantities summed; for example, product
        // 5 with quantity 1 plus product 5 with quantity 2 gives one line of quantity 3. Each line
        // gets the token from a quote made with an empty second argument.
        var normalizedItems = items.GroupBy(x => x.ProductId)
            .Select(group =>
            {
                var product = CatalogProducts.Values.Single(x => x.Id == group.Key);
                var quote = PromotionPricing.Quote(product, []);
                return new CartItem(product.Id, group.Sum(x => x.Quantity), quote.Token, null);
            })
            .ToList();
        // The user key is the trimmed, lower-cased identity name; a blank name returns
        // Unauthorized before anything is saved.
        var user = User.Identity?.Name?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrWhiteSpace(user)) return Unauthorized();

        // The hold always starts as cash with nothing received, and each hold gets a fresh
        // RequestId.
        db.HeldSales.Add(new HeldSale
        {
            TenantId = db.CurrentTenantId,
            UserKey = user,
            Label = $"Silla {chair.Name} · {professional.FullName} · Servicio pendiente",
            CartJson = System.Text.Json.JsonSerializer.Serialize(normalizedItems),
            RequestId = Guid.NewGuid(),
            CustomerId = CustomerId,
            PaymentMethod = "Efectivo",
            Received = 0,
            UpdatedUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Atención guardada en espera para {chair.Name}. Retómala desde Vender para cobrarla.";
        // Redirecting turns the response into a GET, so refreshing the page does not post the hold
        // again.
        return RedirectToPage();
    }

    /// <summary>
    /// Lists the chairs, customers, professionals and catalogue. Each service and add-on is sold
    /// through a product coded "SERVICIO-{id}" or "COMPLEMENTO-{id}", which is made or brought up to
    /// date here, so the POS can charge it.
    /// </summary>
    private async Task LoadAsync()
    {
        Chairs = await db.RestaurantTables.AsNoTracking().Where(x => x.Active).OrderBy(x => x.SpaceName).ThenBy(x => x.Name).ToListAsync();
        Customers = await db.Customers.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        Professionals = await db.EmployeeProfiles.AsNoTracking().Where(x => x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista")).OrderBy(x => x.FullName).ToListAsync();
        Services = await db.ServiceOfferings.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Category).ThenBy(x => x.Name).ToListAsync();
        Complements = await db.ServiceComplements.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        // Service id 7 becomes code "SERVICIO-7"; every add-on is filed under the fixed category
        // "Complementos".
        var items = Services.Select(x => (Code: $"SERVICIO-{x.Id}", x.Name, x.Category, x.PriceCents))
            .Concat(Complements.Select(x => (Code: $"COMPLEMENTO-{x.Id}", x.Name, Category: "Complementos", x.PriceCents))).ToList();
        var codes = items.Select(x => x.Code).ToList();
        // This query is tracked, so the changes made to these products below are written by
        // SaveChangesAsync.
        var linked = await db.Products.Where(x => x.Code.StartsWith("SERVICIO-") || x.Code.StartsWith("COMPLEMENTO-")).ToListAsync();
        // A product whose service or add-on is no longer active is no longer sold.
        foreach (var product in linked.Where(x => x.Active && !codes.Contains(x.Code))) { product.Active = false; product.Version = Guid.NewGuid(); }
        var existing = linked.Where(x => codes.Contains(x.Code)).ToDictionary(x => x.Code);
        foreach (var item in items)
        {
            if (!existing.TryGetValue(item.Code, out var product))
            {
                product = new Product { TenantId = db.CurrentTenantId, Code = item.Code };
                db.Products.Add(product);
            }
            else if (product.Active && product.Name == item.Name && product.Category == item.Category && product.PriceCents == item.PriceCents) continue;
            product.Name = item.Name; product.Category = item.Category; product.PriceCents = item.PriceCents;
            product.Stock = 0; product.TrackStock = false; product.Active = true; product.Version = Guid.NewGuid();
        }
        // The database is written only when a product was added or changed.
        if (db.ChangeTracker.HasChanges()) await db.SaveChangesAsync();
        // This is read after the save, so the catalogue includes products created in this same
        // call.
        Products = await db.Products.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        foreach (var product in Products) CatalogProducts.TryAdd(product.Code, product);
    }
}
