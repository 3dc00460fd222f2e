/*
 * Serves the restaurant order-ticket page: it lists active tables, products, modifier groups and
 * open orders, and handles creating, editing, extending, re-statusing, transferring and deleting
 * orders. Every handler first returns 404 unless the tenant is a restaurant. The create handler
 * collects all validation problems in ModelState and re-renders the page, which is why it calls
 * LoadAsync before validating. The other handlers stop at the first problem and report it through
 * Error, a TempData toast followed by a redirect. Table seating, refresh and transfer go through
 * DiningRoom, and its CheckoutException messages are shown to the user.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Restaurante;

public sealed class ComandasModel(PosDbContext db, TenantContext tenant) : PageModel
{
    /// <summary>
    /// Form fields for a new order. ProductIds, Quantities and Stations are parallel lists matched
    /// by position, so entry i of each describes the same submitted row.
    /// </summary>
    [BindProperty] public int? TableId { get; set; }
    [BindProperty] public List<int> ProductIds { get; set; } = [];
    [BindProperty] public List<int> Quantities { get; set; } = [];
    [BindProperty] public List<string> Stations { get; set; } = [];
    [BindProperty] public string? CustomerName { get; set; }
    [BindProperty] public string? Note { get; set; }
    [BindProperty] public int Priority { get; set; }
    [BindProperty] public int EstimatedMinutes { get; set; } = 15;
    /// <summary>
    /// JSON object mapping a line position to the modifier option ids chosen for that line, for
    /// example {"0":["&lt;guid&gt;","&lt;guid&gt;"]}.
    /// </summary>
    [BindProperty] public string? ModifierSelectionsJson { get; set; }
    /// <summary>
    /// Display data filled by LoadAsync. These lists stay empty until it runs.
    /// </summary>
    public List<RestaurantTable> Tables { get; private set; } = [];
    public List<Product> Products { get; private set; } = [];
    public List<RestaurantModifierGroup> ModifierGroups { get; private set; } = [];
    public List<RestaurantOrder> Orders { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        await LoadAsync();

        string[] validStations = ["Cocina", "Bebidas", "Postres"];
        // Pairs each product id with the quantity at the same position, using 0 when Quantities is
        // shorter. Rows with both values unset are dropped as blank. For ProductIds [5,0,7] and
        // Quantities [2,0], the rows kept are (index 0, product 5, qty 2) and (index 2, product 7,
        // qty 0), and the second one then fails the quantity range check.
        var submittedLines = ProductIds
            .Select((productId, index) => new
            {
                Index = index,
                ProductId = productId,
                Quantity = index < Quantities.Count ? Quantities[index] : 0
            })
            .Where(x => x.ProductId > 0 || x.Quantity > 0)
            .ToList();

        if (Priority is < 0 or > 2)
        {
            ModelState.AddModelError(nameof(Priority), "Selecciona una prioridad válida.");
        }

        if (EstimatedMinutes is < 1 or > 240)
        {
            ModelState.AddModelError(nameof(EstimatedMinutes), "El tiempo estimado debe estar entre 1 y 240 minutos.");
        }

        if (submittedLines.Count == 0)
        {
            ModelState.AddModelError(nameof(ProductIds), "Agrega al menos un producto a la comanda.");
        }

        if (submittedLines.Any(x => x.ProductId <= 0))
        {
            ModelState.AddModelError(nameof(ProductIds), "Selecciona un producto en cada línea.");
        }

        if (submittedLines.Any(x => x.Quantity is < 1 or > 1000))
        {
            ModelState.AddModelError(nameof(Quantities), "Cada cantidad debe estar entre 1 y 1.000.");
        }

        // Duplicates are removed so the count comparison below still holds when the same product
        // appears on several lines.
        var productIds = submittedLines
            .Select(x => x.ProductId)
            .Where(x => x > 0)
            .Distinct()
            .ToList();

        // Only active products are loaded. A missing, inactive or unknown id therefore makes the
        // loaded count smaller than the distinct id count.
        var products = productIds.Count == 0
            ? []
            : await db.Products.AsNoTracking()
                .Where(x => x.Active && productIds.Contains(x.Id))
                .ToListAsync();

        if (products.Count != productIds.Count)
        {
            ModelState.AddModelError(nameof(ProductIds), "Uno de los productos ya no está disponible.");
        }

        Dictionary<int, List<Guid>> modifierSelections;
        try
        {
            // An empty or whitespace value means no modifiers were chosen. A JSON literal null
            // deserializes to null and is also treated as empty.
            modifierSelections = string.IsNullOrWhiteSpace(ModifierSelectionsJson)
                ? []
                : System.Text.Json.JsonSerializer.Deserialize<Dictionary<int, List<Guid>>>(ModifierSelectionsJson) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            modifierSelections = [];
            ModelState.AddModelError(nameof(ModifierSelectionsJson), "No se pudieron leer los complementos seleccionados.");
        }

        // The same option picked on several lines is queried once, so the count check compares
        // distinct ids against the active options found.
        var selectedOptions = modifierSelections.Values.SelectMany(x => x).Distinct().ToList();
        var options = selectedOptions.Count == 0
            ? []
            : await db.RestaurantModifierOptions.AsNoTracking()
                .Where(x => x.Active && selectedOptions.Contains(x.Id))
                .ToListAsync();

        if (options.Count != selectedOptions.Count)
        {
            ModelState.AddModelError(nameof(ModifierSelectionsJson), "Hay un complemento que ya no está disponible.");
        }

        // Enforces each group's MaximumSelections separately for every line. Groups come from
        // LoadAsync, so only active groups that have an active option are checked. Example: a
        // group allowing 2 and a line keyed 0 with 3 of its options adds the message for "producto
        // 1".
        foreach (var lineSelection in modifierSelections)
        {
            foreach (var group in ModifierGroups)
            {
                var selectedCount = options.Count(x => lineSelection.Value.Contains(x.Id) && x.ModifierGroupId == group.Id);
                if (selectedCount > group.MaximumSelections)
                {
                    ModelState.AddModelError(nameof(ModifierSelectionsJson), $"En el producto {lineSelection.Key + 1}, puedes seleccionar hasta {group.MaximumSelections} opciones en {group.Name}.");
                }
            }
        }

        RestaurantTable? table = null;
        if (TableId.HasValue)
        {
            // Loaded with tracking, since DiningRoom.RefreshAsync later works on this table and
            // the change must be saved together with the new order.
            table = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Id == TableId.Value && x.Active);
            if (table is null)
            {
                ModelState.AddModelError(nameof(TableId), "Selecciona una mesa disponible.");
            }
            else
            {
                try
                {
                    // Any CheckoutException from the seating check becomes a field error, so an
                    // unusable table blocks the order without throwing.
                    await DiningRoom.EnsureSeatingAsync(db, table.Id);
                }
                catch (CheckoutException exception)
                {
                    ModelState.AddModelError(nameof(TableId), exception.Message);
                }
            }
        }

        // Returning Page() keeps the entered values and shows every collected error. The lists it
        // needs were already filled by LoadAsync.
        if (!ModelState.IsValid)
        {
            return Page();
        }

        // A missing table produces a takeaway order named "Para llevar". An anonymous user is
        // recorded as "Sistema".
        var order = new RestaurantOrder
        {
            TenantId = db.CurrentTenantId,
            TableId = table?.Id,
            TableName = table?.Name ?? "Para llevar",
            CustomerName = (CustomerName ?? "").Trim(),
            Note = (Note ?? "").Trim(),
            OperatorName = User.Identity?.Name ?? "Sistema",
            Priority = Priority,
            EstimatedMinutes = EstimatedMinutes > 0 ? EstimatedMinutes : 15
        };

        for (var index = 0; index < submittedLines.Count; index++)
        {
            var line = submittedLines[index];
            // Single cannot fail at this point, because every line's product id was confirmed
            // active above and the handler returns before here if any check failed.
            var product = products.Single(x => x.Id == line.ProductId);
            // A submitted station is used only when it is one of the three known names. Otherwise
            // the station is guessed from the product's category and name.
            var selectedStation = line.Index < Stations.Count && validStations.Contains(Stations[line.Index])
                ? Stations[line.Index]
                : ResolveStation(product.CategoryName, product.Name);
            // Modifier selections are looked up by the line's position in the filtered list, not
            // by its position in the original form.
            var lineOptionIds = modifierSelections.TryGetValue(index, out var storedOptionIds) ? storedOptionIds : [];
            var lineOptions = options.Where(x => lineOptionIds.Contains(x.Id)).ToList();
            var optionPart = lineOptions.Count == 0 ? "" : "Complementos: " + string.Join(", ", lineOptions.Select(x => x.Name));
            // Puts the order note first and the modifier text second, joined by " · ", and skips
            // any empty part. Example: note "sin sal" with options Queso and Tocino gives "sin sal
            // · Complementos: Queso, Tocino".
            var lineNote = string.Join(" · ", new[] { order.Note, optionPart }.Where(x => !string.IsNullOrWhiteSpace(x)));
            order.Lines.Add(new RestaurantOrderLine
            {
                TenantId = db.CurrentTenantId,
                ProductId = product.Id,
                ProductName = product.Name,
                Station = selectedStation,
                Quantity = line.Quantity,
                Note = lineNote
            });
        }

        db.RestaurantOrders.Add(order);
        if (table is not null)
        {
            // The refresh runs after the order is added but before saving, so both are written in
            // the same SaveChangesAsync call.
            await DiningRoom.RefreshAsync(db, table.Id);
        }
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Clearing the tracker discards the unsaved order and table changes before redirecting
            // with the error toast.
            db.ChangeTracker.Clear();
            return Error("La mesa o el pedido cambió. Recarga antes de enviar la comanda.");
        }

        TempData["ToastSuccess"] = $"Comanda creada para {order.TableName} con {order.Lines.Count} producto(s).";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostStatusAsync(Guid id, string status)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        // Only these four statuses can be set through this handler. Any other value returns 400
        // before the database is read.
        string[] valid = ["Pendiente", "En preparación", "Lista", "Entregada"];
        if (!valid.Contains(status))
        {
            return BadRequest();
        }

        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == id);
        if (order is null)
        {
            return NotFound();
        }

        // The order's current status must belong to CocinaModel.States, otherwise the handler
        // answers 409 with a message instead of changing it.
        if (!CocinaModel.States.Contains(order.Status))
        {
            return new ConflictObjectResult("La comanda ya fue cerrada o cobrada.");
        }

        order.Status = status;
        if (status == "Cerrada")
        {
            order.ClosedUtc = DateTime.UtcNow;
            if (order.TableId is { } tableId)
            {
                var table = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Id == tableId);
                if (table is not null) table.Status = "Disponible";
            }
        }
        await db.SaveChangesAsync();
        // The short id is the first six hex digits of the Guid in "N" format, uppercased. For
        // example, 3f2a9c… becomes 3F2A9C.
        var shortId = order.Id.ToString("N")[..6].ToUpperInvariant();
        TempData["ToastSuccess"] = $"Pedido #{shortId}: cambió a {status.ToLowerInvariant()}.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAddLineAsync(Guid id, int productId, int quantity, string? note, List<Guid> modifierOptionIds)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        if (quantity is < 1 or > 1000)
        {
            return Error("La cantidad debe estar entre 1 y 1.000.");
        }

        // Closed and voided orders cannot receive new lines, and an inactive product is treated
        // the same as a missing one.
        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == id && x.Status != "Cerrada" && x.Status != "Anulada");
        var product = await db.Products.AsNoTracking().SingleOrDefaultAsync(x => x.Id == productId && x.Active);
        if (order is null || product is null)
        {
            return Error("La comanda o el producto ya no están disponibles.");
        }

        // A null list is treated as no modifiers, and repeated ids count once.
        var selectedIds = (modifierOptionIds ?? []).Distinct().ToList();
        var selectedOptions = selectedIds.Count == 0
            ? []
            : await db.RestaurantModifierOptions.AsNoTracking()
                .Where(x => x.Active && selectedIds.Contains(x.Id))
                .ToListAsync();

        if (selectedOptions.Count != selectedIds.Count)
        {
            return Error("Uno de los complementos ya no está disponible.");
        }

        // Only active groups are checked, so options whose group is inactive are not limited by
        // any maximum.
        var groups = await db.RestaurantModifierGroups.AsNoTracking()
            .Where(x => x.Active && selectedOptions.Select(o => o.ModifierGroupId).Contains(x.Id))
            .ToListAsync();

        foreach (var group in groups)
        {
            var selectedCount = selectedOptions.Count(x => x.ModifierGroupId == group.Id);
            if (selectedCount > group.MaximumSelections)
            {
                return Error($"En {group.Name} puedes seleccionar hasta {group.MaximumSelections} complementos.");
            }
        }

        // Option names are sorted, so the same choice always yields the same note text regardless
        // of submission order. That matters for the merge lookup below.
        var optionPart = selectedOptions.Count == 0
            ? ""
            : "Complementos: " + string.Join(", ", selectedOptions.OrderBy(x => x.Name).Select(x => x.Name));
        var cleanNote = string.Join(" · ", new[] { (note ?? "").Trim(), optionPart }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // A line is merged when the product and the full note match exactly, and its quantity
        // grows. If more than one line matches, the first one found grows.
        var existing = await db.RestaurantOrderLines
            .FirstOrDefaultAsync(x => x.RestaurantOrderId == order.Id && x.ProductId == product.Id && x.Note == cleanNote);

        if (existing is not null)
        {
            existing.Quantity += quantity;
        }
        else
        {
            db.RestaurantOrderLines.Add(new RestaurantOrderLine
            {
                TenantId = db.CurrentTenantId,
                RestaurantOrderId = order.Id,
                ProductId = product.Id,
                ProductName = product.Name,
                Station = ResolveStation(product.CategoryName, product.Name),
                Quantity = quantity,
                Note = cleanNote
            });
        }

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Pending line changes are dropped so the redirect leaves no half-applied state in the
            // context.
            db.ChangeTracker.Clear();
            return Error("No se pudo agregar el producto a la comanda. Recarga la vista e inténtalo de nuevo.");
        }
        TempData["ToastSuccess"] = "Producto agregado a la comanda.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditAsync(Guid id, string? customerName, string? note,
        List<int> productIds, List<int> quantities, List<string> lineNotes)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        var order = await db.RestaurantOrders
            .Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.Status != "Cerrada" && x.Status != "Anulada");
        if (order is null)
        {
            return Error("La comanda ya no está disponible para editar.");
        }

        // Uses the same positional pairing as the create handler, with line notes trimmed and
        // missing ones treated as empty. Modifier selections are not processed here, so each line
        // keeps exactly the note text submitted.
        var submittedLines = productIds
            .Select((productId, index) => new
            {
                ProductId = productId,
                Quantity = index < quantities.Count ? quantities[index] : 0,
                Note = index < lineNotes.Count ? (lineNotes[index] ?? "").Trim() : ""
            })
            .Where(x => x.ProductId > 0 || x.Quantity > 0)
            .ToList();
        if (submittedLines.Count == 0)
        {
            return Error("La comanda debe conservar al menos un producto.");
        }
        if (submittedLines.Any(x => x.ProductId <= 0 || x.Quantity is < 1 or > 1000))
        {
            return Error("Revisa los productos y cantidades de la comanda.");
        }

        var ids = submittedLines.Select(x => x.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(x => x.Active && ids.Contains(x.Id)).ToListAsync();
        if (products.Count != ids.Count)
        {
            return Error("Uno de los productos ya no está disponible.");
        }

        order.CustomerName = (customerName ?? "").Trim();
        order.Note = (note ?? "").Trim();
        // Remembers one station per product, taken from the first existing line, so stations
        // survive the rebuild of the lines. Lines without a product are grouped under key 0.
        var existingStations = order.Lines
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key ?? 0, g => g.First().Station);
        // All existing lines are deleted and recreated from the form, so the submitted list
        // replaces the order's contents completely.
        db.RestaurantOrderLines.RemoveRange(order.Lines);
        order.Lines.Clear();
        foreach (var line in submittedLines)
        {
            var product = products.Single(x => x.Id == line.ProductId);
            order.Lines.Add(new RestaurantOrderLine {
                TenantId = db.CurrentTenantId,
                RestaurantOrderId = order.Id,
                ProductId = product.Id,
                ProductName = product.Name,
                Station = existingStations.GetValueOrDefault(product.Id) ?? ResolveStation(product.CategoryName, product.Name),
                Quantity = line.Quantity,
                Note = line.Note
            });
        }
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Pedido #{order.Id.ToString("N")[..6].ToUpperInvariant()} actualizado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTransferAsync(Guid id, int? tableId)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        try
        {
            // DiningRoom.TransferAsync does the move and the save. Its CheckoutException and
            // DbUpdateException are both turned into toasts after clearing the tracker.
            await DiningRoom.TransferAsync(db, id, tableId);
            TempData["ToastSuccess"] = "Comanda trasladada.";
        }
        catch (CheckoutException exception)
        {
            db.ChangeTracker.Clear();
            return Error(exception.Message);
        }
        catch (DbUpdateException)
        {
            db.ChangeTracker.Clear();
            return Error("Las mesas cambiaron. Recarga y vuelve a intentarlo.");
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }

        var order = await db.RestaurantOrders
            .Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.Status != "Cerrada" && x.Status != "Anulada");
        if (order is null)
        {
            return Error("La comanda ya no existe o ya fue cerrada.");
        }

        if (order.TableId is { } tableId)
        {
            // The table refresh is requested while the order still exists, passing the order's id
            // and false, before the order and its lines are removed.
            await DiningRoom.RefreshAsync(db, tableId, order.Id, false);
        }
        db.RestaurantOrderLines.RemoveRange(order.Lines);
        db.RestaurantOrders.Remove(order);
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Pedido #{order.Id.ToString("N")[..6].ToUpperInvariant()} eliminado.";
        return RedirectToPage();
    }

    /// <summary>
    /// Chooses a station by keyword search in the lowercased category and product name. Drink words
    /// are checked before dessert words, so "Postres Café con torta" resolves to Bebidas. Anything
    /// unmatched goes to Cocina.
    /// </summary>
    private static string ResolveStation(string category, string productName)
    {
        var value = (category + " " + productName).ToLowerInvariant();
        if (value.Contains("bebida") || value.Contains("café") || value.Contains("cafe") || value.Contains("jugo") || value.Contains("refresco") || value.Contains("coctel"))
        {
            return "Bebidas";
        }
        if (value.Contains("postre") || value.Contains("dulce") || value.Contains("torta") || value.Contains("brownie") || value.Contains("helado"))
        {
            return "Postres";
        }
        return "Cocina";
    }

    /// <summary>
    /// Failures outside the create form are reported this way: the message is stored for the next
    /// request and the page redirects back to itself.
    /// </summary>
    private IActionResult Error(string message)
    {
        TempData["ToastError"] = message;
        return RedirectToPage();
    }

    /// <summary>
    /// Loads the data the page renders. Modifier groups appear only when active and holding at
    /// least one active option. Orders are limited to the 100 most recent that are not closed or
    /// voided, each with its lines.
    /// </summary>
    private async Task LoadAsync()
    {
        Tables = await db.RestaurantTables.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        Products = await db.Products.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        ModifierGroups = await db.RestaurantModifierGroups.AsNoTracking()
            .Include(x => x.Options)
            .Where(x => x.Active && x.Options.Any(o => o.Active))
            .OrderBy(x => x.Name)
            .ToListAsync();
        Orders = await db.RestaurantOrders.AsNoTracking()
            .Include(x => x.Lines)
            .Where(x => x.Status != "Cerrada" && x.Status != "Anulada")
            .OrderByDescending(x => x.CreatedUtc)
            .Take(100)
            .ToListAsync();
    }
}
