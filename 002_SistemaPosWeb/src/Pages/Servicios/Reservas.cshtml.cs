/*
 * Shows up to 150 service appointments for the tab chosen in Status, and moves each one through
 * professional assignment and a fixed set of state transitions. Every handler answers NotFound
 * unless the tenant is a services business. Both POST handlers load the appointment by id and its
 * Version Guid, and every successful change writes a new Guid. A form posted from an older copy of
 * the page therefore finds nothing and shows an error instead of overwriting. After a change,
 * Status is passed back through the redirect so the same tab reloads.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed class ReservasModel(TenantContext tenant, PosDbContext db) : PageModel
{
    public sealed record ReservationRow(
        int Id,
        Guid Version,
        string Customer,
        string Service,
        string? Professional,
        int? ProfessionalId,
        DateTime StartsUtc,
        string Status);

    public List<ReservationRow> Reservations { get; private set; } = [];
    public List<EmployeeProfile> Professionals { get; private set; } = [];
    /// <summary>
    /// Bound on GET as well, defaulting to "activas". A value not listed in LoadAsync shows
    /// appointments of every status.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string Status { get; set; } = "activas";

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsServices) return NotFound();
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAssignAsync(int id, Guid version, int professionalId)
    {
        if (!tenant.IsServices) return NotFound();
        // Matching on Version makes a stale or repeated post find no row.
        var appointment = await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id && x.Version == version);
        // The chosen professional must be active and hold one of the three service roles that
        // LoadAsync offers.
        var professional = await db.EmployeeProfiles.SingleOrDefaultAsync(x =>
            x.Id == professionalId
            && x.Active
            && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista"));
        if (appointment is null || professional is null)
        {
            TempData["ToastError"] = "La reserva cambió o el profesional no está disponible.";
            return RedirectToPage();
        }
        appointment.ProfessionalId = professional.Id;
        // Assigning confirms a pending booking. Later states such as "Cliente llegó" or "En
        // atención" keep their status and only change the professional.
        if (appointment.Status is "Pendiente" or "Confirmada")
            appointment.Status = "Confirmada";
        // A fresh Version makes copies of this appointment on other open pages stale.
        appointment.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Reserva asignada a {professional.FullName}.";
        return RedirectToPage(new { status = Status });
    }

    public async Task<IActionResult> OnPostStatusAsync(int id, Guid version, string nextStatus)
    {
        if (!tenant.IsServices) return NotFound();
        var appointment = await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id && x.Version == version);
        if (appointment is null)
        {
            TempData["ToastError"] = "La reserva cambió. Recarga antes de gestionarla.";
            return RedirectToPage();
        }
        var now = DateTime.UtcNow;
        // Transition table keyed by the target state. "En atención" needs an assigned
        // professional. "No asistió" applies only to a pending or confirmed booking whose start
        // time has passed. For example, a confirmed 10:00 booking can be marked at 10:00 but not
        // at 9:59. "Cancelada" is allowed from any status except the five listed. Any unknown
        // target is refused.
        var allowed = nextStatus switch
        {
            "Confirmada" => appointment.Status == "Pendiente",
            "Cliente llegó" => appointment.Status is "Pendiente" or "Confirmada",
            "En atención" => appointment.Status == "Cliente llegó"
                && appointment.ProfessionalId is not null,
            "Finalizada" => appointment.Status == "En atención",
            "No asistió" => appointment.Status is "Pendiente" or "Confirmada" && now >= appointment.StartsUtc,
            "Cancelada" => appointment.Status is not ("En atención"
                or "Finalizada" or "Facturada"
                or "Cancelada" or "No asistió"),
            _ => false
        };
        if (!allowed)
        {
            TempData["ToastError"] = "Ese cambio de estado no está permitido.";
            return RedirectToPage(new { status = Status });
        }
        appointment.Status = nextStatus;
        appointment.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Reserva marcada como {nextStatus.ToLowerInvariant()}.";
        return RedirectToPage(new { status = Status });
    }

    private async Task LoadAsync()
    {
        Professionals = await db.EmployeeProfiles
            .Where(x => x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista"))
            .OrderBy(x => x.FullName)
            .ToListAsync();
        // Taken once so every row is judged against the same instant.
        var asOfUtc = DateTime.UtcNow;

        // Read only, so change tracking is skipped.
        IQueryable<ServiceAppointment> query = db.ServiceAppointments.AsNoTracking();
        query = Status switch
        {
            "sin-asignar" => query.Where(x => x.ProfessionalId == null
                && (x.Status == "Pendiente" || x.Status == "Confirmada")),
            "activas" => query.Where(x => x.Status == "Pendiente"
                || x.Status == "Confirmada"
                || x.Status == "Cliente llegó"
                || x.Status == "En atención"),
            "llegadas" => query.Where(x => x.Status == "Cliente llegó"),
            "en-curso" => query.Where(x => x.Status == "En atención"),
            "finalizadas" => query.Where(x => x.Status == "Finalizada"),
            "facturadas" => query.Where(x => x.Status == "Facturada"),
            "canceladas" => query.Where(x => x.Status == "Cancelada"),
            "no-asistio" => query.Where(x => x.Status == "No asistió"),
            _ => query
        };

        Reservations = await (
            from appointment in query
            join customer in db.Customers on appointment.CustomerId equals customer.Id
            join product in db.ServiceOfferings on appointment.ServiceId equals product.Id
            join profile in db.EmployeeProfiles on appointment.ProfessionalId equals (int?)profile.Id into professionals
            from professional in professionals.DefaultIfEmpty()
            orderby appointment.StartsUtc
            select new ReservationRow(
                appointment.Id,
                appointment.Version,
                customer.Name,
                product.Name,
                professional == null ? null : professional.FullName,
                appointment.ProfessionalId,
                appointment.StartsUtc,
                appointment.Status == "Pendiente" && asOfUtc >= appointment.StartsUtc
                    ? "Atrasada"
                    : appointment.Status)).Take(150).ToListAsync();
    }
}
