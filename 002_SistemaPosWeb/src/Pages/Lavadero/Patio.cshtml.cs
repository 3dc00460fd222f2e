/*
 * Page model for a car-wash yard. A GET loads the active bays, spaces, washers, wash services,
 * open orders and saved vehicles for display. Each POST handler returns 404 unless the tenant is a
 * car wash, then validates its input, writes through the EF context, sets a TempData toast and
 * redirects back to the page. An order moves from Recibido to En inventario (ConfirmInventory),
 * then En lavado (Assign), then Terminado (Finish), and Cancel closes any order that is not
 * already closed. Vehicle details are kept in a separate table through raw SQL whose tenant column
 * name depends on the database provider.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Lavadero;

/// <summary>
/// Every handler reads and writes only through the injected db and tenant.
/// </summary>
public sealed class PatioModel(PosDbContext db, TenantContext tenant) : PageModel
{
    /// <summary>
    /// Status labels in workflow order; no handler in this class sets Facturado.
    /// </summary>
    public static readonly string[] WorkflowStates = ["Recibido", "En inventario", "En lavado", "Terminado", "Facturado"];
    /// <summary>The states in which an order occupies its bay. A Terminado order does not block a new check-in there.</summary>
    public static readonly string[] BayOccupyingStates = ["Recibido", "En inventario", "Asignado", "En lavado"];

    /// <summary>
    /// Filled only by OnGetAsync. The POST handlers never fill them, because they redirect instead
    /// of rendering.
    /// </summary>
    public List<RestaurantSpace> Spaces { get; private set; } = [];
    public List<RestaurantTable> Bays { get; private set; } = [];
    public List<EmployeeProfile> Washers { get; private set; } = [];
    public List<Product> WashServices { get; private set; } = [];
    public List<RestaurantOrder> ActiveOrders { get; private set; } = [];
    public List<LavaderoVehicleRecord> Vehicles { get; private set; } = [];

    /// <summary>
    /// Check-in form fields, normalized and used by OnPostReceiveAsync.
    /// </summary>
    [BindProperty] public string Plate { get; set; } = "";
    [BindProperty] public string VehicleType { get; set; } = "Automóvil";
    [BindProperty] public string CustomerName { get; set; } = "";
    [BindProperty] public string CustomerDocument { get; set; } = "";
    [BindProperty] public string CustomerPhone { get; set; } = "";
    [BindProperty] public string BrandModel { get; set; } = "";
    [BindProperty] public string Color { get; set; } = "";
    [BindProperty] public string BayName { get; set; } = "";
    [BindProperty] public string InitialNotes { get; set; } = "";
    [BindProperty] public bool HasDamage { get; set; }
    [BindProperty] public bool HasCabinItems { get; set; }
    [BindProperty] public bool HasAccessories { get; set; }
    [BindProperty] public bool FuelChecked { get; set; }
    [BindProperty] public string CoinsTotal { get; set; } = "";
    [BindProperty] public string BillsTotal { get; set; } = "";
    [BindProperty] public string PhoneDescription { get; set; } = "";
    [BindProperty] public string OtherObjects { get; set; } = "";
    /// <summary>
    /// Inputs for the space and bay creation handlers.
    /// </summary>
    [BindProperty] public string NewSpaceName { get; set; } = "";
    [BindProperty] public string NewBayName { get; set; } = "";
    [BindProperty] public string NewBaySpaceName { get; set; } = "";

    /// <summary>
    /// Bound for OnPostAssignAsync only; the other state handlers take the order id as a handler
    /// parameter.
    /// </summary>
    [BindProperty] public Guid OrderId { get; set; }
    [BindProperty] public string WasherName { get; set; } = "";
    [BindProperty] public int[] ServiceIds { get; set; } = [];

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsCarWash) return NotFound();
        // Runs before the raw SELECT below, which reads VehiculosLavadero rather than an EF-mapped
        // set.
        await LavaderoVehicleSchema.EnsureAsync(db);
        Spaces = await db.RestaurantSpaces.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        Bays = await db.RestaurantTables.AsNoTracking().Where(x => x.Active).OrderBy(x => x.SpaceName).ThenBy(x => x.Name).ToListAsync();
        // The role list must match the one in OnPostAssignAsync, or a washer offered here would be
        // rejected on assignment.
        Washers = await db.EmployeeProfiles.AsNoTracking().Where(x => x.Active && (x.Role == "Lavador" || x.Role == "Operario" || x.Role == "Administrador")).OrderBy(x => x.FullName).ToListAsync();
        // Same category filter as OnPostAssignAsync, so only offered services can become order
        // lines.
        WashServices = await db.Products.AsNoTracking().Where(x => x.Active && (x.Category == "Lavados" || x.Category == "Adicionales")).OrderBy(x => x.Category).ThenBy(x => x.Name).ToListAsync();
        // Unlike BayOccupyingStates, this includes Terminado, so finished cars waiting to be
        // invoiced still show. Lines are eager-loaded so assigned services can be displayed.
        ActiveOrders = await db.RestaurantOrders.AsNoTracking().Include(x => x.Lines).Where(x => x.Status == "Recibido" || x.Status == "En inventario" || x.Status == "Asignado" || x.Status == "En lavado" || x.Status == "Terminado").OrderBy(x => x.CreatedUtc).ToListAsync();
        // SQLite names the tenant column TenantId and the other provider names it TiendaId. Column
        // aliases map onto LavaderoVehicleRecord property names, and {0} is sent as a parameter.
        var vehicleSql = db.Database.IsSqlite()
            ? "SELECT Id, Placa AS Plate, TipoVehiculo AS VehicleType, MarcaModelo AS BrandModel, Color, NombreCliente AS CustomerName, DocumentoCliente AS CustomerDocument FROM VehiculosLavadero WHERE TenantId = {0} ORDER BY Placa"
            : "SELECT Id, Placa AS Plate, TipoVehiculo AS VehicleType, MarcaModelo AS BrandModel, Color, NombreCliente AS CustomerName, DocumentoCliente AS CustomerDocument FROM VehiculosLavadero WHERE TiendaId = {0} ORDER BY Placa";
        // The tenant filter is written explicitly into the SQL text, using db.CurrentTenantId.
        Vehicles = await db.Database.SqlQueryRaw<LavaderoVehicleRecord>(vehicleSql, db.CurrentTenantId).ToListAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostReceiveAsync()
    {
        if (!tenant.IsCarWash) return NotFound();
        // Uppercasing makes "abc123" and "ABC123" the same upsert key (tenant, plate) and the same
        // fallback customer document. The ?? guards against binding leaving a field null.
        Plate = (Plate ?? "").Trim().ToUpperInvariant();
        CustomerName = (CustomerName ?? "").Trim();
        CustomerDocument = (CustomerDocument ?? "").Trim();
        CustomerPhone = (CustomerPhone ?? "").Trim();
        BrandModel = (BrandModel ?? "").Trim();
        Color = (Color ?? "").Trim();
        BayName = (BayName ?? "").Trim();
        // The plate length is checked after trimming: "AB" is rejected and "ABC123" passes. Notes
        // and money fields are neither trimmed nor validated.
        if (Plate.Length is < 3 or > 10 || string.IsNullOrWhiteSpace(BayName)) { TempData["ToastError"] = "Ingresa una placa válida y selecciona un puesto."; return RedirectToPage(); }
        // SingleOrDefault throws if two active bays share a name. OnPostCreateBayAsync refuses
        // such duplicates when it creates a bay.
        var bay = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Active && x.Name == BayName);
        if (bay is null) { TempData["ToastError"] = "El puesto seleccionado no está disponible."; return RedirectToPage(); }
        // The static array is translated into an IN list. A Terminado, cancelled or closed order
        // leaves the bay free.
        var busy = await db.RestaurantOrders.AnyAsync(x => x.TableId == bay.Id && BayOccupyingStates.Contains(x.Status));
        if (busy) { TempData["ToastWarning"] = "Ese puesto ya tiene un vehículo en proceso."; return RedirectToPage(); }
        // A customer record is touched only when a name is entered. Otherwise the order is named
        // "Cliente · <plate>" and no customer is created.
        var enteredCustomerName = CustomerName;
        if (!string.IsNullOrWhiteSpace(enteredCustomerName))
        {
            // A typed document is looked up first.
            var customer = !string.IsNullOrWhiteSpace(CustomerDocument)
                ? await db.Customers.SingleOrDefaultAsync(x => x.Document == CustomerDocument)
                : null;
            if (customer is null)
            {
                // Without a document, the plate yields one, for example ABC123 gives "LAV-ABC123",
                // so repeat visits by that plate reuse one customer. With a typed but unknown
                // document, this repeats the same lookup and then creates a customer under that
                // document.
                var customerDocument = string.IsNullOrWhiteSpace(CustomerDocument) ? "LAV-" + Plate : CustomerDocument;
                customer = await db.Customers.SingleOrDefaultAsync(x => x.Document == customerDocument);
                if (customer is null)
                {
                    customer = new Customer
                    {
                        TenantId = db.CurrentTenantId,
                        Name = enteredCustomerName,
                        Document = customerDocument,
                        Active = true
                    };
                    db.Customers.Add(customer);
                }
            }
            // An existing customer's name and phone are overwritten with what was entered, even an
            // empty phone.
            customer.Name = enteredCustomerName;
            customer.Phone = CustomerPhone;
            customer.Active = true;
            // The resolved document, for example LAV-ABC123, is what the note and the vehicle row
            // store.
            CustomerDocument = customer.Document;
        }
        // The order is only added to the context here and is saved later by SaveChangesAsync. The
        // name reads like "Ana · ABC123". The note is a pipe-separated key:value string, built
        // twice with the same content, trimmed and cut to its first 250 characters, so trailing
        // fields may be lost.
        var order = new RestaurantOrder
        {
            TenantId = db.CurrentTenantId, TableId = bay.Id, TableName = bay.Name,
            CustomerName = string.IsNullOrWhiteSpace(CustomerName) ? "Cliente · " + Plate : CustomerName + " · " + Plate,
            Status = "Recibido",
            Note = $"VEHICULO|Placa:{Plate}|ClienteDoc:{CustomerDocument}|Tipo:{VehicleType}|Marca:{BrandModel}|Color:{Color}|Inventario:{InitialNotes}|Rayones:{HasDamage}|Objetos:{HasCabinItems}|Accesorios:{HasAccessories}|Combustible:{FuelChecked}|Monedas:{CoinsTotal}|Billetes:{BillsTotal}|Celular:{PhoneDescription}|Otros:{OtherObjects}".TrimEnd()[..Math.Min(250, $"VEHICULO|Placa:{Plate}|ClienteDoc:{CustomerDocument}|Tipo:{VehicleType}|Marca:{BrandModel}|Color:{Color}|Inventario:{InitialNotes}|Rayones:{HasDamage}|Objetos:{HasCabinItems}|Accesorios:{HasAccessories}|Combustible:{FuelChecked}|Monedas:{CoinsTotal}|Billetes:{BillsTotal}|Celular:{PhoneDescription}|Otros:{OtherObjects}".TrimEnd().Length)],
            OperatorName = User.Identity?.Name ?? "Sistema"
        };
        // This is an upsert keyed on (tenant, plate). SQLite's ON CONFLICT needs a unique
        // constraint on (TenantId, Placa), and the other branch uses MySQL's ON DUPLICATE KEY.
        // CreadoUtc is not in the update list, so it keeps the first visit's time.
        var sql = db.Database.IsSqlite()
            ? "INSERT INTO VehiculosLavadero (TenantId,Placa,TipoVehiculo,MarcaModelo,Color,NombreCliente,DocumentoCliente,CreadoUtc) VALUES ({0},{1},{2},{3},{4},{5},{6},{7}) ON CONFLICT(TenantId,Placa) DO UPDATE SET TipoVehiculo=excluded.TipoVehiculo,MarcaModelo=excluded.MarcaModelo,Color=excluded.Color,NombreCliente=excluded.NombreCliente,DocumentoCliente=excluded.DocumentoCliente;"
            : "INSERT INTO VehiculosLavadero (TiendaId,Placa,TipoVehiculo,MarcaModelo,Color,NombreCliente,DocumentoCliente,CreadoUtc) VALUES ({0},{1},{2},{3},{4},{5},{6},{7}) ON DUPLICATE KEY UPDATE TipoVehiculo=VALUES(TipoVehiculo),MarcaModelo=VALUES(MarcaModelo),Color=VALUES(Color),NombreCliente=VALUES(NombreCliente),DocumentoCliente=VALUES(DocumentoCliente);";
        // This executes immediately, apart from the later SaveChangesAsync, so the vehicle row
        // stays even if saving the order or customer then fails. The customer name stored here is
        // the trimmed entry, which may be empty.
        await db.Database.ExecuteSqlRawAsync(sql, db.CurrentTenantId, Plate, VehicleType, BrandModel, Color, CustomerName, CustomerDocument, DateTime.UtcNow);
        db.RestaurantOrders.Add(order);
        // The customer insert or update and the new order are saved together.
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Vehículo {Plate} recibido en {bay.Name}.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreateSpaceAsync()
    {
        if (!tenant.IsCarWash) return NotFound();
        NewSpaceName = (NewSpaceName ?? "").Trim();
        // The length must be 2 to 60 characters after trimming.
        if (NewSpaceName.Length is < 2 or > 60) { TempData["ToastError"] = "Escribe un nombre válido para el patio."; return RedirectToPage(); }
        // Only active spaces count, so an inactive space with the same name does not block
        // creation.
        var exists = await db.RestaurantSpaces.AnyAsync(x => x.Active && x.Name == NewSpaceName);
        if (exists) { TempData["ToastWarning"] = "Ese espacio ya existe."; return RedirectToPage(); }
        db.RestaurantSpaces.Add(new RestaurantSpace { TenantId = db.CurrentTenantId, Name = NewSpaceName, Active = true });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Espacio del patio creado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreateBayAsync()
    {
        if (!tenant.IsCarWash) return NotFound();
        NewBayName = (NewBayName ?? "").Trim();
        NewBaySpaceName = (NewBaySpaceName ?? "").Trim();
        // The bay name must be 1 to 60 characters, and a space must be chosen.
        if (NewBayName.Length is < 1 or > 60 || string.IsNullOrWhiteSpace(NewBaySpaceName)) { TempData["ToastError"] = "Completa el nombre del puesto y el patio."; return RedirectToPage(); }
        var space = await db.RestaurantSpaces.AnyAsync(x => x.Active && x.Name == NewBaySpaceName);
        if (!space) { TempData["ToastError"] = "Selecciona un patio válido."; return RedirectToPage(); }
        // Uniqueness is checked across all spaces, not within one, because OnPostReceiveAsync
        // finds a bay by name alone.
        var duplicate = await db.RestaurantTables.AnyAsync(x => x.Active && x.Name == NewBayName);
        if (duplicate) { TempData["ToastWarning"] = "Ese puesto ya existe."; return RedirectToPage(); }
        // Capacity 1 matches the rule that one in-process order occupies a bay.
        db.RestaurantTables.Add(new RestaurantTable { TenantId = db.CurrentTenantId, Name = NewBayName, SpaceName = NewBaySpaceName, Capacity = 1, Active = true });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Puesto creado en el patio.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostFinishAsync(Guid id)
    {
        if (!tenant.IsCarWash) return NotFound();
        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == id);
        if (order is null) { TempData["ToastError"] = "No se encontró la recepción."; return RedirectToPage(); }
        // Only an order in En lavado can finish, which keeps the Recibido, En inventario, En
        // lavado order of steps.
        if (order.Status != "En lavado") { TempData["ToastWarning"] = "Solo puedes terminar un lavado que esté En lavado."; return RedirectToPage(); }
        order.Status = "Terminado";
        // ClosedUtc stays empty: a Terminado order is still open and listed until it is invoiced
        // or cancelled.
        order.ClosedUtc = null;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Lavado terminado. El vehículo está listo para facturar.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostConfirmInventoryAsync(Guid id)
    {
        if (!tenant.IsCarWash) return NotFound();
        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == id);
        if (order is null) { TempData["ToastError"] = "No se encontró la recepción."; return RedirectToPage(); }
        if (order.Status != "Recibido") { TempData["ToastWarning"] = "El inventario ya fue confirmado."; return RedirectToPage(); }
        order.Status = "En inventario";
        // Version is replaced on this transition, as in Assign and Cancel.
        order.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Inventario confirmado. Ya puedes asignar el lavado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAssignAsync()
    {
        if (!tenant.IsCarWash) return NotFound();
        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == OrderId);
        if (order is null) { TempData["ToastError"] = "No se encontró la recepción."; return RedirectToPage(); }
        if (order.Status != "En inventario") { TempData["ToastWarning"] = "Confirma el inventario antes de asignar el lavado."; return RedirectToPage(); }
        // The washer is matched by full name, so if two active profiles share a name, whichever
        // the query returns first is used.
        var washer = await db.EmployeeProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.Active && x.FullName == WasherName && (x.Role == "Lavador" || x.Role == "Operario" || x.Role == "Administrador"));
        // Unknown, inactive or off-category ids are dropped without notice. For example, ids [5,
        // 99] with no product 99 give one line, and a repeated id still yields its product once.
        var services = await db.Products.AsNoTracking().Where(x => x.Active && ServiceIds.Contains(x.Id) && (x.Category == "Lavados" || x.Category == "Adicionales")).ToListAsync();
        if (washer is null || services.Count == 0) { TempData["ToastError"] = "Selecciona un lavador y al menos un servicio."; return RedirectToPage(); }
        // The washer is kept as the order's operator: reports, shifts and payroll group by it.
        db.RestaurantOrderLines.AddRange(services.Select(x => new RestaurantOrderLine { TenantId = db.CurrentTenantId, RestaurantOrderId = order.Id, ProductId = x.Id, ProductName = x.Name, Quantity = 1, Station = x.Category }));
        // Lines, operator and status are saved in one SaveChangesAsync.
        order.OperatorName = washer.FullName; order.Status = "En lavado"; order.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Lavado asignado a {washer.FullName}.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCancelAsync(Guid id, bool notDelivered = false)
    {
        if (!tenant.IsCarWash) return NotFound();
        var order = await db.RestaurantOrders.SingleOrDefaultAsync(x => x.Id == id);
        if (order is null) { TempData["ToastError"] = "No se encontró la recepción."; return RedirectToPage(); }
        // Any other status, Terminado included, can still be cancelled.
        if (order.Status is "Cerrada" or "Cancelado" or "No entregado") { TempData["ToastWarning"] = "Esta recepción ya está cerrada."; return RedirectToPage(); }
        // The notDelivered flag chooses between the two closing statuses, and both record
        // ClosedUtc.
        order.Status = notDelivered ? "No entregado" : "Cancelado"; order.ClosedUtc = DateTime.UtcNow; order.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = notDelivered ? "Recepción marcada como no entregada." : "Recepción cancelada.";
        return RedirectToPage();
    }
}
