/*
 * Handles mobile requests for stores that sell services. It books appointments and moves them
 * through a status flow, keeps a catalog of services and add-on complements with a commission
 * split, and sets up spaces and tables. Every public method first checks the user's permission and
 * the store's business type, then validates the JSON input, loads or creates the record and saves
 * it. Most writes also stamp a fresh Version guid. Services and complements are mirrored into
 * Products by SyncServiceProductAsync. Input and state problems are raised as MobileError, which
 * carries an HTTP status, a code and a user message.
 */
using System.Text.Json;
using QRCoder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Creates an appointment when appointmentId is null; otherwise it overwrites an existing one's
    /// customer, service, professional, chair and start time. On update the status is left as it
    /// was. Professional and chair are optional.
    /// </summary>
    private async Task<object> SaveServiceAppointment(MobileUser user, JsonElement input, int? appointmentId)
    {
        user.Require("ventas");
        EnsureServicesBusiness(user);
        var customerId = (int)MobileJson.Number(input, "customer_id", 1, int.MaxValue);
        var serviceId = (int)MobileJson.Number(input, "service_id", 1, int.MaxValue);
        var customer = await db.Customers.SingleOrDefaultAsync(x => x.Id == customerId && x.Active) ?? throw new MobileError(422, "invalid_input", "Selecciona un cliente.");
        var serviceExists = await db.ServiceOfferings.AnyAsync(x => x.Id == serviceId && x.Active);
        if (!serviceExists) throw new MobileError(422, "invalid_input", "Selecciona un servicio válido.");
        // An absent or JSON-null professional_id leaves the appointment unassigned. Any other
        // value must be a number that fits an int, because GetInt32 throws instead of producing a
        // MobileError.
        int? professionalId = input.TryGetProperty("professional_id", out var professional) && professional.ValueKind != JsonValueKind.Null ? professional.GetInt32() : null;
        int? chairId = input.TryGetProperty("chair_id", out var chair) && chair.ValueKind != JsonValueKind.Null ? chair.GetInt32() : null;
        // Only active employees with one of these five roles count as professionals.
        // AssignServiceAppointment repeats the same role list, so the two must change together.
        if (professionalId.HasValue && !await db.EmployeeProfiles.AnyAsync(x => x.Id == professionalId && x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista" || x.Role == "Veterinario" || x.Role == "Auxiliar veterinario"))) throw new MobileError(422, "invalid_input", "El profesional no está disponible.");
        // Chairs are rows of RestaurantTables, the same records that CreateRestaurantTable and
        // UpdateRestaurantTable manage.
        if (chairId.HasValue && !await db.RestaurantTables.AnyAsync(x => x.Id == chairId && x.Active)) throw new MobileError(422, "invalid_input", "La silla no está disponible.");
        var startsText = MobileJson.Text(input, "starts_at", 80, false);
        if (!DateTimeOffset.TryParse(startsText, out var starts)) throw new MobileError(422, "invalid_input", "Selecciona fecha y hora.");
        var appointment = appointmentId is null ? null : await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == appointmentId);
        if (appointmentId.HasValue && appointment is null) throw new MobileError(404, "appointment_not_found", "La cita no existe.");
        // A new appointment starts as "Pendiente" under the current tenant. Its Id stays 0 until
        // it is saved, which is how the next line knows to Add it.
        appointment ??= new ServiceAppointment { TenantId = db.CurrentTenantId, Status = "Pendiente" };
        if (appointment.Id == 0) db.ServiceAppointments.Add(appointment);
        appointment.CustomerId = customer.Id;
        appointment.ServiceId = serviceId;
        // The one-element JSON array replaces whatever list was stored before, so an update always
        // leaves exactly the single service_id.
        appointment.ServiceIdsJson = $"[{serviceId}]";
        appointment.ProfessionalId = professionalId;
        appointment.ChairId = chairId;
        appointment.StartsUtc = starts.UtcDateTime;
        // Version is replaced on every write and returned, so the client always holds the value
        // that matches the saved record.
        appointment.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { ok = true, id = appointment.Id, version = appointment.Version };
    }

    /// <summary>
    /// Applies a requested status only if the transition from the current status is allowed, and
    /// rejects it with 409 otherwise.
    /// </summary>
    public async Task<object> UpdateServiceAppointmentStatus(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        EnsureServicesBusiness(user);
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        // The status is compared exactly after trimming, so case and accents must match the
        // literals below.
        var next = MobileJson.Text(input, "status", 30, false).Trim();
        var appointment = await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "appointment_not_found", "La cita no existe.");
        // The main path is Pendiente → Confirmada → Cliente llegó → En atención → Finalizada, and
        // "En atención" also needs an assigned professional. "No asistió" is reachable only from
        // the first two states. Cancelling is allowed from any state not in the excluded list,
        // including Cliente llegó and No asistió. Repeating the current status is rejected, and so
        // is any unknown string.
        var allowed = next switch
        {
            "Confirmada" => appointment.Status == "Pendiente",
            "Cliente llegó" => appointment.Status is "Pendiente" or "Confirmada",
            "En atención" => appointment.Status == "Cliente llegó" && appointment.ProfessionalId.HasValue,
            "Finalizada" => appointment.Status == "En atención",
            "No asistió" => appointment.Status is "Pendiente" or "Confirmada",
            "Cancelada" => appointment.Status is not ("En atención" or "Finalizada" or "Facturada" or "Cancelada"),
            _ => false
        };
        if (!allowed) throw new MobileError(409, "invalid_transition", "Ese cambio de estado no está permitido.");
        appointment.Status = next;
        appointment.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { ok = true, id, status = next, version = appointment.Version };
    }

    /// <summary>
    /// Assigns or replaces the professional in any status. Only a "Pendiente" appointment is
    /// confirmed as a side effect; every other status stays as it is.
    /// </summary>
    public async Task<object> AssignServiceAppointment(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        EnsureServicesBusiness(user);
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var professionalId = (int)MobileJson.Number(input, "professional_id", 1, int.MaxValue);
        var appointment = await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "appointment_not_found", "La cita no existe.");
        var validProfessional = await db.EmployeeProfiles.AnyAsync(x => x.Id == professionalId && x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista" || x.Role == "Veterinario" || x.Role == "Auxiliar veterinario"));
        if (!validProfessional) throw new MobileError(422, "invalid_input", "El profesional no está disponible.");
        appointment.ProfessionalId = professionalId;
        if (appointment.Status == "Pendiente") appointment.Status = "Confirmada";
        appointment.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { ok = true, id, version = appointment.Version };
    }

    /// <summary>
    /// Cancels instead of removing the row, so the appointment stays in the database. Unlike
    /// UpdateServiceAppointmentStatus, it accepts an appointment that is already cancelled and
    /// gives it a new Version.
    /// </summary>
    public async Task<object> DeleteServiceAppointment(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        EnsureServicesBusiness(user);
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var appointment = await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "appointment_not_found", "La cita no existe.");
        if (appointment.Status is "En atención" or "Finalizada" or "Facturada") throw new MobileError(409, "appointment_locked", "La atención ya no se puede eliminar.");
        appointment.Status = "Cancelada";
        appointment.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new { ok = true, id };
    }

    /// <summary>
    /// Creates a service when no usable id is given, otherwise updates it. It then stores the
    /// professional's and the business's share of the price and mirrors the service into Products.
    /// </summary>
    public async Task<object> SaveService(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        EnsureServicesBusiness(user);
        var id = OptionalId(input);
        var name = MobileJson.Text(input, "name", 120, false).Trim();
        // A category that is empty after trimming falls back to "General".
        var category = NameCase(MobileJson.Text(input, "category", 80, true).Trim());
        if (category.Length == 0) category = "General";
        var price = MobileJson.Number(input, "price_cents", 1, 100000000000);
        var mode = NormalizeCommissionMode(MobileJson.Text(input, "professional_mode", 20, true));
        // In percentage mode, professional_value is a whole percent from 0 to 100. In value mode,
        // it is an amount in cents capped like the price but not limited to the price itself.
        var value = MobileJson.Number(input, "professional_value", 0, mode == "percentage" ? 100 : 100000000000);
        if (name.Length < 2) throw new MobileError(422, "invalid_input", "Escribe el nombre del servicio.");
        // The uniqueness check counts only active services and excludes the record being edited,
        // so saving a service under its own name passes.
        if (await db.ServiceOfferings.AnyAsync(x => x.Active && x.Name == name && x.Id != id)) throw new MobileError(409, "service_exists", "Ya existe un servicio con ese nombre.");
        var service = id.HasValue ? await db.ServiceOfferings.SingleOrDefaultAsync(x => x.Id == id) : null;
        if (id.HasValue && service is null) throw new MobileError(404, "service_not_found", "El servicio no existe.");
        service ??= new ServiceOffering { TenantId = db.CurrentTenantId };
        if (service.Id == 0) db.ServiceOfferings.Add(service);
        service.Name = name;
        service.Category = category;
        service.PriceCents = price;
        service.BarberCommissionMode = mode;
        // Percentages are stored in hundredths: 40 becomes 4000, which leaves the business 10000 −
        // 4000 = 6000. In value mode, a price of 50000 with 15000 for the professional leaves the
        // business 35000. A professional value of 60000 leaves the business 0 because of Math.Max.
        service.BarberCommissionValue = mode == "percentage" ? value * 100 : value;
        service.BusinessCommissionMode = mode;
        service.BusinessCommissionValue = mode == "percentage" ? Math.Max(0, 10000 - service.BarberCommissionValue) : Math.Max(0, price - value);
        // Saving with the id of a deleted service reactivates it.
        service.Active = true;
        service.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        // This runs after the first save because a new service only gets its Id there, and the Id
        // forms the product code. For example, Id 7 becomes "SERVICIO-7", so renaming the service
        // updates that same product.
        await SyncServiceProductAsync($"SERVICIO-{service.Id}", service.Name, service.Category, service.PriceCents, service.Active);
        return new { ok = true, id = service.Id };
    }

    /// <summary>
    /// Only active services are found, so deleting one twice returns 404 the second time. Its
    /// mirrored product is deactivated as well.
    /// </summary>
    public async Task<object> DeleteService(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        EnsureServicesBusiness(user);
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var service = await db.ServiceOfferings.SingleOrDefaultAsync(x => x.Id == id && x.Active) ?? throw new MobileError(404, "service_not_found", "El servicio no existe.");
        service.Active = false;
        service.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        await SyncServiceProductAsync($"SERVICIO-{service.Id}", service.Name, service.Category, service.PriceCents, false);
        return new { ok = true, id };
    }

    /// <summary>
    /// Follows the same steps and commission rules as SaveService. Complements have no category;
    /// their products go under "Complementos" with code "COMPLEMENTO-{id}".
    /// </summary>
    public async Task<object> SaveComplement(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        EnsureServicesBusiness(user);
        var id = OptionalId(input);
        var name = MobileJson.Text(input, "name", 120, false).Trim();
        var price = MobileJson.Number(input, "price_cents", 1, 100000000000);
        var mode = NormalizeCommissionMode(MobileJson.Text(input, "professional_mode", 20, true));
        var value = MobileJson.Number(input, "professional_value", 0, mode == "percentage" ? 100 : 100000000000);
        if (name.Length < 2) throw new MobileError(422, "invalid_input", "Escribe el nombre del complemento.");
        if (await db.ServiceComplements.AnyAsync(x => x.Active && x.Name == name && x.Id != id)) throw new MobileError(409, "complement_exists", "Ya existe un complemento con ese nombre.");
        var complement = id.HasValue ? await db.ServiceComplements.SingleOrDefaultAsync(x => x.Id == id) : null;
        if (id.HasValue && complement is null) throw new MobileError(404, "complement_not_found", "El complemento no existe.");
        complement ??= new ServiceComplement { TenantId = db.CurrentTenantId };
        if (complement.Id == 0) db.ServiceComplements.Add(complement);
        complement.Name = name;
        complement.PriceCents = price;
        complement.ProfessionalCommissionMode = mode;
        complement.ProfessionalCommissionValue = mode == "percentage" ? value * 100 : value;
        complement.BusinessCommissionMode = mode;
        complement.BusinessCommissionValue = mode == "percentage" ? Math.Max(0, 10000 - complement.ProfessionalCommissionValue) : Math.Max(0, price - value);
        complement.Active = true;
        complement.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        await SyncServiceProductAsync($"COMPLEMENTO-{complement.Id}", complement.Name, "Complementos", complement.PriceCents, complement.Active);
        return new { ok = true, id = complement.Id };
    }

    public async Task<object> DeleteComplement(MobileUser user, JsonElement input)
    {
        user.Require("productos");
        EnsureServicesBusiness(user);
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var complement = await db.ServiceComplements.SingleOrDefaultAsync(x => x.Id == id && x.Active) ?? throw new MobileError(404, "complement_not_found", "El complemento no existe.");
        complement.Active = false;
        complement.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        await SyncServiceProductAsync($"COMPLEMENTO-{complement.Id}", complement.Name, "Complementos", complement.PriceCents, false);
        return new { ok = true, id };
    }

    /// <summary>
    /// Finds the product by code or creates it, then overwrites every mirrored field. Stock is kept
    /// at 0 with tracking off. The product is saved in a second SaveChangesAsync, after the service
    /// or complement has already been committed.
    /// </summary>
    private async Task SyncServiceProductAsync(string code, string name, string category, long priceCents, bool active)
    {
        var product = await db.Products.SingleOrDefaultAsync(x => x.Code == code);
        product ??= new Product { TenantId = db.CurrentTenantId, Code = code };
        if (product.Id == 0) db.Products.Add(product);
        product.Name = name;
        product.Category = category;
        product.PriceCents = priceCents;
        product.Stock = 0;
        product.TrackStock = false;
        product.Active = active;
        product.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Admits three business types. The table and space methods below use their own list, which
    /// includes Restaurante but not Veterinaria.
    /// </summary>
    private static void EnsureServicesBusiness(MobileUser user)
    {
        if (user.Store.BusinessType is not ("Servicios" or "Lavadero" or "Veterinaria")) throw new MobileError(409, "services_only", "Esta función solo está disponible para negocios de servicios o lavaderos.");
    }

    /// <summary>
    /// A missing id, or a numeric id of 0 or less, yields null, and the callers treat null as
    /// "create new". A present id that is not a JSON number makes TryGetInt32 throw.
    /// </summary>
    private static int? OptionalId(JsonElement input) => input.TryGetProperty("id", out var value) && value.TryGetInt32(out var id) && id > 0 ? id : null;
    /// <summary>
    /// Any mode other than "value", in any case and including empty text, becomes "percentage".
    /// </summary>
    private static string NormalizeCommissionMode(string mode) => mode.Equals("value", StringComparison.OrdinalIgnoreCase) ? "value" : "percentage";
    /// <summary>
    /// Creates a named space. A name is rejected only if an active space already uses it, so the
    /// name of an inactive space can be reused.
    /// </summary>
    public async Task<object> CreateRestaurantSpace(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType is not ("Restaurante" or "Servicios" or "Lavadero")) throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este negocio.");
        var name = NameCase(MobileJson.Text(input, "name", 60, false));
        if (name.Length == 0) throw new MobileError(422, "invalid_input", "Escribe el nombre del espacio.");
        if (await db.RestaurantSpaces.AnyAsync(x => x.Active && x.Name == name)) throw new MobileError(409, "space_exists", "Ya existe un espacio con ese nombre.");
        var space = new RestaurantSpace { TenantId = db.CurrentTenantId, Name = name };
        db.RestaurantSpaces.Add(space);
        await db.SaveChangesAsync();
        return new { id = space.Id, name = space.Name };
    }
    /// <summary>
    /// Tables are checked for duplicate names across all rows, whether active or not. The space is
    /// stored as plain text and is not looked up in RestaurantSpaces.
    /// </summary>
    public async Task<object> CreateRestaurantTable(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType is not ("Restaurante" or "Servicios" or "Lavadero")) throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este negocio.");
        var name = NameCase(MobileJson.Text(input, "name", 60, false));
        var space = NameCase(MobileJson.Text(input, "space", 60, false));
        // Capacity must be between 1 and 100 seats.
        var capacity = (int)MobileJson.Number(input, "capacity", 1, 100);
        if (name.Length == 0 || space.Length == 0) throw new MobileError(422, "invalid_input", "Completa nombre y espacio de la mesa.");
        if (await db.RestaurantTables.AnyAsync(x => x.Name == name)) throw new MobileError(409, "table_exists", "Ya existe una mesa con ese nombre.");
        var table = new RestaurantTable { TenantId = db.CurrentTenantId, Name = name, SpaceName = space, Capacity = capacity };
        db.RestaurantTables.Add(table);
        await db.SaveChangesAsync();
        return new { id = table.Id };
    }

    /// <summary>
    /// Looks the table up before validating the fields, so an unknown id returns 404 even when the
    /// other fields are invalid. The duplicate-name check skips the table itself, and neither
    /// Version nor Active is changed.
    /// </summary>
    public async Task<object> UpdateRestaurantTable(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if (user.Store.BusinessType is not ("Restaurante" or "Servicios" or "Lavadero")) throw new MobileError(409, "business_type_invalid", "Esta función no está disponible para este negocio.");
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var table = await db.RestaurantTables.SingleOrDefaultAsync(x => x.Id == id) ?? throw new MobileError(404, "table_not_found", "La mesa no existe.");
        var name = NameCase(MobileJson.Text(input, "name", 60, false));
        var space = NameCase(MobileJson.Text(input, "space", 60, false));
        var capacity = (int)MobileJson.Number(input, "capacity", 1, 100);
        if (name.Length == 0 || space.Length == 0) throw new MobileError(422, "invalid_input", "Completa nombre y espacio de la mesa.");
        if (await db.RestaurantTables.AnyAsync(x => x.Id != id && x.Name == name)) throw new MobileError(409, "table_exists", "Ya existe una mesa con ese nombre.");
        table.Name = name; table.SpaceName = space; table.Capacity = capacity;
        await db.SaveChangesAsync();
        return new { id = table.Id };
    }
}
