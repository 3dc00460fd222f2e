using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>
/// Ingredient stock of a restaurant: units, unit conversion for recipes, movements that record
/// every change, and the consumption of the recipes of the dishes a sale charges.
/// </summary>
public static class RecipeInventory
{
    public static readonly string[] Units = ["g", "kg", "ml", "l", "und"];
    /// <summary>Entrada adds the quantity, Salida removes it, Ajuste sets the counted stock.</summary>
    public static readonly string[] Kinds = ["Entrada", "Salida", "Ajuste"];

    public static string Normalize(string? unit) => (unit ?? "").Trim().ToLowerInvariant() switch
    {
        "gr" or "gramo" or "gramos" => "g",
        "kilo" or "kilos" or "kilogramo" or "kilogramos" => "kg",
        "lt" or "litro" or "litros" => "l",
        "mililitro" or "mililitros" => "ml",
        "u" or "un" or "unidad" or "unidades" => "und",
        var other => other
    };

    /// <summary>Converts between g and kg, or ml and l; other pairs must be the same unit.</summary>
    public static decimal ConvertQuantity(decimal quantity, string from, string to)
    {
        from = Normalize(from); to = Normalize(to);
        if (from == to) return quantity;
        return (from, to) switch
        {
            ("kg", "g") or ("l", "ml") => quantity * 1000,
            ("g", "kg") or ("ml", "l") => quantity / 1000,
            _ => throw new CheckoutException($"No se puede convertir {from} a {to}.")
        };
    }

    /// <summary>A unit cost in pesos, in cents.</summary>
    public static long Cost(decimal pesos) => (long)Math.Round(pesos * 100);

    /// <summary>A movement of the ingredient from its current stock; the caller applies the stock.</summary>
    public static IngredientMovement Movement(RestaurantIngredient ingredient, decimal delta, string kind, string note, string actor) => new()
    {
        TenantId = ingredient.TenantId, IngredientId = ingredient.Id, IngredientName = ingredient.Name, Unit = ingredient.Unit,
        Kind = kind, QuantityDelta = delta, StockBefore = ingredient.StockQuantity, StockAfter = ingredient.StockQuantity + delta,
        Note = note ?? "", Actor = actor
    };

    /// <summary>
    /// The request id is the movement's id, so a repeated submit fails on the key instead of
    /// moving the stock twice.
    /// </summary>
    public static async Task AdjustAsync(PosDbContext db, Guid requestId, int id, string kind, decimal quantity, string note, string actor)
    {
        note = (note ?? "").Trim();
        if (requestId == Guid.Empty || !Kinds.Contains(kind) || quantity < 0 || decimal.Round(quantity, 3) != quantity || note.Length > 250)
            throw new CheckoutException("Revisa el tipo de movimiento, la cantidad (hasta 3 decimales) y la nota.");
        if (kind != "Ajuste" && quantity == 0) throw new CheckoutException("La cantidad debe ser mayor que cero.");
        var ingredient = await db.RestaurantIngredients.SingleOrDefaultAsync(i => i.Id == id && i.Active)
            ?? throw new CheckoutException("El ingrediente no existe o está inactivo.");
        var delta = kind switch { "Entrada" => quantity, "Salida" => -quantity, _ => quantity - ingredient.StockQuantity };
        if (ingredient.StockQuantity + delta < 0) throw new CheckoutException($"No hay suficiente {ingredient.Name}: quedan {ingredient.StockQuantity:0.###} {ingredient.Unit}.");
        var movement = Movement(ingredient, delta, kind, note, actor);
        movement.Id = requestId;
        db.IngredientMovements.Add(movement);
        ingredient.StockQuantity += delta;
        ingredient.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Takes out of stock what the recipes of the sold dishes use, one "Venta" movement per
    /// ingredient tied to the sale. Nothing is saved here.
    /// </summary>
    public static async Task ConsumeAsync(PosDbContext db, Sale sale, IEnumerable<CartItem> items, string actor)
    {
        var units = items.GroupBy(i => i.ProductId).ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));
        var lines = await db.DishRecipeLines.AsNoTracking().Where(l => units.Keys.Contains(l.DishProductId)).ToListAsync();
        if (lines.Count == 0) return;
        var ids = lines.Select(l => l.IngredientId).Distinct().ToList();
        var ingredients = await db.RestaurantIngredients.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        foreach (var group in lines.GroupBy(l => l.IngredientId))
        {
            if (!ingredients.TryGetValue(group.Key, out var ingredient)) continue;
            var used = group.Sum(l => ConvertQuantity(l.Quantity, l.Unit, ingredient.Unit) * units[l.DishProductId]);
            var movement = Movement(ingredient, -used, "Venta", "Consumo por receta", actor);
            movement.Sale = sale;
            db.IngredientMovements.Add(movement);
            ingredient.StockQuantity -= used;
            ingredient.Version = Guid.NewGuid();
        }
    }
}
