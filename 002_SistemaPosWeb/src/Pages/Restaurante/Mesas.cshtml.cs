/*
 * Runs a restaurant's table-management page: it creates, renames and switches tables on or off,
 * adds named spaces, and passes dining-room operations (join, separate, transfer, reserve, split,
 * reservation status) to DiningRoom. Every handler checks tenant.IsRestaurant before touching the
 * database. Handlers that render the page call LoadAsync, which first runs LoadOperationsAsync to
 * fill the map collections that GroupMembers and MapStatus read while the view renders, and then
 * loads the sortable table list. Posting handlers redirect with a TempData toast, except create
 * and edit, which re-render the page so field errors can be shown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Restaurante;

public sealed class MesasModel(PosDbContext db, TenantContext tenant) : PageModel
{
    [BindProperty] public string Name { get; set; } = "";
    [BindProperty] public string SpaceName { get; set; } = "Sala";
    [BindProperty] public string NewSpaceName { get; set; } = "";
    [BindProperty] public int Capacity { get; set; } = 4;
    [BindProperty] public int EditId { get; set; }
    /// <summary>
    /// The edit handler finds the row by this name after trimming, so it must match the stored name
    /// exactly.
    /// </summary>
    [BindProperty] public string EditOriginalName { get; set; } = "";
    [BindProperty] public string EditName { get; set; } = "";
    [BindProperty] public string EditSpaceName { get; set; } = "Sala";
    [BindProperty] public int EditCapacity { get; set; } = 4;
    public List<RestaurantTable> Tables { get; private set; } = [];
    public List<string> Spaces { get; private set; } = [];
    /// <summary>
    /// Set only by LoadAsync, which runs on every path that returns Page(); null! keeps the
    /// compiler from requiring a value before then.
    /// </summary>
    public SistemaPos.Web.Services.TableState Table { get; private set; } = null!;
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
            TempData["ToastError"] = "Esta tienda no está configurada como restaurante.";
            return RedirectToPage();
        }
        // The name is trimmed before the range check, so a name of only spaces becomes "" with
        // length 0 and fails.
        Name = (Name ?? "").Trim();
        if (Name.Length is < 1 or > 60)
        {
            ModelState.AddModelError(nameof(Name), "Escribe un nombre para la mesa.");
        }
        if (Capacity is < 1 or > 100)
        {
            ModelState.AddModelError(nameof(Capacity), "La capacidad debe estar entre 1 y 100 personas.");
        }
        // A blank space falls back to "Sala" rather than causing an error.
        SpaceName = string.IsNullOrWhiteSpace(SpaceName) ? "Sala" : SpaceName.Trim();
        if (SpaceName.Length > 60)
        {
            ModelState.AddModelError(nameof(SpaceName), "El espacio es demasiado largo.");
        }
        // The duplicate check runs even when earlier fields failed, so every error shows at once;
        // it also counts inactive tables.
        var exists = await db.RestaurantTables.AnyAsync(x => x.Name == Name);
        if (exists)
        {
            ModelState.AddModelError(nameof(Name), "Ya existe una mesa con ese nombre.");
        }
        // The page re-renders instead of redirecting so that bound values and ModelState messages
        // survive; LoadAsync is needed because the lists are empty on a POST.
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }
        db.RestaurantTables.Add(new RestaurantTable { TenantId = db.CurrentTenantId, Name = Name, SpaceName = SpaceName, Capacity = Capacity });
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex)
        {
            // The inner exception's message is preferred because the database provider's error
            // text is usually found there.
            TempData["ToastError"] = "No se pudo crear la mesa. " + (ex.InnerException?.Message ?? ex.Message);
            await LoadAsync();
            return Page();
        }
        catch (Exception ex)
        {
            TempData["ToastError"] = "No se pudo crear la mesa. " + ex.Message;
            await LoadAsync();
            return Page();
        }
        TempData["ToastSuccess"] = "Mesa creada correctamente.";
        // Redirecting after success means a browser refresh does not post the form again; the
        // toast is carried across in TempData.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditAsync()
    {
        if (!tenant.IsRestaurant)
        {
            TempData["ToastError"] = "Esta tienda no está configurada como restaurante.";
            return RedirectToPage();
        }
        var original = (EditOriginalName ?? "").Trim();
        var name = (EditName ?? "").Trim();
        var space = string.IsNullOrWhiteSpace(EditSpaceName) ? "Sala" : EditSpaceName.Trim();
        if (original is not { Length: > 0 and <= 60 })
        {
            ModelState.AddModelError(nameof(EditOriginalName), "Mesa inválida.");
        }
        if (name is not { Length: >= 1 and <= 60 })
        {
            ModelState.AddModelError(nameof(EditName), "Escribe un nombre para la mesa.");
        }
        if (EditCapacity is < 1 or > 100)
        {
            ModelState.AddModelError(nameof(EditCapacity), "La capacidad debe estar entre 1 y 100 personas.");
        }
        if (space.Length > 60)
        {
            ModelState.AddModelError(nameof(EditSpaceName), "El espacio es demasiado largo.");
        }
        // A missing row ends the request with a toast, even if field errors were found, because
        // the form no longer has a row to edit.
        var table = await db.RestaurantTables.FirstOrDefaultAsync(x => x.Name == original);
        if (table is null)
        {
            TempData["ToastError"] = "La mesa ya no existe. Recarga la pantalla.";
            return RedirectToPage();
        }
        // The table itself is excluded, so saving without changing the name does not count as a
        // duplicate.
        var exists = await db.RestaurantTables.AnyAsync(x => x.Id != table.Id && x.Name == name);
        if (exists)
        {
            ModelState.AddModelError(nameof(EditName), "Ya existe una mesa con ese nombre.");
        }
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }
        db.ApplyAudit(table);
        table.Name = name;
        table.SpaceName = space;
        table.Capacity = EditCapacity;
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            await db.Entry(table)
                .ReloadAsync();
            TempData["ToastError"] = "Los datos de la mesa cambiaron. Recarga y vuelve a intentarlo.";
            return RedirectToPage();
        }
        catch (DbUpdateException ex)
        {
            TempData["ToastError"] = "No se pudo guardar la mesa. " + (ex.InnerException?.Message ?? ex.Message);
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            TempData["ToastError"] = "No se pudo guardar la mesa. " + ex.Message;
            return RedirectToPage();
        }
        // Orders and reservations refer to a table by TableId, so a rename leaves their links
        // intact.
        TempData["ToastSuccess"] = "Mesa actualizada. Historial conservado por ID, no por nombre.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreateSpaceAsync()
    {
        if (!tenant.IsRestaurant)
        {
            TempData["ToastError"] = "Esta tienda no está configurada como restaurante.";
            return RedirectToPage();
        }
        // Space names need 2–60 characters after trimming, one more than a table name. Errors come
        // back as a redirect toast, not as field errors.
        NewSpaceName = (NewSpaceName ?? "").Trim();
        if (NewSpaceName.Length is < 2 or > 60)
        {
            TempData["ToastError"] = "Escribe un nombre de espacio válido.";
            return RedirectToPage();
        }
        // Only active spaces count as duplicates, so an inactive space with the same name does not
        // block a new one.
        var exists = await db.RestaurantSpaces.AnyAsync(x => x.Name == NewSpaceName && x.Active);
        if (exists)
        {
            TempData["ToastWarning"] = "Ese espacio ya existe.";
            return RedirectToPage();
        }
        db.RestaurantSpaces.Add(new RestaurantSpace { TenantId = db.CurrentTenantId, Name = NewSpaceName });
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex)
        {
            TempData["ToastError"] = "No se pudo crear el espacio. " + (ex.InnerException?.Message ?? ex.Message);
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            TempData["ToastError"] = "No se pudo crear el espacio. " + ex.Message;
            return RedirectToPage();
        }
        TempData["ToastSuccess"] = $"Espacio «{NewSpaceName}» creado.";
        return RedirectToPage();
    }
    /// <summary>
    /// Switching a table off is refused while open orders exist; switching it on is never checked.
    /// </summary>
    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        if (!tenant.IsRestaurant)
        {
            TempData["ToastError"] = "Esta tienda no está configurada como restaurante.";
            return RedirectToPage();
        }
        var table = await db.RestaurantTables.FirstOrDefaultAsync(x => x.Id == id);
        if (table is null)
        {
            TempData["ToastError"] = "La mesa ya no existe.";
            return RedirectToPage();
        }
        var wasActive = table.Active;
        if (wasActive)
        {
            // Orders are counted across every table id that DiningRoom.MembersAsync returns for
            // this table, not only on the table itself.
            var members = await SistemaPos.Web.Services.DiningRoom.MembersAsync(db, id);
            var count = await db.RestaurantOrders.CountAsync(x
                => x.TableId != null
                && members.Contains(x.TableId.Value)
                && SistemaPos.Web.Services.DiningRoom.ActiveStates.Contains(x.Status));
            if (count > 0)
            {
                TempData["ToastError"] = "No puedes desactivar una mesa con comandas abiertas.";
                return RedirectToPage();
            }
        }
        db.ApplyAudit(table);
        table.Active = !wasActive;
        await db.SaveChangesAsync(); TempData["ToastSuccess"] = wasActive ? "Mesa desactivada." : "Mesa activada correctamente.";
        return RedirectToPage();
    }
    private async Task LoadAsync()
    {
        await LoadOperationsAsync();
        // The sort column comes from the request and defaults to "name"; any value the switch does
        // not list also sorts by Name.
        Table = new(Request, "name", ["name", "space", "capacity", "status"], false);
        IQueryable<RestaurantTable> query = db.RestaurantTables.AsNoTracking();
        var ordered = Table.Sort switch
        {
            "capacity" => Table.Order(query, x => x.Capacity),
            "space" => Table.Order(query, x => x.SpaceName),
            "status" => Table.Order(query, x => x.Status),
            _ => Table.Order(query, x => x.Name)
        };
        // ThenBy(Id) breaks ties, so two tables with capacity 4 always come back in the same
        // order.
        Tables = await Table.LoadAsync(query, ordered.ThenBy(x => x.Id));
        var savedSpaces = await db.RestaurantSpaces.AsNoTracking()
            .Where(x => x.Active).OrderBy(x => x.Name).Select(x => x.Name).ToListAsync();
        // The list merges saved active spaces, the spaces of the loaded tables and three defaults.
        // It drops blanks, removes case-insensitive duplicates keeping the first seen, then sorts.
        // For example, a saved "terraza" hides the default "Terraza".
        Spaces = savedSpaces.Concat(Tables.Select(x => x.SpaceName)).Concat(["Sala", "Terraza", "Patio"])
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Filled by LoadOperationsAsync and read by GroupMembers and MapStatus while the page renders.
    /// </summary>
    public List<RestaurantTable> MapTables { get; private set; } = [];
    public List<RestaurantTableLink> Links { get; private set; } = [];
    public List<RestaurantOrder> ActiveOrders { get; private set; } = [];
    public List<RestaurantReservation> Reservations { get; private set; } = [];
    public List<RestaurantReservation> CurrentReservations { get; private set; } = [];
    public List<RestaurantReservation> ReservationAlerts { get; private set; } = [];

    /// <summary>
    /// JSON for client polling. "alerts" covers reservations starting from 120 minutes ago to 30
    /// minutes ahead, cancelled ones excluded; at 20:00 UTC that is 18:00–20:30. "weekly" covers
    /// the past seven days of attended or completed ones.
    /// </summary>
    public async Task<IActionResult> OnGetReservationAlertsAsync()
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }
        var now = DateTime.UtcNow;
        var from = now.AddMinutes(-120); var to = now.AddMinutes(30); var weekFrom = now.AddDays(-7);
        var alerts = await db.RestaurantReservations.AsNoTracking().Where(x => x.StartsUtc >= from && x.StartsUtc <= to && x.Status != "Cancelada").OrderBy(x => x.StartsUtc).ToListAsync();
        var weekly = await db.RestaurantReservations.AsNoTracking().Where(x => x.StartsUtc >= weekFrom && x.StartsUtc <= now && (x.Status == "Atendida" || x.Status == "Completada")).OrderBy(x => x.StartsUtc).ToListAsync();
        const string format = "dddd d 'de' MMMM, h:mm tt";
        var colombia = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        // SpecifyKind marks the stored times as UTC, so the "O" format ends in Z and
        // ConvertTimeFromUtc accepts them. The table falls back to its TableId when the Table
        // navigation is null.
        return new JsonResult(new
        {
            alerts = alerts.Select(x => new { id = x.Id, version = x.Version, table = x.Table?.Name ?? x.TableId.ToString(), guest = x.GuestName, status = x.Status, startsUtc = DateTime.SpecifyKind(x.StartsUtc, DateTimeKind.Utc).ToString("O"), endsUtc = DateTime.SpecifyKind(x.EndsUtc, DateTimeKind.Utc).ToString("O"), when = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(x.StartsUtc, DateTimeKind.Utc), colombia).ToString(format, new System.Globalization.CultureInfo("es-CO")) }),
            weekly = weekly.Select(x => new { id = x.Id, version = x.Version, table = x.Table?.Name ?? x.TableId.ToString(), guest = x.GuestName, status = x.Status, startsUtc = DateTime.SpecifyKind(x.StartsUtc, DateTimeKind.Utc).ToString("O"), endsUtc = DateTime.SpecifyKind(x.EndsUtc, DateTimeKind.Utc).ToString("O"), when = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(x.StartsUtc, DateTimeKind.Utc), colombia).ToString("dddd d MMM, h:mm tt", new System.Globalization.CultureInfo("es-CO")) })
        });
    }

    /// <summary>
    /// Works on the in-memory Links. A table with no link is a group of one; otherwise the result
    /// holds every table sharing its GroupId. With links (3,g) and (5,g), GroupMembers(5) gives
    /// [3,5] and GroupMembers(7) gives [7].
    /// </summary>
    public List<int> GroupMembers(int id)
    {
        var group = Links.FirstOrDefault(l => l.TableId == id)?.GroupId;

        return group is null ? [id] : Links.Where(l => l.GroupId == group).Select(l => l.TableId).ToList();
    }
    /// <summary>
    /// Status checks run in order: inactive, then occupied, then reserved, then available. Any
    /// member of the group with an open order or a current "Atendida" reservation makes the whole
    /// group occupied. Because CurrentReservations holds only started ones, a booking later today
    /// does not show the table as reserved.
    /// </summary>
    public string MapStatus(RestaurantTable table)
    {
        if (!table.Active)
        {
            return "Inactiva";
        }
        var members = GroupMembers(table.Id);
        if (ActiveOrders.Any(o => o.TableId.HasValue && members.Contains(o.TableId.Value)) ||
            CurrentReservations.Any(r => members.Contains(r.TableId) && r.Status == "Atendida"))
        {
            return "Ocupada";
        }
        if (!CurrentReservations.Any(r => members.Contains(r.TableId) && r.Status == "Confirmada"))
        {
            return "Disponible";
        }
        return "Reservada";
    }
    private async Task LoadOperationsAsync()
    {
        var now = DateTime.UtcNow;
        // Reaching back by MaxDurationMinutes loads reservations that started earlier and may
        // still be running; the window runs one day forward.
        var from = now.AddMinutes(-RestaurantReservation.MaxDurationMinutes);
        // The map shows active tables only, grouped by space and then by name.
        MapTables = await db.RestaurantTables.AsNoTracking().Where(x => x.Active).OrderBy(x => x.SpaceName).ThenBy(x => x.Name).ToListAsync();
        Links = await db.RestaurantTableLinks.AsNoTracking().ToListAsync();
        // Orders without a table are left out, since they cannot be placed on the map.
        ActiveOrders = await db.RestaurantOrders.AsNoTracking().Where(x => SistemaPos.Web.Services.DiningRoom.ActiveStates.Contains(x.Status) && x.TableId != null).ToListAsync();
        Reservations = await db.RestaurantReservations.AsNoTracking()
            .Where(x => x.StartsUtc >= from && x.StartsUtc <= now.AddDays(1)
                && x.Status != "Cancelada")
            .OrderBy(x => x.StartsUtc).ToListAsync();
        // Current means started (a checked-in one from its check-in, up to 30 minutes before) and
        // not yet ended at this moment; the end instant itself no longer counts.
        CurrentReservations = Reservations.Where(x => (x.Status == "Atendida" ? x.StartsUtc.AddMinutes(-30) : x.StartsUtc) <= now && x.EndsUtc > now).ToList();
    }
    /// <summary>
    /// Wrapper shared by the dining-room posts. The success toast is set only if the work finishes.
    /// A CheckoutException shows its own message, and a DbUpdateException shows a generic retry
    /// message. ChangeTracker.Clear drops half-applied tracked changes so a later save in this
    /// context cannot write them. Other exceptions propagate.
    /// </summary>
    private async Task<IActionResult> Operation(Func<Task> work, string success)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }
        if (!ModelState.IsValid)
        {
            TempData["ToastError"] = "Revisa los datos del formulario.";
            return RedirectToPage();
        }
        try { await work(); TempData["ToastSuccess"] = success; }
        catch (SistemaPos.Web.Services.CheckoutException ex)
        {
            db.ChangeTracker.Clear();
            TempData["ToastError"] = ex.Message;
        }
        catch (DbUpdateException)
        {
            db.ChangeTracker.Clear();
            TempData["ToastError"] = "Las mesas o comandas cambiaron. Recarga y vuelve a intentarlo.";
        }
        return RedirectToPage();
    }
    public Task<IActionResult> OnPostJoinAsync(List<int> tableIds)
    {
        return Operation(() => SistemaPos.Web.Services.DiningRoom.JoinAsync(db, tableIds), "Mesas unidas. Las comandas conservan sus productos.");
    }
    public Task<IActionResult> OnPostSeparateAsync(int tableId)
    {
        return Operation(() => SistemaPos.Web.Services.DiningRoom.SeparateAsync(db, tableId), "Grupo separado. Cada comanda permanece en su mesa.");
    }
    public Task<IActionResult> OnPostTransferAsync(Guid orderId, int? tableId)
    {
        return Operation(() => SistemaPos.Web.Services.DiningRoom.TransferAsync(db, orderId, tableId), "Comanda trasladada.");
    }
    public Task<IActionResult> OnPostReservationStatusAsync(Guid id, Guid version, string status)
    {
        return Operation(() => SistemaPos.Web.Services.DiningRoom.ReservationStatusAsync(db, id, version, status), "Reserva actualizada.");
    }

    public Task<IActionResult> OnPostReserveAsync(Guid requestId, int tableId, string? guest, string? phone,
        int guests, DateTime startLocal, int duration, string? note)
    {
        // A missing date only records an error; Operation then refuses before the work runs, even
        // though the conversion below still runs.
        if (startLocal == default) ModelState.AddModelError("", "Selecciona la fecha de la reserva.");
        // Marking the value Unspecified makes ConvertTimeToUtc read it as Bogotá wall-clock time;
        // a Local or Utc kind would make the call throw. For example, 19:30 in Bogotá (UTC−5)
        // becomes 00:30 UTC the next day.
        var unspecified = DateTime.SpecifyKind(startLocal, DateTimeKind.Unspecified);
        var zone = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        var utc = TimeZoneInfo.ConvertTimeToUtc(unspecified, zone);
        return Operation(() => SistemaPos.Web.Services.DiningRoom.ReserveAsync(db, requestId, tableId,
            guest, phone, guests, utc, duration, note), "Reserva creada.");
    }
    /// <summary>
    /// Unlike Operation, invalid input returns 400 instead of a toast, and every other outcome
    /// redirects to the Cobros page rather than back here.
    /// </summary>
    public async Task<IActionResult> OnPostSplitAsync(Guid id, Guid version, Guid requestId, List<Guid> lineIds, List<int> quantities, string? label)
    {
        if (!tenant.IsRestaurant)
        {
            return NotFound();
        }
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        try
        {
            await SistemaPos.Web.Services.DiningRoom.SplitAsync(db, id, version, requestId, lineIds, quantities, label);
            TempData["ToastSuccess"] = "Cuenta dividida. Cada comanda se cobra por separado, sin duplicar productos.";
        }
        catch (SistemaPos.Web.Services.CheckoutException ex)
        {
            db.ChangeTracker.Clear();
            TempData["ToastError"] = ex.Message;
        }
        catch (DbUpdateException)
        {
            db.ChangeTracker.Clear();
            TempData["ToastError"] = "La comanda cambió. Recarga antes de volver a dividir.";
        }
        return RedirectToPage("/Restaurante/Cobros");
    }
}
