/*
 * Serves the mobile API's commerce endpoints: paged product catalog and inventory lists,
 * restaurant ingredients, recipe lines and tables, and service appointments through to their
 * checkout. Each public method first passes scopes to user.Require. Most then check the store's
 * business type, and every rejection is thrown as a MobileError that carries an HTTP status, a
 * code and a Spanish message. Changes go through the injected PosDbContext and are written with
 * SaveChangesAsync. Appointment checkout creates the sale through CheckoutService first and only
 * then marks the appointment invoiced, in the same context.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce(PosDbContext db, CheckoutService checkout, IDataProtectionProvider protection, ILogger<MobileCommerce> logger, IWebHostEnvironment environment, IPasswordHasher<Operator> passwordHasher)
{
    /// <summary>
    /// A protector only unprotects payloads that were protected under the same purpose string, so
    /// changing this string makes earlier protected quotes unreadable.
    /// </summary>
    private readonly IDataProtector quotes = protection.CreateProtector("Draredor.Mobile.Quote.v1");

    /// <summary>
    /// Relabels the value as UTC without shifting it, then formats it round-trip ("O"), so a value
    /// read with Unspecified kind is written with a trailing Z instead of no offset.
    /// </summary>
    private static string Utc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("O");

    /// <summary>
    /// Parses the "day" query value through PreorderDayClose.Day and builds the summary for the
    /// calling operator's username only, then shapes it with PreorderDayClose.View.
    /// </summary>
    public async Task<object> PreorderDay(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");
        var service = new PreorderDayClose(db);
        var summary = await service.Summary(PreorderDayClose.Day(query["day"].ToString()), user.Operator.Username);
        return PreorderDayClose.View(summary);
    }
    public async Task<object> Catalog(MobileUser user, IQueryCollection query)
    {
        user.Require(MobileScopes.Catalog);
        // The query is flattened to its first value per key and serialized to a JsonElement so
        // MobileJson.Number can read it like a request body; the range is 1 to 50 with a default
        // of 20, and the outer Clamp keeps the cast within the same bounds.
        var size = (int)Math.Clamp(MobileJson.Number(JsonSerializer.SerializeToElement(query.ToDictionary(k => k.Key, v => v.Value.FirstOrDefault())), "size", 1, 50, 20), 1, 50);
        var page = (int)Math.Clamp(MobileJson.Number(JsonSerializer.SerializeToElement(query.ToDictionary(k => k.Key, v => v.Value.FirstOrDefault())), "page", 1, 10_000, 1), 1, 10_000);
        var barcode = query["barcode"].ToString().Trim();
        // Zero is the default and means no category filter in the query below.
        var categoryId = (int)MobileJson.Number(JsonSerializer.SerializeToElement(query.ToDictionary(k => k.Key, v => v.Value.FirstOrDefault())), "category_id", 0, int.MaxValue, 0);
        // Only a first value of exactly "1" or "true" turns the filter on; any other value, "True"
        // included, lists inactive products too.
        var activeOnly = query.TryGetValue("active_only", out var activeOnlyValue) && activeOnlyValue.FirstOrDefault() is "1" or "true";
        // Restaurante, Comercio and Servicios stores see every product except "Solo Ventas" ones;
        // any other business type sees every product except "Restaurante" ones.
        var commerceActive = user.Store.BusinessType is "Restaurante" or "Comercio" or "Servicios";
        var services = db.Products.Where(p => (!activeOnly || p.Active) && (commerceActive ? p.BusinessMode != "Solo Ventas" : p.BusinessMode != "Restaurante")).Where(product => categoryId == 0 || product.CategoryId == categoryId);
        // The newest UpdatedAt of the filtered set (null when the set is empty) is handed to
        // RejectIfStale, and a true result aborts with 409 before any rows are sent.
        if (user.RejectIfStale(await services.MaxAsync(p => (DateTime?)p.UpdatedAt))) throw new MobileError(409, "catalog_changed", "El catálogo cambió antes de descargarlo. Actualiza e intenta de nuevo.");
        // A barcode lookup skips paging and returns at most one product with next false; ordering
        // by Active descending prefers an active product when several share the barcode, which
        // only matters when active_only is off.
        if (barcode.Length > 0)
        {
            var product = await services.Where(p => p.Barcode == barcode).OrderByDescending(p => p.Active).FirstOrDefaultAsync();
            return new { page = product is null ? (IReadOnlyList<object>)[] : [Product(product)], next = false };
        }
        // Paging works on ids ordered by name and asks for one id more than the page size, so the
        // extra id tells whether another page exists without a count query. Example: size 20, page
        // 3 skips 40 ids and takes up to 21; 21 results mean next is true.
        var ordered = services.OrderBy(p => p.Name).Select(p => p.Id);
        var size1 = size + 1;
        var ids = await ordered.Skip((page - 1) * size).Take(size1).ToListAsync();
        var selected = ids.Take(size).ToList();
        // Full rows are loaded by id with Contains, which gives no ordering guarantee, so the
        // position map built next restores the name order of the page.
        var rows = selected.Count == 0 ? new List<Product>() : await db.Products.Where(p => selected.Contains(p.Id)).ToListAsync();
        var order = selected.Select((id, i) => new { id, i }).ToDictionary(x => x.id, x => x.i);
        // size1 - 1 equals size, so next is true only when the extra id was found.
        return new { page = rows.OrderBy(p => order[p.Id]).Select(Product).ToArray(), next = ids.Count > size1 - 1 };
    }
    public async Task<object> Inventory(MobileUser user, IQueryCollection query)
    {
        user.Require(MobileScopes.Sales);
        // Same query-to-JSON parsing as Catalog: size 1 to 50 defaulting to 20, page 1 to 10,000
        // defaulting to 1.
        var size = (int)Math.Clamp(MobileJson.Number(JsonSerializer.SerializeToElement(query.ToDictionary(k => k.Key, v => v.Value.FirstOrDefault())), "size", 1, 50, 20), 1, 50);
        var page = (int)Math.Clamp(MobileJson.Number(JsonSerializer.SerializeToElement(query.ToDictionary(k => k.Key, v => v.Value.FirstOrDefault())), "page", 1, 10_000, 1), 1, 10_000);
        var barcode = query["barcode"].ToString().Trim();
        var categoryId = (int)MobileJson.Number(JsonSerializer.SerializeToElement(query.ToDictionary(k => k.Key, v => v.Value.FirstOrDefault())), "category_id", 0, int.MaxValue, 0);
        // no_stock is on only for a first value of exactly "1" or "true".
        var noStock = query.TryGetValue("no_stock", out var noStockValue) && noStockValue.FirstOrDefault() is "1" or "true";
        var type = user.Store.BusinessType;
        var commerceActive = type is "Restaurante" or "Comercio" or "Servicios";
        // Unlike Catalog, inactive products are always excluded here, and rows are read without
        // change tracking because this method never writes.
        var services = db.Products.AsNoTracking().Where(p => p.Active && (commerceActive ? p.BusinessMode != "Solo Ventas" : p.BusinessMode != "Restaurante")).Where(product => categoryId == 0 || product.CategoryId == categoryId);
        // Products with TrackStock off never match this filter, even when their Stock is zero or
        // negative.
        if (noStock)
        {
            services = services.Where(product => product.TrackStock && product.Stock <= 0);
        }

        // Barcode lookup returns at most one product and no further page, and unlike the paged
        // reply it carries no commerce flag.
        if (barcode.Length > 0)
        {
            var product = await services.Where(p => p.Barcode == barcode).FirstOrDefaultAsync();
            return new { products = product is null ? (IReadOnlyList<object>)[] : [InventoryProduct(product)], next = false };
        }
        var ordered = services.OrderBy(p => p.Name).Select(p => p.Id);
        // Same size-plus-one trick as Catalog: one more id than the page size signals that a next
        // page exists.
        var ids = await ordered.Skip((page - 1) * size).Take(size + 1).ToListAsync();
        var selected = ids.Take(size).ToList();
        // Rows come back unordered from the Contains query and are put back into the id order of
        // the page below.
        var rows = selected.Count == 0 ? new List<Product>() : await db.Products.AsNoTracking().Where(p => selected.Contains(p.Id)).ToListAsync();
        var order = selected.Select((id, i) => new { id, i }).ToDictionary(x => x.id, x => x.i);
        return new
        {
            commerce = commerceActive,
            products = rows.OrderBy(p => order[p.Id]).Select(InventoryProduct).ToArray(),
            next = ids.Count > size
        };
    }

    public async Task<object> RestaurantRecipes(MobileUser user)
    {
        // Reading recipes needs only the Catalog scope, while every write on ingredients and
        // recipe lines below requires "productos".
        user.Require(MobileScopes.Catalog);
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }

        // Version is returned with each ingredient so the client can notice when the row was
        // changed by an edit or a soft delete.
        var ingredients = await db.RestaurantIngredients
            .OrderBy(i => i.Name)
            .Select(i => new
            {
                id = i.Id,
                name = i.Name,
                unit = i.Unit,
                stock = i.StockQuantity,
                minimum = i.MinimumQuantity,
                cost_cents = i.CostCents,
                version = i.Version
            })
            .ToListAsync();
        // Each recipe line carries the dish and ingredient names plus the ingredient's current
        // stock and cost, so the client does not need to join the two lists; lines are ordered by
        // ingredient name, not by dish.
        var lines = await db.DishRecipeLines
            .OrderBy(l => l.Ingredient.Name)
            .Select(l => new
            {
                id = l.Id,
                product_id = l.DishProductId,
                product = l.Product.Name,
                ingredient_id = l.IngredientId,
                ingredient = l.Ingredient.Name,
                quantity = l.Quantity,
                unit = l.Unit,
                stock = l.Ingredient.StockQuantity,
                cost_cents = l.Ingredient.CostCents
            })
            .ToListAsync();
        return new { ingredients, lines };
    }

    public async Task<object> CreateRestaurantIngredient(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        // Name is trimmed after MobileJson.Text reads up to 120 characters, and must keep at least
        // two characters.
        var name = MobileJson.Text(input, "name", 120).Trim();
        // The unit is normalized first, then must be one of RecipeInventory.Units.
        var unit = RecipeInventory.Normalize(MobileJson.Text(input, "unit", 20));
        if (name.Length < 2 || !RecipeInventory.Units.Contains(unit)) throw new MobileError(422, "invalid_input", "Revisa nombre y unidad del ingrediente.");
        // Stock must lie between 0 and 1,000,000,000 with at most three decimals: Round(1.2345, 3)
        // gives 1.235, which differs from the input and is rejected, while 1.234 passes.
        if (!input.TryGetProperty("stock", out var stockValue) || !stockValue.TryGetDecimal(out var stock) || stock < 0 || stock > 1_000_000_000 || decimal.Round(stock, 3) != stock) throw new MobileError(422, "invalid_input", "La existencia inicial no es válida.");
        if (!input.TryGetProperty("minimum", out var minimumValue) || !minimumValue.TryGetDecimal(out var minimum) || minimum < 0 || minimum > 1_000_000_000 || decimal.Round(minimum, 3) != minimum) throw new MobileError(422, "invalid_input", "El mínimo no es válido.");
        // Cost is a whole number of cents from 0 to 100,000,000,000; a fractional or missing value
        // fails TryGetInt64 and is rejected.
        if (!input.TryGetProperty("cost_cents", out var costValue) || !costValue.TryGetInt64(out var cost) || cost < 0 || cost > 100_000_000_000) throw new MobileError(422, "invalid_input", "El costo no es válido.");
        // The duplicate check compares names exactly and does not filter on Active, so a
        // soft-deleted ingredient still blocks its name here.
        if (await db.RestaurantIngredients.AnyAsync(i => i.Name == name)) throw new MobileError(409, "ingredient_exists", "Ya existe un ingrediente con ese nombre.");
        var ingredient = new RestaurantIngredient { TenantId = db.CurrentTenantId, Name = name, Unit = unit, StockQuantity = stock, MinimumQuantity = minimum, CostCents = cost };
        db.RestaurantIngredients.Add(ingredient);
        // The first save gives the ingredient its database key; the initial-stock movement is
        // built only afterward, only when stock is positive, and is written by the second save.
        await db.SaveChangesAsync();
        if (stock > 0) db.IngredientMovements.Add(RecipeInventory.Movement(ingredient, stock, "Inicial", "Existencia inicial", user.Operator.Username));
        await db.SaveChangesAsync();
        return new { id = ingredient.Id };
    }

    public async Task<object> UpdateRestaurantIngredient(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        // The id must be at least 1, and only an active ingredient can be edited; a soft-deleted
        // one answers 404.
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var ingredient = await db.RestaurantIngredients.SingleOrDefaultAsync(i => i.Id == id && i.Active)
            ?? throw new MobileError(404, "ingredient_not_found", "El ingrediente no existe.");
        var name = MobileJson.Text(input, "name", 120).Trim();
        var unit = RecipeInventory.Normalize(MobileJson.Text(input, "unit", 20));
        if (name.Length < 2 || !RecipeInventory.Units.Contains(unit)) throw new MobileError(422, "invalid_input", "Revisa nombre y unidad del ingrediente.");
        // The conflict query runs only when the name really changes, ignoring case and surrounding
        // spaces, so a case-only rename of the same ingredient is never blocked; it looks only at
        // other active ingredients.
        if (!string.Equals(ingredient.Name.Trim(), name, StringComparison.OrdinalIgnoreCase) && await db.RestaurantIngredients.AnyAsync(i => i.Id != id && i.Active && i.Name == name)) throw new MobileError(409, "ingredient_exists", "Ya existe un ingrediente con ese nombre.");
        if (!input.TryGetProperty("stock", out var stockValue) || !stockValue.TryGetDecimal(out var stock) || stock < 0 || stock > 1_000_000_000 || decimal.Round(stock, 3) != stock) throw new MobileError(422, "invalid_input", "La existencia no es válida.");
        if (!input.TryGetProperty("minimum", out var minimumValue) || !minimumValue.TryGetDecimal(out var minimum) || minimum < 0 || minimum > 1_000_000_000 || decimal.Round(minimum, 3) != minimum) throw new MobileError(422, "invalid_input", "El mínimo no es válido.");
        if (!input.TryGetProperty("cost_cents", out var costValue) || !costValue.TryGetInt64(out var cost) || cost < 0 || cost > 100_000_000_000) throw new MobileError(422, "invalid_input", "El costo no es válido.");
        ingredient.Name = name;
        ingredient.Unit = unit;
        // Stock is overwritten directly here, and no IngredientMovement is added.
        ingredient.StockQuantity = stock;
        ingredient.MinimumQuantity = minimum;
        ingredient.CostCents = cost;
        // A fresh Version lets clients holding the old value detect that the ingredient changed.
        ingredient.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { ok = true, id = ingredient.Id };
    }

    public async Task<object> DeleteRestaurantIngredient(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        // This check also admits "Servicios" stores, unlike the other ingredient endpoints, which
        // admit only "Restaurante".
        if (user.Store.BusinessType is not ("Restaurante" or "Servicios"))
        {
            throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este tipo de negocio.");
        }
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var ingredient = await db.RestaurantIngredients.SingleOrDefaultAsync(i => i.Id == id && i.Active)
            ?? throw new MobileError(404, "ingredient_not_found", "El ingrediente no existe.");
        // Any recipe line that references the ingredient blocks deletion; the lines have to be
        // removed first through DeleteRestaurantRecipe.
        var usedInRecipe = await db.DishRecipeLines.AnyAsync(l => l.IngredientId == id);
        if (usedInRecipe) throw new MobileError(409, "ingredient_in_use", "No puedes eliminar un ingrediente usado en una receta. Edita o elimina la receta primero.");
        // Deletion is soft: the row stays, Active turns false and a new Version is stamped, which
        // hides it from the Active-filtered lookups in this class.
        ingredient.Active = false;
        ingredient.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { ok = true, id };
    }

    public async Task<object> AddRestaurantRecipe(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var productId = (int)MobileJson.Number(input, "product_id", 1, int.MaxValue);
        var ingredientId = (int)MobileJson.Number(input, "ingredient_id", 1, int.MaxValue);
        // Recipe quantity must be above zero, at most 1,000,000,000 and have no more than three
        // decimals.
        if (!input.TryGetProperty("quantity", out var quantityValue) || !quantityValue.TryGetDecimal(out var quantity) || quantity <= 0 || quantity > 1_000_000_000 || decimal.Round(quantity, 3) != quantity) throw new MobileError(422, "invalid_input", "La cantidad no es válida.");
        var unit = RecipeInventory.Normalize(MobileJson.Text(input, "unit", 20));
        if (!RecipeInventory.Units.Contains(unit)) throw new MobileError(422, "invalid_input", "La unidad de receta no es válida.");
        // Only an active product can receive recipe lines, and the ingredient must be active too.
        if (!await db.Products.AnyAsync(p => p.Id == productId && p.Active)) throw new MobileError(404, "product_not_found", "El plato no existe.");
        var ingredient = await db.RestaurantIngredients.AsNoTracking()
            .SingleOrDefaultAsync(i => i.Id == ingredientId && i.Active)
            ?? throw new MobileError(404, "ingredient_not_found", "El ingrediente no existe.");
        try
        {
            // The converted value is discarded: the call only proves that the recipe unit can be
            // converted to the ingredient's unit, and a CheckoutException for an incompatible pair
            // becomes a 422 carrying its message.
            RecipeInventory.ConvertQuantity(quantity, unit, ingredient.Unit);
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(422, "unit_invalid", exception.Message);
        }
        // At most one line per dish and ingredient pair is allowed; adding the same ingredient
        // again answers 409 instead of summing quantities.
        if (await db.DishRecipeLines.AnyAsync(l => l.DishProductId == productId && l.IngredientId == ingredientId)) throw new MobileError(409, "recipe_line_exists", "Ese ingrediente ya está en la receta.");
        db.DishRecipeLines.Add(new DishRecipeLine { TenantId = db.CurrentTenantId, DishProductId = productId, IngredientId = ingredientId, Quantity = quantity, Unit = unit });
        await db.SaveChangesAsync();
        return new { ok = true };
    }

    public async Task<object> UpdateRestaurantRecipe(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        // The line is located by its own id, and quantity follows the same rules as when a line is
        // added.
        var lineId = MobileJson.Id(input, "line_id");
        if (!input.TryGetProperty("quantity", out var quantityValue) || !quantityValue.TryGetDecimal(out var quantity) || quantity <= 0 || quantity > 1_000_000_000 || decimal.Round(quantity, 3) != quantity) throw new MobileError(422, "invalid_input", "La cantidad no es válida.");
        var line = await db.DishRecipeLines.SingleOrDefaultAsync(l => l.Id == lineId)
            ?? throw new MobileError(404, "recipe_line_not_found", "El ingrediente de la receta no existe.");
        var unit = RecipeInventory.Normalize(MobileJson.Text(input, "unit", 20));
        // Whether the new unit is valid depends on ConvertQuantity accepting it against the unit
        // of the line's active ingredient; if that ingredient was soft-deleted, the line can no
        // longer be edited.
        var ingredient = await db.RestaurantIngredients.AsNoTracking()
            .SingleOrDefaultAsync(i => i.Id == line.IngredientId && i.Active)
            ?? throw new MobileError(404, "ingredient_not_found", "El ingrediente no existe.");
        try
        {
            RecipeInventory.ConvertQuantity(quantity, unit, ingredient.Unit);
        }
        catch (CheckoutException exception)
        {
            throw new MobileError(422, "unit_invalid", exception.Message);
        }
        line.Quantity = quantity;
        line.Unit = unit;
        await db.SaveChangesAsync();
        return new { ok = true };
    }

    public async Task<object> DeleteRestaurantRecipe(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var lineId = MobileJson.Id(input, "line_id");
        var line = await db.DishRecipeLines.SingleOrDefaultAsync(l => l.Id == lineId)
            ?? throw new MobileError(404, "recipe_line_not_found", "El ingrediente de la receta no existe.");
        // Recipe lines are removed outright, not soft-deleted, which also frees their ingredient
        // for DeleteRestaurantIngredient.
        db.DishRecipeLines.Remove(line);
        await db.SaveChangesAsync();
        return new { ok = true };
    }

    public async Task<object> AdjustRestaurantIngredient(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }
        var id = (int)MobileJson.Number(input, "ingredient_id", 1, int.MaxValue);
        var kind = MobileJson.Text(input, "kind", 20).Trim();
        // Quantity may be zero here and has no decimal-places limit; kind and note are passed
        // through to RecipeInventory.AdjustAsync, which validates them itself.
        if (!input.TryGetProperty("quantity", out var quantityValue) || !quantityValue.TryGetDecimal(out var quantity) || quantity < 0 || quantity > 1_000_000_000) throw new MobileError(422, "invalid_input", "La cantidad no es válida.");
        var note = MobileJson.Text(input, "note", 250, true).Trim();
        try
        {
            // A new Guid is generated for each call and handed to AdjustAsync together with the
            // operator's username.
            await RecipeInventory.AdjustAsync(db, Guid.NewGuid(), id, kind, quantity, note, user.Operator.Username);
        }
        catch (CheckoutException exception)
        {
            // Rejections raised by AdjustAsync keep their message but are all reported with one
            // code.
            throw new MobileError(422, "ingredient_adjustment_invalid", exception.Message);
        }
        // The ingredient is read again without tracking so the reply reflects the stock and
        // Version as saved by the adjustment.
        var updated = await db.RestaurantIngredients.AsNoTracking().SingleAsync(i => i.Id == id);
        return new { id, stock = updated.StockQuantity, version = updated.Version };
    }

    public async Task<object> RestaurantTables(MobileUser user)
    {
        user.Require(MobileScopes.Catalog);
        if (user.Store.BusinessType != "Restaurante")
        {
            throw new MobileError(409, "restaurant_only", "Esta función solo está disponible para restaurantes.");
        }

        // A table is "ocupada" while any of its orders is "Abierto"; id and name are also sent as
        // table_id and table_name.
        var rows = await db.RestaurantTables.Where(x => x.Active).OrderBy(x => x.Name).Select(x => new
        {
            id = x.Id,
            name = x.Name,
            table_id = x.Id,
            table_name = x.Name,
            status = x.Orders.Any(o => o.Status == "Abierto") ? "ocupada" : "libre",
            qr_identifier = x.QrIdentifier,
            active_invoice_id = x.Orders.Where(o => o.Status == "Abierto")
                .Select(o => (int?)o.Id)
                .FirstOrDefault(),
            opened_at = x.Orders.Where(o => o.Status == "Abierto")
                .Select(o => (DateTime?)o.CreatedAt)
                .FirstOrDefault(),
            active_invoice_total_cents = x.Orders.Where(o => o.Status == "Abierto")
                .Select(o => (long?)(o.SubtotalCents - o.DiscountCents + o.TaxCents))
                .FirstOrDefault() ?? 0L
        }).ToListAsync();
        return rows;
    }

    // --- Helpers para Car Wash ---
    private static string? ExtractCarWashPlate(string? note)
    {
        // Blank or null notes yield null.
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        // Finds "Placa:" ignoring case and returns the trimmed text up to the next '|' or the end
        // of the note. Example: "Placa: ABC123|c=Rojo" gives "ABC123"; text that is empty after
        // trimming gives null.
        var start = note.IndexOf("Placa:", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += "Placa:".Length;
        var end = note.IndexOf('|', start);
        var plate = end < 0 ? note[start..] : note[start..end];
        plate = plate.Trim();
        return plate.Length == 0 ? null : plate;
    }

    private static int? ExtractCarWashInt(string? note, string marker)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        // Reads the text after the marker up to the next '|' and accepts only a positive integer;
        // "0", "-3" or "x" all give null.
        var start = note.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += marker.Length;
        var end = note.IndexOf('|', start);
        var raw = end < 0 ? note[start..] : note[start..end];
        raw = raw.Trim();
        return int.TryParse(raw, out var value) && value > 0 ? value : null;
    }

    private static Guid? ExtractCarWashSaleRequest(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        // The value after "VentaSolicitud:" must be a Guid written as 32 hex digits without
        // hyphens (format "N"); any other form gives null.
        var start = note.IndexOf("VentaSolicitud:", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += "VentaSolicitud:".Length;
        var end = note.IndexOf('|', start);
        var raw = end < 0 ? note[start..] : note[start..end];
        raw = raw.Trim();
        return Guid.TryParseExact(raw, "N", out var value) ? value : null;
    }

    public async Task<object> ActiveServiceAppointments(MobileUser user)
    {
        user.Require(MobileScopes.Catalog);
        if (!user.Store.IsServicesStore)
        {
            throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este tipo de negocio.");
        }

        // Windows use the server's local clock: tomorrow is local midnight after today, and
        // monthAgo is exactly 30 days before now.
        var now = DateTime.Now;
        var tomorrow = now.Date.AddDays(1);
        var monthAgo = now.AddDays(-30);
        // The Services business type maps to ClientTypes.Services; every other active type is
        // mapped through BusinessTypeRules.ClientTypeFor, and only appointments with that
        // operation type are listed.
        var client = user.Store.ActiveBusinessType == BusinessTypes.Services
            ? ClientTypes.Services
            : BusinessTypeRules.ClientTypeFor(user.Store.ActiveBusinessType);
        // Three windows are combined: appointments finished within the last 30 days up to tonight,
        // today's from now onward that are neither invoiced nor cancelled, and any from tomorrow
        // onward in the same state. A pending appointment scheduled earlier today is in none of
        // them.
        var rows = await db.ServiceAppointments
            .Where(a => a.OperationType == client && (
                (a.ScheduledAt >= monthAgo && a.ScheduledAt < tomorrow && a.Status == "Terminado") ||
                (a.ScheduledAt >= now && a.ScheduledAt < tomorrow && a.Status != "Facturado" && a.Status != "Cancelado") ||
                (a.ScheduledAt >= tomorrow && a.Status != "Facturado" && a.Status != "Cancelado")))
            .OrderBy(a => a.ScheduledAt)
            .Select(a => new
            {
                id = a.Id,
                customer_id = a.CustomerId,
                customer = a.CustomerId == null ? "Walk-in" : a.Customer!.Name,
                service = a.Product.Name,
                service_price_cents = a.BaseAmountCents,
                service_final_price_cents = a.FinalAmountCents,
                scheduled_at = a.ScheduledAt,
                scheduled_end_at = a.ScheduledEndAt,
                status = a.Status,
                notes = a.Notes,
                car_wash_plate = a.Notes == null ? null : ((a.Notes.Contains("Placa:") && a.Notes.Contains("|c="))
                    ? a.Notes.Substring(a.Notes.IndexOf("Placa:") + 6,
                        a.Notes.IndexOf("|c=") - (a.Notes.IndexOf("Placa:") + 6))
                    : (a.Notes.Contains("Placa:")
                        ? a.Notes.Substring(a.Notes.IndexOf("Placa:") + 6)
                        : null)),
                car_wash_type = a.Notes == null ? null : (a.Notes.Contains("|t=")
                    ? (a.Notes.IndexOf("|s=") >= 0
                        ? a.Notes.Substring(a.Notes.IndexOf("|t=") + 3, a.Notes.IndexOf("|s=") - (a.Notes.IndexOf("|t=") + 3))
                        : a.Notes.Substring(a.Notes.IndexOf("|t=") + 3))
                    : null),
                car_wash_model = a.Notes == null ? null : (a.Notes.Contains("|m=")
                    ? (a.Notes.IndexOf("|t=") >= 0
                        ? a.Notes.Substring(a.Notes.IndexOf("|m=") + 3, a.Notes.IndexOf("|t=") - (a.Notes.IndexOf("|m=") + 3))
                        : a.Notes.Substring(a.Notes.IndexOf("|m=") + 3))
                    : null),
                car_wash_color = a.Notes == null ? null : (a.Notes.Contains("|c=")
                    ? (a.Notes.IndexOf("|m=") >= 0
                        ? a.Notes.Substring(a.Notes.IndexOf("|c=") + 3, a.Notes.IndexOf("|m=") - (a.Notes.IndexOf("|c=") + 3))
                        : a.Notes.Substring(a.Notes.IndexOf("|c=") + 3))
                    : null),
                sale_request_id = a.SaleRequestId
            })
            .ToListAsync();
        return new { appointments = rows };
    }

    public async Task<object> ServiceCatalog(MobileUser user)
    {
        user.Require(MobileScopes.Catalog);
        if (!user.Store.IsServicesStore)
        {
            throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este tipo de negocio.");
        }

        var client = user.Store.ActiveBusinessType == BusinessTypes.Services
            ? ClientTypes.Services
            : BusinessTypeRules.ClientTypeFor(user.Store.ActiveBusinessType);
        // A product counts as a service when its OperationType or its BusinessMode equals the
        // client type, it is active, and its mode is none of "Solo Ventas", "Restaurante" or
        // "Comercio"; category and price are each sent under two keys.
        var services = await db.Products.Where(p => (p.OperationType == client || p.BusinessMode == client) &&
                p.BusinessMode != "Solo Ventas" &&
                p.BusinessMode != "Restaurante" &&
                p.BusinessMode != "Comercio" &&
                p.Active)
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                id = p.Id,
                name = p.Name,
                category = p.Category.Name,
                service_price_cents = p.PriceCents,
                service_category = p.Category.Name,
                price_cents = p.PriceCents,
                default_duration_minutes = p.DefaultDurationMinutes,
                capacity = p.Capacity,
                requires_staff = p.RequiresStaff
            })
            .ToListAsync();
        return new { services };
    }

    public async Task<object> ServiceAgenda(MobileUser user)
    {
        user.Require(MobileScopes.Catalog);
        if (!user.Store.IsServicesStore)
        {
            throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este tipo de negocio.");
        }

        var client = user.Store.ActiveBusinessType == BusinessTypes.Services
            ? ClientTypes.Services
            : BusinessTypeRules.ClientTypeFor(user.Store.ActiveBusinessType);
        // Local-clock boundaries: todayStart and todayEnd bound today, and monthAgo is 30 days
        // before now.
        var now = DateTime.Now;
        var todayStart = now.Date;
        var todayEnd = todayStart.AddDays(1);
        var monthAgo = now.AddDays(-30);

        // The catalog query and its projection match ServiceCatalog, so the agenda reply carries
        // the same service list.
        var servicesCatalog = await db.Products.Where(p =>
                (p.OperationType == client || p.BusinessMode == client) &&
                p.BusinessMode != "Solo Ventas" &&
                p.BusinessMode != "Restaurante" &&
                p.BusinessMode != "Comercio" &&
                p.Active)
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                id = p.Id,
                name = p.Name,
                category = p.Category.Name,
                service_price_cents = p.PriceCents,
                service_category = p.Category.Name,
                price_cents = p.PriceCents,
                default_duration_minutes = p.DefaultDurationMinutes,
                capacity = p.Capacity,
                requires_staff = p.RequiresStaff
            })
            .ToListAsync();

        // The agenda is wider than ActiveServiceAppointments: all of today's appointments whatever
        // their status, future ones not finished or cancelled, those finished in the last 30 days,
        // and invoiced ones from today onward. Because the windows are joined with OR, an
        // appointment matching several of them appears once.
        var appointments = await db.ServiceAppointments
            .Where(a => a.OperationType == client && (
                (a.ScheduledAt >= todayStart && a.ScheduledAt < todayEnd) ||
                (a.Status != "Terminado" && a.Status != "Cancelado" && a.ScheduledAt >= now) ||
                (a.ScheduledAt >= monthAgo && a.ScheduledAt < todayEnd && a.Status == "Terminado") ||
                (a.ScheduledAt >= todayStart && a.Status == "Facturado")))
            .OrderBy(a => a.ScheduledAt)
            .Select(a => new
            {
                id = a.Id,
                customer_id = a.CustomerId,
                customer = a.CustomerId == null ? "Walk-in" : a.Customer!.Name,
                service = a.Product.Name,
                service_price_cents = a.BaseAmountCents,
                service_final_price_cents = a.FinalAmountCents,
                scheduled_at = a.ScheduledAt,
                scheduled_end_at = a.ScheduledEndAt,
                status = a.Status,
                notes = a.Notes,
                car_wash_plate = a.Notes == null ? null : ((a.Notes.Contains("Placa:") && a.Notes.Contains("|c="))
                    ? a.Notes.Substring(a.Notes.IndexOf("Placa:") + 6,
                        a.Notes.IndexOf("|c=") - (a.Notes.IndexOf("Placa:") + 6))
                    : (a.Notes.Contains("Placa:")
                        ? a.Notes.Substring(a.Notes.IndexOf("Placa:") + 6)
                        : null)),
                car_wash_type = a.Notes == null ? null : (a.Notes.Contains("|t=")
                    ? (a.Notes.IndexOf("|s=") >= 0
                        ? a.Notes.Substring(a.Notes.IndexOf("|t=") + 3, a.Notes.IndexOf("|s=") - (a.Notes.IndexOf("|t=") + 3))
                        : a.Notes.Substring(a.Notes.IndexOf("|t=") + 3))
                    : null),
                car_wash_model = a.Notes == null ? null : (a.Notes.Contains("|m=")
                    ? (a.Notes.IndexOf("|t=") >= 0
                        ? a.Notes.Substring(a.Notes.IndexOf("|m=") + 3, a.Notes.IndexOf("|t=") - (a.Notes.IndexOf("|m=") + 3))
                        : a.Notes.Substring(a.Notes.IndexOf("|m=") + 3))
                    : null),
                car_wash_color = a.Notes == null ? null : (a.Notes.Contains("|c=")
                    ? (a.Notes.IndexOf("|m=") >= 0
                        ? a.Notes.Substring(a.Notes.IndexOf("|c=") + 3, a.Notes.IndexOf("|m=") - (a.Notes.IndexOf("|c=") + 3))
                        : a.Notes.Substring(a.Notes.IndexOf("|c=") + 3))
                    : null),
                sale_request_id = a.SaleRequestId
            })
            .ToListAsync();

        return new { services = servicesCatalog, appointments };
    }

    /// <summary>
    /// A null id tells SaveServiceAppointment to create a new appointment.
    /// </summary>
    public async Task<object> CreateServiceAppointment(MobileUser user, JsonElement input) =>
        await SaveServiceAppointment(user, input, null);

    /// <summary>
    /// The id is read before saving and must be at least 1.
    /// </summary>
    public async Task<object> UpdateServiceAppointment(MobileUser user, JsonElement input) =>
        await SaveServiceAppointment(user, input, (int)MobileJson.Number(input, "id", 1, int.MaxValue));

    public async Task<object> ServiceAppointmentCheckout(MobileUser user, JsonElement input)
    {
        // Both the Sales and the Catalog scopes are passed to Require, since this method creates a
        // sale from an appointment.
        user.Require(MobileScopes.Sales, MobileScopes.Catalog);
        if (!user.Store.IsServicesStore)
        {
            throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este tipo de negocio.");
        }

        var id = (int)MobileJson.Number(input, "id", 1);
        // updated_at serves as an optimistic-concurrency token: it is tagged as UTC and must equal
        // the stored UpdatedAt exactly, or the checkout stops with 409 so the client reloads
        // first.
        var updatedAt = DateTime.SpecifyKind(MobileJson.Time(input, "updated_at"), DateTimeKind.Utc);
        var existing = await db.ServiceAppointments.SingleOrDefaultAsync(a => a.Id == id)
            ?? throw new MobileError(404, "service_appointment_not_found", "La cita no existe.");
        if (existing.UpdatedAt != updatedAt)
        {
            throw new MobileError(409, "service_appointment_changed", "La cita cambió. Actualiza antes de cobrar.");
        }
        // Invoiced and cancelled appointments are final and cannot be charged again.
        if (existing.Status is "Facturado" or "Cancelado")
        {
            throw new MobileError(409, "service_appointment_closed", "La cita ya fue facturada o cancelada.");
        }

        // Parsear cliente
        var customer = MobileJson.Text(input, "customer");
        int? customerId = null;
        // "Walk-in" means no customer. Any other name is matched exactly against active customers,
        // the lowest Id wins among duplicates, and a name with no match leaves customerId null
        // without an error.
        if (customer != "Walk-in")
        {
            var c = await db.Customers.AsNoTracking().Where(c => c.Name == customer && c.Active).OrderBy(c => c.Id).FirstOrDefaultAsync();
            customerId = c?.Id;
        }

        // Obtener plan de pago
        string paymentPlan = "cash";
        // Only "cash", "credit" and "mixed" are kept after trimming and lowercasing; a missing
        // value, a non-string value or any other text falls back to "cash".
        if (input.TryGetProperty("payment_plan", out var paymentPlanValue) && paymentPlanValue.ValueKind == JsonValueKind.String)
        {
            var raw = paymentPlanValue.GetString()?.Trim().ToLowerInvariant();
            paymentPlan = raw is "cash" or "credit" or "mixed" ? raw! : "cash";
        }
        // Plans that include credit need a customer, which rules out walk-ins and unmatched names.
        if (paymentPlan is "credit" or "mixed" && customerId is null)
        {
            throw new MobileError(409, "customer_required_for_credit", "Selecciona un cliente antes de confirmar un pago que incluye crédito.");
        }

        // Obtener pago en efectivo, transferencia y/o crédito
        long cashCents = 0;
        long transferCents = 0;
        long cardCents = 0;
        long creditCents = 0;
        // Each amount stays 0 when absent or when it is not an integer that fits in a long;
        // negatives are rejected right after.
        if (input.TryGetProperty("cash_cents", out var cashValue) &&
            cashValue.TryGetInt64(out var cash))
        {
            cashCents = cash;
        }
        if (input.TryGetProperty("transfer_cents", out var transferValue) &&
            transferValue.TryGetInt64(out var transfer))
        {
            transferCents = transfer;
        }
        if (input.TryGetProperty("card_cents", out var cardValue) &&
            cardValue.TryGetInt64(out var card))
        {
            cardCents = card;
        }
        if (input.TryGetProperty("credit_cents", out var creditValue) &&
            creditValue.TryGetInt64(out var credit))
        {
            creditCents = credit;
        }
        if (cashCents < 0) throw new MobileError(422, "cash_invalid", "El efectivo no puede ser negativo.");
        if (transferCents < 0) throw new MobileError(422, "transfer_invalid", "La transferencia no puede ser negativa.");
        if (cardCents < 0) throw new MobileError(422, "card_invalid", "La tarjeta no puede ser negativa.");
        if (creditCents < 0) throw new MobileError(422, "credit_invalid", "El crédito no puede ser negativo.");
        switch (paymentPlan)
        {
            // A cash plan drops any credit and card amounts but keeps cash and transfer as sent.
            case "cash":
                creditCents = 0;
                cardCents = 0;
                break;
            // A credit plan must carry no cash or transfer and a positive credit amount; card is
            // not checked here.
            case "credit":
                if (cashCents > 0 || transferCents > 0 || creditCents <= 0)
                    throw new MobileError(409, "mixed_requires_payment", "Con plan de pago mixto captura efectivo, transferencia o crédito total mayor que cero.");
                break;
            // This branch can only be "mixed", which requires a positive credit amount.
            default:
                if (creditCents <= 0)
                    throw new MobileError(409, "mixed_requires_payment", "Con plan de pago mixto captura efectivo, transferencia o crédito total mayor que cero.");
                break;
        }

        // Unless the store's mode is cashless, an open drawer session is required, whatever the
        // payment plan.
        var useCashDrawer = !BusinessTypeRules.IsCashlessMode(user.Store.BusinessMode);

        // Obtener número de caja
        int? cashRegisterNumber = null;
        if (useCashDrawer && input.TryGetProperty("cash_register_id", out var regValue) &&
            regValue.TryGetInt32(out var regId))
        {
            // Any integer cash_register_id triggers the lookup. The session used is the most
            // recently opened one that is still uncounted on that active drawer.
            var activeSession = await db.CashDrawerSessions
                .AsNoTracking()
                .Where(s => s.CashDrawer != null && s.CashDrawer.Id == regId && s.CashDrawer.Active && s.ClosingCountedCents == null)
                .OrderByDescending(s => s.OpenedAt)
                .FirstOrDefaultAsync();
            if (activeSession != null)
            {
                // The id of the open session, not the drawer id, is what goes to checkout as
                // cashRegisterNumber.
                cashRegisterNumber = activeSession.Id;
            }
        }
        if (useCashDrawer && cashRegisterNumber is null)
        {
            throw new MobileError(409, "drawer_required_for_cash", "Debes abrir caja antes de cobrar una cita con efectivo o mixto. Abre la caja desde el panel principal.");
        }

        // Obtener cuenta bancaria
        int? bankAccountId = null;
        // An unknown or inactive bank account is dropped to null silently instead of failing the
        // checkout.
        if (input.TryGetProperty("bank_account_id", out var bankValue) &&
            bankValue.TryGetInt32(out var bankId))
        {
            var bankAccountExists = await db.BankAccounts.AsNoTracking().AnyAsync(b => b.Id == bankId && b.Active);
            bankAccountId = bankAccountExists ? bankId : null;
        }

        // Any CheckoutException is rethrown as a MobileError with the same status, code and
        // message.
        try
        {
            // The request id is the client's request_id when it parses as a Guid, otherwise one
            // derived from the serialized body by CheckoutService.DeterministicRequest. The sale
            // has a single line, quantity 1 at the appointment's FinalAmountCents, and is recorded
            // with the "efectivo" method plus the split amounts.
            var sale = await checkout.CheckoutAsync(user.Operator.Username,
                input.TryGetProperty("request_id", out var request) && request.TryGetGuid(out var guid) ? guid : CheckoutService.DeterministicRequest(JsonSerializer.Serialize(input)),
                "efectivo",
                trustedLines: [new TrustedSaleLine(TenantDefaults.Id, existing.ProductId, 1m, existing.FinalAmountCents, 0, 0, null)],
                customerId: customerId,
                paymentPlan: paymentPlan,
                cashRegisterNumber: cashRegisterNumber,
                bankAccountId: bankAccountId,
                cashCents: cashCents,
                transferCents: transferCents,
                cardCents: cardCents,
                creditCents: creditCents,
                pushToInventoryPos: false,
                source: "mobile",
                discountCodeId: null);
            // The sale origin and the appointment's move to "Facturado" with its InvoiceId and a
            // new UpdatedAt are written together by the one SaveChangesAsync below, after the sale
            // already exists.
            db.SaleOrigins.Add(new SaleOrigin
            {
                SaleId = sale.Id,
                Kind = "restaurante",
                Description = "Cita Panel de Servicios"
            });
            existing.Status = "Facturado";
            existing.InvoiceId = sale.Id;
            existing.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // idempotent reports sale.Replayed, and the reply repeats the appointment id with its
            // new status and invoice id.
            return new { base_cents = sale.SubtotalCents, tax_cents = sale.TaxCents, total_cents = sale.TotalCents, payment = sale.PaymentMethod, idempotent = sale.Replayed, ok = true, id = existing.Id, status = "Facturado", invoice_id = sale.Id };
        }
        catch (CheckoutException exception) { throw new MobileError(exception.StatusCode, exception.Code, exception.Message); }
    }
}
