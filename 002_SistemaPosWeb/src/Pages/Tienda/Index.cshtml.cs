/*
 * Serves an anonymous storefront page for the current tenant: it shows active, in-stock products
 * grouped by category, and on post it turns a JSON cart into a pending online order. Both handlers
 * call LoadCatalogAsync first, so a post that fails a check can return Page() with the catalog
 * still filled and the message in ErrorMessage. The create handler cleans and merges the cart
 * rows, reads the products again from the database and caps quantities to tracked stock. It then
 * saves the order with a random public token and redirects to the public order page for that
 * token. The display texts switch on the store's business type.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Tienda;

[AllowAnonymous]
public sealed partial class IndexModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public Tenant? Store => tenant.Current;
    public bool IsRestaurant => string.Equals(Store?.BusinessType, "Restaurante", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match on BusinessType is exact and case-sensitive, unlike IsRestaurant, which ignores
    /// case; an unmatched type, or no store, gets the default text.
    /// </summary>
    public string BusinessLabel => Store?.BusinessType switch
    {
        "Restaurante" => "Carta digital",
        "Bebidas" => "Bebidas y pedidos",
        "Servicios" => "Servicios y reservas",
        "Lavadero" => "Lavado de vehículos",
        "Papeleria" => "Papelería y variedades",
        "Ferreteria" => "Ferretería",
        "Ropa" => "Tienda de ropa",
        _ => "Catálogo online",
    };

    public string HeroTitle => Store?.BusinessType switch
    {
        "Restaurante" => "Pide fácil.",
        "Bebidas" => "Elige tu bebida.",
        "Servicios" => "Reserva tu cita.",
        "Lavadero" => "Agenda tu lavado.",
        _ => "Compra fácil.",
    };

    public string HeroAccent => Store?.BusinessType switch
    {
        "Restaurante" => "Disfruta cada momento.",
        "Bebidas" => "Brindemos por lo bueno.",
        "Servicios" => "Tu tiempo, mejor organizado.",
        "Lavadero" => "Tu vehículo, en buenas manos.",
        _ => "Recibe lo que necesitas.",
    };

    public string HeroDescription => Store?.BusinessType switch
    {
        "Restaurante" => "Consulta la carta de " + (Store?.Name ?? "este negocio") + " y envía tu pedido en pocos pasos.",
        "Servicios" => "Conoce los servicios de " + (Store?.Name ?? "este negocio") + " y solicita tu atención.",
        "Lavadero" => "Elige el lavado o servicio adicional para tu vehículo y solicita tu turno.",
        _ => "Explora el catálogo de " + (Store?.Name ?? "este negocio") + " y arma tu pedido en pocos pasos.",
    };

    public List<Product> Products { get; private set; } = [];
    /// <summary>
    /// Keys are category names compared without case, so "Bebidas" and "bebidas" fall into one
    /// group.
    /// </summary>
    public Dictionary<string, List<Product>> Groups { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? OrderToken { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// The cart arrives from the browser as a JSON array, read with web defaults (camel-case,
    /// case-insensitive names), e.g. [{"productId":3,"quantity":2}].
    /// </summary>
    [BindProperty] public string CartJson { get; set; } = "[]";
    [BindProperty] public string CustomerName { get; set; } = "";
    [BindProperty] public string CustomerPhone { get; set; } = "";
    [BindProperty] public string CustomerAddress { get; set; } = "";
    [BindProperty] public string FulfillmentMode { get; set; } = "Recoger";
    [BindProperty] public string Note { get; set; } = "";

    public async Task OnGetAsync()
    {
        await LoadCatalogAsync();
    }

    public async Task<IActionResult> OnPostCreateOrderAsync()
    {
        // The catalog is loaded before any check so that every Page() return below has products to
        // render.
        await LoadCatalogAsync();

        if (Store is null)
        {
            AddError("No pudimos identificar el negocio.");
            return Page();
        }

        List<CartRow> rows;
        try
        {
            // Malformed JSON is caught and a null result becomes an empty list, so both end in the
            // "add products" message instead of an exception.
            rows = JsonSerializer.Deserialize<List<CartRow>>(
                CartJson,
                new JsonSerializerOptions(JsonSerializerDefaults.Web))?.ToList() ?? [];
        }
        catch
        {
            rows = [];
        }

        // Rows with a non-positive id or a quantity outside 1..99 are dropped before duplicates
        // are merged; e.g. (5,2),(5,3),(7,0) becomes (5,5), and a merged sum can exceed 99.
        rows = rows.Where(x => x.ProductId > 0 && x.Quantity is > 0 and <= 99)
            .GroupBy(x => x.ProductId)
            .Select(x => new CartRow(x.Key, x.Sum(y => y.Quantity)))
            .ToList();

        if (rows.Count == 0)
        {
            AddError("Agrega productos a tu pedido antes de enviarlo.");
            return Page();
        }

        var ids = rows.Select(x => x.ProductId).ToArray();
        // Prices and stock come from this query, not from the cart; an unknown or inactive id is
        // missing from the dictionary, and the Where below removes its row.
        var found = await db.Products.Include(x => x.CategoryRecord)
            .Where(x => ids.Contains(x.Id) && x.Active)
            .ToDictionaryAsync(x => x.Id);

        var items = rows.Select(row =>
        {
            found.TryGetValue(row.ProductId, out var product);
            return new { row, product };
        }).Where(x => x.product is not null).ToList();

        if (items.Count == 0)
        {
            AddError("Los productos seleccionados ya no están disponibles.");
            return Page();
        }

        var order = new OnlineOrder
        {
            TenantId = Store.Id,
            CustomerName = string.IsNullOrWhiteSpace(CustomerName) ? "Cliente web" : CustomerName.Trim(),
            CustomerPhone = (CustomerPhone ?? "").Trim(),
            CustomerAddress = (CustomerAddress ?? "").Trim(),
            FulfillmentMode = FulfillmentMode == "Domicilio" ? "Domicilio" : "Recoger",
            Status = "Pendiente",
            PaymentStatus = "Pendiente",
            Note = (Note ?? "").Trim(),
        };

        foreach (var item in items)
        {
            var product = item.product!;
            var quantity = item.row.Quantity;
            // With tracked stock, the quantity is capped to what is on hand: ordering 5 with stock
            // 3 gives a line of 3, and the int cast drops any fraction.
            if (product.TrackStock && product.Stock < quantity)
                quantity = (int)product.Stock;
            // A product with tracked stock at zero or below adds no line, and neither does a
            // quantity left at zero.
            if (quantity <= 0 || (product.TrackStock && product.Stock <= 0)) continue;

            order.Lines.Add(new OnlineOrderLine
            {
                TenantId = Store.Id,
                ProductId = product.Id,
                ProductName = product.Name,
                ProductCode = product.Code,
                UnitPriceCents = product.PriceCents,
                Quantity = quantity,
                TotalCents = product.PriceCents * quantity,
            });
        }

        if (order.Lines.Count == 0)
        {
            AddError("No hay existencia suficiente para crear el pedido.");
            return Page();
        }

        // No delivery fee or discount is added, so the total is the sum of the lines.
        order.TotalCents = order.Lines.Sum(x => x.TotalCents);
        // The order is saved with its token and then found again by that token on the public order
        // page.
        order.PublicToken = CreateLookupToken();
        db.OnlineOrders.Add(order);
        await db.SaveChangesAsync();

        return RedirectToPage("/PublicOrder", new { token = order.PublicToken });
    }

    private async Task LoadCatalogAsync()
    {
        // An empty tenant id gives an empty catalog. Sorting by Category and then Name fixes the
        // order of products inside each group.
        Products = tenant.Id == Guid.Empty
            ? []
            : await db.Products.AsNoTracking()
                .Include(x => x.CategoryRecord)
                .Where(x => x.Active && (!x.TrackStock || x.Stock > 0))
                .OrderBy(x => x.Category)
                .ThenBy(x => x.Name)
                .ToListAsync();

        // A product whose category name is blank goes into the "Productos" group.
        Groups = Products.GroupBy(x => string.IsNullOrWhiteSpace(x.CategoryName) ? "Productos" : x.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The order's public token: 32 random hexadecimal characters.</summary>
    private static string CreateLookupToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// A new message is appended to any earlier one with a space between them.
    /// </summary>
    private void AddError(string message) => ErrorMessage = ErrorMessage is null ? message : ErrorMessage + " " + message;

    public sealed record CartRow(int ProductId, int Quantity);
}
