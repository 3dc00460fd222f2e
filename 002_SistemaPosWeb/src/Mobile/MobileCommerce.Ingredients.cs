/*
 * Builds the restaurant ingredient dashboard for a mobile user from four no-tracking queries:
 * active ingredients, all recipe lines, active products and recent ingredient movements. Recipe
 * lines are then joined to products and ingredients in memory through dictionaries keyed by id.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> GetProductsAsync(MobileUser user)
    {
        user.Require("productos");
        // Runs after the permission check and before any query, so stores of any other business
        // type get a 409 and no data.
        if (user.Store.BusinessType != "Restaurante") throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        // The low flag includes equality, so stock 5 with minimum 5 counts as low.
        var ingredients = await _db.RestaurantIngredients.AsNoTracking().Where(i => i.Active).OrderBy(i => i.Name)
            .Select(i => new { id = i.Id, name = i.Name, unit = i.Unit, stock = i.StockQuantity, minimum = i.MinimumQuantity, cost_cents = i.CostCents, low = i.StockQuantity <= i.MinimumQuantity, version = i.Version }).ToListAsync();
        var recipes = await _db.DishRecipeLines.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
        var productIds = await _db.Products.AsNoTracking().Where(p => p.Active).OrderBy(p => p.Name).Select(p => new { p.Id, p.Name }).ToListAsync();
        var productMap = productIds.ToDictionary(p => p.Id);
        var ingredientMap = ingredients.ToDictionary(i => i.id);
        // Recipes whose dish is not an active product are dropped. A line whose ingredient is
        // inactive or missing adds 0 to the cost, shows a placeholder name and has a null unit.
        // Each line's cost is rounded up, so 0.25 × 130 cents gives 32.5 and then 33.
        var dishes = recipes.GroupBy(l => l.DishProductId).Where(g => productMap.ContainsKey(g.Key)).Select(g => new { product_id = g.Key, product_name = productMap[g.Key].Name, estimated_cost_cents = g.Sum(line => ingredientMap.TryGetValue(line.RestaurantIngredientId, out var ing) ? (long)Math.Ceiling(line.NetQuantity * ing.cost_cents) : 0L), lines = g.Select(line => new
        {
            line_id = line.Id,
            ingredient_id = line.RestaurantIngredientId,
            ingredient_name = ingredientMap.TryGetValue(line.RestaurantIngredientId, out var item) ? item.name : "Ingrediente",
            net_quantity = line.NetQuantity,
            unit = ingredientMap.TryGetValue(line.RestaurantIngredientId, out var unit) ? unit.unit : null
        }).ToArray() }).OrderBy(x => x.product_name).ToArray();
        // Sorting newest first before Take keeps the 50 latest movements.
        var movements = await (from m in _db.IngredientMovements.AsNoTracking() orderby m.CreatedUtc descending select new { id = m.Id, ingredient = m.IngredientName, kind = m.Kind, quantity = m.QuantityDelta, unit = m.Unit, note = m.Note, created_at = Utc(m.CreatedUtc) }).Take(50).ToListAsync();
        // can_write is always true here.
        return new { ingredients, dishes, products = productIds.Select(p => new { product_id = p.Id, product_name = p.Name }).ToArray(), movements, low_stock_count = ingredients.Count(i => i.low), can_write = true };
    }
}
