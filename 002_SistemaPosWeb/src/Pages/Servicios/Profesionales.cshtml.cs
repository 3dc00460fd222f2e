/*
 * Lists the employee profiles whose role belongs to the current tenant's role set, and lets staff
 * switch them on or off or delete them. The GET handler filters by the allowed roles and sorts
 * through TableState. It then projects each profile together with its operator's username. Both
 * POST handlers reload the profile by id and answer NotFound when its role is outside the allowed
 * set, so a profile of the other business kind cannot be changed from here. Delete is refused
 * while the profile has open appointments. Otherwise the profile is only deactivated when history
 * exists, or both the operator and the profile are removed.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Security;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed class ProfesionalesModel(
    PosDbContext db,
    TenantContext tenant) : PageModel
{
    private static readonly string[] ServiceRoles = ["Barbero", "Estilista", "Manicurista"];
    private static readonly string[] VeterinaryRoles = ["Veterinario", "Auxiliar veterinario"];

    public sealed class ProfessionalRow
    {
        public int Id { get; set; }
        public int OperatorId { get; set; }
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Username { get; set; } = "";
        public bool Active { get; set; }
        public long HourlyRateCents { get; set; }
    }

    public List<ProfessionalRow> Professionals { get; private set; } = [];
    public TableState? Table { get; private set; }

    /// <summary>
    /// Chosen on every access from the tenant. For example, a veterinary tenant only sees and edits
    /// "Veterinario" and "Auxiliar veterinario" profiles.
    /// </summary>
    private string[] AllowedRoles => tenant.IsVeterinary ? VeterinaryRoles : ServiceRoles;

    public bool IsVeterinary => tenant.IsVeterinary;

    public string ProfessionalLabel => IsVeterinary
        ? "veterinarios y auxiliares"
        : "barberos, estilistas y manicuristas";

    public async Task<IActionResult> OnGetAsync()
    {
        var query = db.EmployeeProfiles
            .Where(x => AllowedRoles.Contains(x.Role));
        // Built with "name" as the default sort and "name" and "role" as the accepted keys.
        Table = new TableState(Request, "name", ["name", "role"]);
        // Any sort value other than "role" orders by full name.
        query = Table.Sort == "role" ? Table.Order(query, x => x.Role) : Table.Order(query, x => x.FullName);
        Professionals = await query.Select(x => new ProfessionalRow
        {
            Id = x.Id,
            OperatorId = x.OperatorId,
            Name = x.FullName,
            Role = x.Role,
            Phone = x.Phone,
            Username = db.Operators.Where(o => o.Id == x.OperatorId).Select(o => o.Username).FirstOrDefault() ?? "",
            Active = x.Active,
            HourlyRateCents = x.HourlyRateCents
        }).ToListAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        var profile = await db.EmployeeProfiles.SingleOrDefaultAsync(x => x.Id == id);
        // An existing profile with a role outside AllowedRoles gets the same NotFound as a missing
        // id.
        if (profile is null || !AllowedRoles.Contains(profile.Role)) return NotFound();

        // The operator has no flag of its own: sign-in reads the role from the active profile.
        profile.Active = !profile.Active;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = profile.Active
            ? $"{profile.FullName} puede iniciar sesión."
            : $"{profile.FullName} quedó desactivado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var profile = await db.EmployeeProfiles.SingleOrDefaultAsync(x => x.Id == id);
        if (profile is null || !AllowedRoles.Contains(profile.Role)) return NotFound();

        // Only these four open states block deletion. Finished, billed, cancelled or no-show
        // appointments fall to the history check below instead.
        var hasOwnAgenda = await db.ServiceAppointments.AnyAsync(x =>
            x.ProfessionalId == profile.Id
            && (x.Status == "Pendiente"
                || x.Status == "Confirmada"
                || x.Status == "Cliente llegó"
                || x.Status == "En atención"));
        if (hasOwnAgenda)
        {
            TempData["ToastError"] = "El profesional tiene citas asignadas. Reasígnelas antes de eliminarlo.";
            return RedirectToPage();
        }

        // SingleAsync throws if no operator row matches the profile's OperatorId.
        var user = await db.Operators.SingleAsync(x => x.Id == profile.OperatorId);
        var operatorName = profile.FullName;
        // Past bookings or any audit event keep the records. The profile is deactivated instead of
        // removed, and the account kept, so those rows keep pointing at them.
        var hasHistory = await db.ServiceAppointments.AnyAsync(x => x.ProfessionalId == profile.Id)
                         || await db.ActionHistory.AnyAsync(x => x.ActorId == user.Id.ToString());
        if (hasHistory)
        {
            profile.Active = false;
        }
        else
        {
            // The operator and the profile are removed together and committed by the same
            // SaveChangesAsync.
            db.RemoveRange(user, profile);
        }
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = hasHistory
            ? $"{operatorName} tiene historial y quedó desactivado sin borrar sus citas ni auditoría."
            : $"{operatorName} fue eliminado.";
        return RedirectToPage();
    }
}
