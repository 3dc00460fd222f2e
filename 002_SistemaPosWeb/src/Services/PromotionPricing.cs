using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>
/// A product's price as quoted to the cashier. The token names the price and the promotion it
/// came from, so a sale made from an older quote is caught at checkout.
/// </summary>
public sealed record ProductPrice(long Price, long BaseCents, Promotion? Promotion, string Token)
{
    public long UnitDiscountCents => BaseCents - Price;
}

public static class PromotionPricing
{
    /// <summary>Active promotions of the products whose dates include today (Bogota).</summary>
    public static async Task<List<Promotion>> CurrentAsync(PosDbContext db, IEnumerable<int> productIds)
    {
        var ids = productIds.Distinct().ToList();
        var today = DeliveryService.LocalToday;
        return await db.Promotions.AsNoTracking()
            .Where(p => p.Active && ids.Contains(p.ProductId) && (p.StartsOn == null || p.StartsOn <= today) && (p.EndsOn == null || p.EndsOn >= today))
            .ToListAsync();
    }

    /// <summary>The lowest price that the product's promotions give, never below zero.</summary>
    public static ProductPrice Quote(Product product, IEnumerable<Promotion> promotions)
    {
        Promotion? best = null;
        var price = product.PriceCents;
        foreach (var promotion in promotions.Where(p => p.ProductId == product.Id))
        {
            var offered = promotion.Mode switch
            {
                "Porcentaje" => product.PriceCents - (long)Math.Round(product.PriceCents * promotion.Value / 10000m, MidpointRounding.AwayFromZero),
                "Monto" => product.PriceCents - promotion.Value,
                "Precio" => promotion.Value,
                _ => product.PriceCents
            };
            offered = Math.Max(0, offered);
            if (offered < price) { price = offered; best = promotion; }
        }
        return new ProductPrice(price, product.PriceCents, best, $"{price}:{(best?.Version ?? Guid.Empty):N}");
    }
}
