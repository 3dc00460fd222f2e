/*
 * Renders the main page with a fixed, in-memory product catalogue instead of running the base
 * page's handlers. It is reachable only in the Development environment from a loopback address,
 * and posting to it always returns 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace SistemaPos.Web.Pages;

[AllowAnonymous]
public class DesignModel : IndexModel
{
    private readonly IWebHostEnvironment _env;
    public DesignModel(Data.PosDbContext db, Services.CheckoutService checkout, ILogger<IndexModel> logger, IWebHostEnvironment environment, Tenancy.TenantContext tenant)
        : base(db, checkout, logger, environment, tenant) => _env = environment;
    public override Task<IActionResult> OnGetAsync(int? receiptId, Guid? restaurantOrderId = null, int? appointmentId = null)
    {
        var connected = HttpContext.Connection.RemoteIpAddress;
        // Any other environment, a missing remote address or a non-loopback caller gets 404, so
        // the page appears not to exist.
        if (!_env.IsDevelopment() || connected is null || !System.Net.IPAddress.IsLoopback(connected))
            return Task.FromResult<IActionResult>(NotFound());

        Demo = true;

        var raw = new[] {
            ("Arroz blanco", "Granos", 3500, 48),
            ("Leche entera", "Lácteos", 4600, 24),
            ("Aceite vegetal", "Despensa", 8900, 18),
            ("Café molido", "Despensa", 14500, 12),
            ("Huevos frescos", "Frescos", 9800, 20),
            ("Pan tajado", "Panadería", 6200, 15),
            ("Agua mineral", "Bebidas", 2500, 36),
            ("Papas clásicas", "Snacks", 3200, 30),
            ("Azúcar blanca", "Granos", 4100, 4),
            ("Jugo de naranja", "Bebidas", 5800, 22),
            ("Galletas de avena", "Snacks", 3900, 16),
            ("Yogur natural", "Lácteos", 4200, 3)
        };
        // Ids run from 1 to 12 in array order, and codes pad the id to four digits, so index 0
        // becomes code "7701000001". Prices are whole amounts converted to cents, so 3500 becomes
        // 350000, and the cast to long is applied before the multiplication.
        Products = raw.Select((p, i) => new Domain.Product
        {
            Id = i + 1,
            Code = "770100" + (i + 1).ToString("D4"),
            Name = p.Item1,
            Category = p.Item2,
            PriceCents = (long)p.Item3 * 100,
            Stock = p.Item4
        }).ToList();

        return Task.FromResult<IActionResult>(Page());
    }

    /// <summary>
    /// Every form post is refused, so the page can never change the catalogue or stock.
    /// </summary>
    public override Task<IActionResult> OnPostAsync() => Task.FromResult<IActionResult>(NotFound());
}
