/*
 * Razor page for veterinary visit tracking. It lists active patients, services, veterinary staff
 * and recent visits, registers new visits as pending appointments, and moves them through a fixed
 * status sequence. Every handler first returns 404 unless the tenant is veterinary, then runs
 * VeterinarySchema.EnsureAsync before touching the data. Each POST sets a TempData toast and
 * redirects back to the page, and the GET reloads the lists.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Veterinaria;

public sealed class SeguimientoModel : PageModel
{
    private TenantContext tenant;
    private PosDbContext db;

    public SeguimientoModel(TenantContext tenant, PosDbContext db)
    {
        this.tenant = tenant;
        this.db = db;
    }

    public List<VeterinaryPatientRow> Patients { get; private set; } = [];
    public List<ServiceOffering> Services { get; private set; } = [];
    public List<EmployeeProfile> Professionals { get; private set; } = [];
    public List<VisitRow> Visits { get; private set; } = [];
    [BindProperty] public int PatientId { get; set; }
    [BindProperty] public int ServiceId { get; set; }
    [BindProperty] public int? ProfessionalId { get; set; }
    [BindProperty] public DateTime StartsLocal { get; set; } = DateTime.Now;
    [BindProperty] public string VisitNotes { get; set; } = "";

    public async Task<IActionResult> OnGetAsync()
    {
        if (!tenant.IsVeterinary) return NotFound();
        await VeterinarySchema.EnsureAsync(db);
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostCreateVisitAsync()
    {
        if (!tenant.IsVeterinary) return NotFound();
        await VeterinarySchema.EnsureAsync(db);

        // Only active records count: an unknown or deactivated patient or service resolves to null
        // and is rejected below.
        var patient = await db.VeterinaryPatients.SingleOrDefaultAsync(x => x.Id == PatientId && x.Active);
        var service = await db.ServiceOfferings.SingleOrDefaultAsync(x => x.Id == ServiceId && x.Active);
        // When ProfessionalId is empty, professional stays null, so the check below still rejects
        // the form. A professional is effectively required despite the nullable type.
        var professional = ProfessionalId is not { } professionalId
            ? null
            : await db.EmployeeProfiles.SingleOrDefaultAsync(x => x.Id == professionalId
                && x.Active && (x.Role == "Veterinario" || x.Role == "Auxiliar veterinario"));
        if (patient is null || service is null || professional is null)
        {
            TempData["ToastError"] = "Selecciona el paciente, el servicio y el profesional que realizará la actividad.";
            return RedirectToPage();
        }

        // An unbound or empty date arrives as DateTime's default value (year 1), so the current
        // time is used instead.
        if (StartsLocal == default) StartsLocal = DateTime.Now;
        // FindSystemTimeZoneById expects Windows ids on Windows and IANA ids elsewhere, so the id
        // for the same zone is chosen per platform. The bound time is then read as wall-clock time
        // in that zone and stored as UTC.
        var zoneId = OperatingSystem.IsWindows() ? "SA Pacific Standard Time" : "America/Bogota";
        var utc = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(StartsLocal, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(zoneId));
        db.ServiceAppointments.Add(new ServiceAppointment
        {
            TenantId = db.CurrentTenantId,
            CustomerId = patient.CustomerId,
            VeterinaryPatientId = patient.Id,
            ServiceId = service.Id,
            ProfessionalId = professional.Id,
            ServiceIdsJson = $"[{service.Id}]",
            ComplementServiceIdsJson = "[]",
            StartsUtc = utc,
            Notes = (VisitNotes ?? "").Trim(),
            Status = "Pendiente",
            Version = Guid.NewGuid()
        });
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Ingreso registrado. El paciente quedó pendiente de atención.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostStatusAsync(
        int id,
        Guid version,
        string nextStatus,
        bool saveClinicalHistory = false,
        string? clinicalHistory = null,
        string? diagnosis = null,
        string? recommendations = null,
        string? followUp = null)
    {
        if (!tenant.IsVeterinary) return NotFound();
        await VeterinarySchema.EnsureAsync(db);

        // Version works as a concurrency token. If another request changed the row, its Version no
        // longer matches the form's value and the lookup returns null.
        var row = await db.ServiceAppointments.SingleOrDefaultAsync(x => x.Id == id && x.Version == version);
        if (row is null)
        {
            TempData["ToastError"] = "La atención cambió. Recarga antes de gestionarla.";
            return RedirectToPage();
        }
        // Only two moves are accepted: Pendiente to En atención, and En atención to Finalizada.
        // Skipping a step (Pendiente to Finalizada) or going backwards fails here.
        var valid = (row.Status, nextStatus) is ("Pendiente", "En atención") or ("En atención", "Finalizada");
        if (!valid)
        {
            TempData["ToastError"] = "Ese cambio de estado no está permitido.";
            return RedirectToPage();
        }

        row.Status = nextStatus;
        // Clinical fields are written only when finishing with the flag set. Null inputs become
        // empty strings.
        if (nextStatus == "Finalizada" && saveClinicalHistory)
        {
            row.ClinicalHistory = (clinicalHistory ?? "").Trim();
            row.Diagnosis = (diagnosis ?? "").Trim();
            row.Recommendations = (recommendations ?? "").Trim();
            row.FollowUp = (followUp ?? "").Trim();
        }
        // A fresh Version makes any other open form holding the old value fail the lookup above.
        row.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = $"Atención marcada como {nextStatus.ToLowerInvariant()}.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        // Each list is capped (200, 120 and 100 rows) and sorted by name, or by role then name,
        // for the selectors.
        Patients = (await db.VeterinaryPatients.AsNoTracking().Where(x => x.Active)
            .OrderBy(x => x.Name)
            .Select(x => new VeterinaryPatientRow(x.Id, x.Name, x.Species, x.Customer!.Name))
            .Take(200)
            .ToListAsync()).ToList();
        Services = (await db.ServiceOfferings.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).Take(120).ToListAsync()).ToList();
        Professionals = (await db.EmployeeProfiles.AsNoTracking().Where(x => x.Active && (x.Role == "Veterinario" || x.Role == "Auxiliar veterinario"))
            .OrderBy(x => x.Role).ThenBy(x => x.FullName).Take(100).ToListAsync()).ToList();
        // Resets the form's default start to now on every load.
        StartsLocal = DateTime.Now;
        // Only appointments linked to a veterinary patient are shown, newest first, limited to 80.
        var visits = await db.ServiceAppointments.AsNoTracking()
            .Where(x => x.VeterinaryPatientId != null)
            .OrderByDescending(x => x.StartsUtc)
            .Take(80)
            .Select(x => new VisitRow(
                x.Id, x.Version, x.VeterinaryPatient!.Name, x.VeterinaryPatient.Species, x.Customer!.Name,
                x.Service!.Name, x.Service.PriceCents, x.Status, x.StartsUtc, x.Notes, x.Professional!.FullName))
            .ToListAsync();
        Visits = visits;
    }

    public sealed record VeterinaryPatientRow(int Id, string Name, string Species, string Owner);
    /// <summary>
    /// Flattened visit data for display; Version is carried so status forms can post it back.
    /// </summary>
    public sealed record VisitRow(
        int Id,
        Guid Version,
        string Patient,
        string Species,
        string Owner,
        string Service,
        long PriceCents,
        string Status,
        DateTime StartsUtc,
        string Notes,
        string? Professional);
}
