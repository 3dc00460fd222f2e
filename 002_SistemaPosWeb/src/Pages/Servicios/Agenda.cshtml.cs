/*
 * Runs an appointment agenda page for service tenants. GET loads the active catalogs, a per-day
 * count for the next 31 local days, and the appointments of one chosen day. The POST handlers
 * create, edit, delete or move appointments between statuses. Every handler returns 404 unless the
 * tenant is a services tenant. Days are computed as Bogota wall-clock dates and turned into UTC
 * bounds before querying StartsUtc. The Version Guid works as an optimistic-concurrency token:
 * each write stamps a new Guid, and a post carrying an old one is turned away with an error toast
 * and a redirect.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed class AgendaModel(TenantContext tenant, PosDbContext db) : PageModel
{
    private readonly TenantContext _tenant = tenant;
    private readonly PosDbContext _db = db;

    public List<Customer> Customers { get; private set; } = [];
    public List<ServiceOffering> Services { get; private set; } = [];
    public List<EmployeeProfile> Professionals { get; private set; } = [];
    public List<RestaurantTable> Chairs { get; private set; } = [];
    public List<ServiceComplement> Complements { get; private set; } = [];
    public List<AppointmentRow> Appointments { get; private set; } = [];
    public int TodayCount { get; private set; }
    public int ConfirmedCount { get; private set; }
    public List<DateFilter> DateFilters { get; private set; } = [];
    [BindProperty(SupportsGet = true)]
    public DateTime? Date { get; set; }
    public DateTime SelectedDate { get; private set; }

    [BindProperty] public int CustomerId { get; set; }
    [BindProperty] public int AppointmentId { get; set; }
    /// <summary>
    /// Must equal the stored Version for an update to go through; the form has to send back the
    /// value it was rendered with.
    /// </summary>
    [BindProperty] public Guid AppointmentVersion { get; set; }
    [BindProperty] public int ServiceId { get; set; }
    /// <summary>
    /// Multi-select list of services; ServiceId is only used when this list holds no positive id.
    /// </summary>
    [BindProperty] public List<int> ServiceIds { get; set; } = [];
    [BindProperty] public int? ProfessionalId { get; set; }
    [BindProperty] public int? ChairId { get; set; }
    [BindProperty] public List<int> ComplementServiceIds { get; set; } = [];
    [BindProperty] public DateTime AppointmentDate { get; set; }
    [BindProperty] public TimeSpan AppointmentTime { get; set; }
    /// <summary>
    /// Preselected customer for the form; 0 when there are no active customers.
    /// </summary>
    public int DefaultCustomerId { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!_tenant.IsServices) return NotFound();
        Customers = await _db.Customers.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        Services = await _db.ServiceOfferings.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Category).ThenBy(x => x.Name).ToListAsync();
        // Only these three roles count as professionals, and SaveAppointmentAsync validates with
        // the same role list, so the two filters have to change together.
        Professionals = await _db.EmployeeProfiles.AsNoTracking().Where(x => x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista")).OrderBy(x => x.FullName).ToListAsync();
        Chairs = await _db.RestaurantTables.AsNoTracking().Where(x => x.Active).OrderBy(x => x.SpaceName).ThenBy(x => x.Name).ToListAsync();
        Complements = await _db.ServiceComplements.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
        var colombia = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        // Today's date on the Bogota wall clock, whatever the server's time zone.
        var current = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, colombia).Date;
        // A date from the query string selects the day shown; the time part is dropped, and with
        // no date the page shows today.
        SelectedDate = (Date ?? current).Date;
        await LoadDateFiltersAsync(current);
        await LoadAppointmentsAsync(current);
        // Prefers the active customer whose Document is "222222", then the first customer by name,
        // then 0.
        DefaultCustomerId = Customers.FirstOrDefault(x => x.Document == "222222")?.Id ?? Customers.FirstOrDefault()?.Id ?? 0;
        return Page();
    }

    public Task<IActionResult> OnPostSaveAsync() => SaveAppointmentAsync();
    public Task<IActionResult> OnPostUpdateAsync() => SaveAppointmentAsync(AppointmentId);

    public async Task<IActionResult> OnPostDeleteAsync(int id, Guid version)
    {
        if (!_tenant.IsServices) return NotFound();
        // Existence and version are checked separately so the user gets a different message for a
        // deleted appointment and for a changed one.
        var appointment = await _db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id);
        if (appointment is null) { TempData["ToastError"] = "La cita ya no existe."; return RedirectToPage(); }
        if (appointment.Version != version) { TempData["ToastError"] = "La cita cambió. Recarga antes de eliminarla."; return RedirectToPage(); }
        _db.ServiceAppointments.Remove(appointment);
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Cita eliminada correctamente.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostStatusAsync(int id, Guid version, string nextStatus)
    {
        if (!_tenant.IsServices) return NotFound();
        // Matching on both id and version makes a deleted row and a stale form look the same: both
        // yield null.
        var appointment = await _db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id && x.Version == version);
        if (appointment is null) { TempData["ToastError"] = "La cita cambió. Recarga antes de gestionarla."; return RedirectToPage(new { date = Date?.ToString("yyyy-MM-dd") }); }
        var now = DateTime.UtcNow;
        // Allowed moves: Pendiente to Confirmada; Pendiente or Confirmada to Cliente llegó;
        // Cliente llegó to En atención only with a professional assigned; En atención to
        // Finalizada; Pendiente or Confirmada to No asistió once the start time has passed; and
        // Cancelada from any status outside the listed terminal or in-progress ones. Any other
        // target is refused.
        var valid = nextStatus switch
        {
            "Confirmada" => appointment.Status == "Pendiente",
            "Cliente llegó" => appointment.Status is "Pendiente" or "Confirmada",
            "En atención" => appointment.Status == "Cliente llegó" && appointment.ProfessionalId.HasValue,
            "Finalizada" => appointment.Status == "En atención",
            "No asistió" => appointment.Status is "Pendiente" or "Confirmada" && now >= appointment.StartsUtc,
            "Cancelada" => appointment.Status is not ("En atención" or "Finalizada" or "Facturada" or "Cancelada" or "No asistió"),
            _ => false
        };
        if (!valid) { TempData["ToastError"] = "Ese cambio de estado no está permitido."; return RedirectToPage(new { date = Date?.ToString("yyyy-MM-dd") }); }
        appointment.Status = nextStatus;
        // A fresh Version makes every other open form for this appointment stale.
        appointment.Version = Guid.NewGuid();
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Cita marcada como {nextStatus.ToLowerInvariant()}.";
        return RedirectToPage(new { date = Date?.ToString("yyyy-MM-dd") });
    }

    private async Task<IActionResult> SaveAppointmentAsync(int? appointmentId = null)
    {
        if (!_tenant.IsServices) return NotFound();
        var customer = await _db.Customers.SingleOrDefaultAsync(x => x.Id == CustomerId && x.Active);
        // Zero or negative ids and duplicates are removed, so a selection of 3,3,0 becomes 3.
        var selectedServiceIds = ServiceIds.Where(x => x > 0).Distinct().ToList();
        if (selectedServiceIds.Count == 0 && ServiceId > 0) selectedServiceIds.Add(ServiceId);
        // Inactive or unknown ids drop out here. The query has no ordering, so the order of this
        // list is whatever the database returns.
        var validServiceIds = await _db.ServiceOfferings
            .Where(x => x.Active && selectedServiceIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToListAsync();
        var professionalValid = true;
        // A null professional or chair means "unassigned" and is accepted; only a given id must
        // point to an active record.
        if (ProfessionalId is { } professionalId)
            professionalValid = await _db.EmployeeProfiles.AnyAsync(x => x.Id == professionalId && x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista"));
        var chairValid = true;
        if (ChairId is { } chairId)
            chairValid = await _db.RestaurantTables.AnyAsync(x => x.Id == chairId && x.Active);
        // Unknown or inactive complement ids are dropped silently rather than failing the save.
        var complementIds = await _db.ServiceComplements
            .Where(x => x.Active && ComplementServiceIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToListAsync();
        // Checked before building the start time; a missing date, customer or valid service
        // rejects the whole post with one message.
        if (customer is null || validServiceIds.Count == 0 || !professionalValid || !chairValid || AppointmentDate == default)
        {
            TempData["ToastError"] = "Completa cliente, servicio y fecha de la cita.";
            return RedirectToPage();
        }
        // Kind is set to Unspecified so ConvertTimeToUtc reads the value as Bogota wall time; a
        // Local or Utc kind would make it throw.
        var local = DateTime.SpecifyKind(AppointmentDate.Date.Add(AppointmentTime), DateTimeKind.Unspecified);
        var colombia = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        // Bogota is UTC−5 with no daylight saving, so a 09:30 appointment is stored as 14:30 UTC.
        var startsUtc = TimeZoneInfo.ConvertTimeToUtc(local, colombia);
        // Stored as {"services":[3,5],"complements":[2]}, the names the POS reads. The column named
        // for complements holds every chosen service too.
        var selection = new { services = validServiceIds, complements = complementIds };
        // With an id this edits the row whose id and version both match; without one it adds a new
        // Pendiente appointment for the current tenant. In both cases the first valid service id
        // also goes into ServiceId.
        if (appointmentId is { } id)
        {
            var existing = await _db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id && x.Version == AppointmentVersion);
            if (existing is null) { TempData["ToastError"] = "La cita cambió. Recarga antes de guardar."; return RedirectToPage(); }
            existing.CustomerId = customer.Id;
            existing.ServiceId = validServiceIds[0];
            existing.ProfessionalId = ProfessionalId;
            existing.ChairId = ChairId;
            existing.ComplementServiceIdsJson = JsonSerializer.Serialize(selection);
            existing.StartsUtc = startsUtc;
            existing.Version = Guid.NewGuid();
        }
        else _db.ServiceAppointments.Add(new ServiceAppointment { TenantId = _db.CurrentTenantId, CustomerId = customer.Id, ServiceId = validServiceIds[0], ProfessionalId = ProfessionalId, ChairId = ChairId, ComplementServiceIdsJson = JsonSerializer.Serialize(selection), StartsUtc = startsUtc, Status = "Pendiente", Version = Guid.NewGuid() });
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = appointmentId is null ? "Cita guardada correctamente." : "Cita actualizada correctamente.";
        return RedirectToPage();
    }

    private async Task LoadDateFiltersAsync(DateTime current)
    {
        var colombia = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        // Local midnight today becomes the UTC lower bound, and the window runs 31 days from
        // there.
        var fromUtc = TimeZoneInfo.ConvertTimeToUtc(current, colombia);
        var untilUtc = fromUtc.AddDays(31);
        var starts = await _db.ServiceAppointments.AsNoTracking()
            .Where(x => x.StartsUtc >= fromUtc && x.StartsUtc < untilUtc)
            .Select(x => x.StartsUtc)
            .ToListAsync();
        // Grouping is by local date, so a start stored at 02:00 UTC counts toward the previous
        // Bogota day (21:00). Days without appointments get no entry.
        DateFilters = starts
            .GroupBy(x => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(x, DateTimeKind.Utc), colombia).Date)
            .OrderBy(x => x.Key)
            .Select(x => new DateFilter(x.Key, x.Count()))
            .ToList();
    }

    private async Task LoadAppointmentsAsync(DateTime current)
    {
        var colombia = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota");
        // The chosen day runs from its local midnight up to, but not including, the next local
        // midnight, converted to UTC bounds.
        var localStart = SelectedDate;
        var localEnd = localStart.AddDays(1);
        var fromUtc = TimeZoneInfo.ConvertTimeToUtc(localStart, colombia);
        var untilUtc = TimeZoneInfo.ConvertTimeToUtc(localEnd, colombia);
        // Names come from correlated subqueries in the same SQL query; missing rows fall back to
        // fixed labels rather than null.
        Appointments = await _db.ServiceAppointments.AsNoTracking()
            .Where(x => x.StartsUtc >= fromUtc && x.StartsUtc < untilUtc)
            .OrderBy(x => x.StartsUtc)
            .Select(x => new AppointmentRow(
                x.Id,
                x.CustomerId,
                x.ServiceId,
                x.ProfessionalId,
                x.ChairId,
                x.ComplementServiceIdsJson,
                x.Version,
                _db.Customers.Where(c => c.Id == x.CustomerId).Select(c => c.Name).FirstOrDefault() ?? "Sin cliente",
                _db.ServiceOfferings.Where(s => s.Id == x.ServiceId).Select(s => s.Name).FirstOrDefault() ?? "Servicio eliminado",
                x.ProfessionalId == null ? "Sin asignar" : _db.EmployeeProfiles.Where(p => p.Id == x.ProfessionalId).Select(p => p.FullName).FirstOrDefault() ?? "Sin asignar",
                x.StartsUtc,
                x.Status))
            .ToListAsync();
        // Both counts cover the selected day, which is today only when no other date was
        // requested.
        TodayCount = Appointments.Count;
        ConfirmedCount = Appointments.Count(x => x.Status == "Confirmada");
    }

    /// <summary>
    /// One entry per local day that has appointments, with how many start that day.
    /// </summary>
    public sealed record DateFilter(DateTime Date, int Count);
    /// <summary>
    /// A display row. SelectionJson is the raw stored services and complements JSON, and Version
    /// travels with the row so later posts can be checked against it.
    /// </summary>
    public sealed record AppointmentRow(int Id, int CustomerId, int ServiceId, int? ProfessionalId, int? ChairId, string SelectionJson, Guid Version, string Customer, string Service, string Professional, DateTime StartsUtc, string Status);
}
