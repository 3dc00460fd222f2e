/*
 * Loads one operator and its optional employee profile into bound form fields, then saves edits to
 * both. On post, text inputs are trimmed and checked for blanks, and the role must belong to the
 * tenant's business-type catalog. The username must also be unique, compared upper-cased and
 * ignoring this operator's own row. A new password hash is written only when a password is
 * supplied, and a missing profile is created. Hourly rate is edited in currency units but stored
 * in cents. Any exception is logged and shown as a page-level error, while success redirects to
 * Index with a toast.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Usuarios;

public class EditarModel : PageModel
{
    private readonly PosDbContext db;
    private readonly IPasswordHasher<Operator> hasher;
    private readonly ILogger<EditarModel> logger;
    private readonly TenantContext tenant;

    public EditarModel(
        PosDbContext db,
        IPasswordHasher<Operator> hasher,
        ILogger<EditarModel> logger,
        TenantContext tenant)
    {
        this.db = db;
        this.hasher = hasher;
        this.logger = logger;
        this.tenant = tenant;
    }

    /// <summary>
    /// Tenant flags are tested in order (car wash, services, restaurant, veterinary), so the first
    /// true flag picks the list; any other tenant gets the default four roles. The same list fills
    /// the form and validates posted roles.
    /// </summary>
    public IReadOnlyList<string> AvailableRoles => tenant.IsCarWash
        ? new[] { "Administrador", "Encargado", "Cajero", "Lavador", "Operario" }
        : tenant.IsServices
            ? new[] { "Administrador", "Encargado", "Cajero", "Barbero", "Estilista", "Manicurista" }
            : tenant.IsRestaurant
                ? new[] { "Administrador", "Encargado", "Cajero", "Mesero", "Cocinero", "Repartidor" }
                : tenant.IsVeterinary
                    ? new[] { "Administrador", "Encargado", "Cajero", "Veterinario", "Auxiliar veterinario" }
        : new[] { "Administrador", "Encargado", "Cajero", "Repartidor" };

    /// <summary>
    /// A null current tenant or an unlisted business type falls through to "tienda".
    /// </summary>
    public string BusinessTypeLabel => tenant.Current?.BusinessType switch
    {
        "Servicios" => "barbería y servicios",
        "Lavadero" => "lavadero",
        "Restaurante" => "restaurante",
        "Veterinaria" => "veterinaria",
        "Papeleria" => "papelería",
        "Ferreteria" => "ferretería",
        "Ropa" => "tienda de ropa",
        _ => "tienda"
    };

    [BindProperty]
    public int Id { get; set; }

    [BindProperty]
    [Required, StringLength(120, MinimumLength = 2)]
    public string FullName { get; set; } = "";

    [BindProperty]
    [Required, StringLength(80, MinimumLength = 3)]
    public string Username { get; set; } = "";

    /// <summary>
    /// Optional: an empty value leaves the stored hash untouched, so length limits only apply when
    /// a new password is typed.
    /// </summary>
    [BindProperty]
    [StringLength(128, MinimumLength = 4, ErrorMessage = "La contraseña debe tener entre 4 y 128 caracteres.")]
    public string? Password { get; set; }

    [BindProperty, Required]
    public string Role { get; set; } = "Cajero";

    [BindProperty, Required, StringLength(40)]
    public string Document { get; set; } = "";

    [BindProperty, Required, StringLength(30)]
    public string Phone { get; set; } = "";

    /// <summary>
    /// Entered in currency units; multiplied by 100 into cents on save.
    /// </summary>
    [BindProperty, Range(0, 100000000)]
    public decimal HourlyRate { get; set; }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var user = await db.Operators.SingleOrDefaultAsync(x => x.Id == id);
        // The profile may not exist; the fallbacks below then show the username as full name,
        // "Cajero" as role, empty document and phone, and a zero rate.
        var profile = await db.EmployeeProfiles.FirstOrDefaultAsync(x => x.OperatorId == id);
        if (user == null)
        {
            return NotFound();
        }

        Id = id;
        Username = user.Username;
        FullName = profile?.FullName ?? user.Username;
        Role = profile?.Role ?? "Cajero";
        Document = profile?.Document ?? "";
        Phone = profile?.Phone ?? "";
        // Cents back to units, e.g. 1250 becomes 12.50.
        HourlyRate = (profile?.HourlyRateCents ?? 0) / 100m;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Sanitización: se quitan los espacios laterales antes de validar.
        Username = Username?.Trim() ?? "";
        FullName = FullName?.Trim() ?? "";
        Document = Document?.Trim() ?? "";
        Phone = Phone?.Trim() ?? "";

        // Document y Phone no son nullable en el DTO, pero los parámetros HTTP pueden
        // llegar vacíos/null externamente. Forzamos validación explícita de campos vacíos.
        if (string.IsNullOrWhiteSpace(Document))
        {
            ModelState.AddModelError("Document", "El documento es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(Phone))
        {
            ModelState.AddModelError("Phone", "El teléfono es obligatorio.");
        }

        // Solo permite roles del catálogo del tipo de negocio,
        // anulando intentos de manipulación por POST forzado.
        if (!AvailableRoles.Contains(Role))
        {
            ModelState.AddModelError("Role", "Selecciona un rol disponible para este tipo de negocio.");
        }

        if (!ModelState.IsValid)
        {
            return Page();
        }

        try
        {
            // A missing operator throws here and lands in the general catch below, giving the
            // reload message rather than a 404.
            var user = await db.Operators.SingleOrDefaultAsync(x => x.Id == Id)
                ?? throw new InvalidOperationException("Usuario no encontrado.");
            var profile = await db.EmployeeProfiles.FirstOrDefaultAsync(x => x.OperatorId == Id);
            var normalized = Username.ToUpperInvariant();
            // Excluding this Id lets an operator keep their own name; upper-casing makes "ana" and
            // "ANA" collide.
            if (await db.Operators.AnyAsync(x => x.Id != Id && x.NormalizedUsername == normalized))
            {
                ModelState.AddModelError("Username", "Ese usuario ya existe.");
                return Page();
            }
            user.Username = Username;
            user.NormalizedUsername = normalized;
            // Blank or null keeps the current hash.
            if (!string.IsNullOrWhiteSpace(Password))
            {
                user.PasswordHash = hasher.HashPassword(user, Password);
            }
            if (profile == null)
            {
                // Operators without a profile get one here, stamped with the context's current
                // tenant id.
                profile = new EmployeeProfile { TenantId = db.CurrentTenantId, OperatorId = Id };
                db.EmployeeProfiles.Add(profile);
            }
            profile.FullName = FullName;
            profile.Role = Role;
            profile.Document = Document;
            profile.Phone = Phone;
            // Math.Round defaults to round-half-to-even, e.g. 12.345 gives 1234.5 cents, stored as
            // 1234.
            profile.HourlyRateCents = (long)Math.Round(HourlyRate * 100);
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex)
        {
            logger.LogError(ex, "Error de base de datos al actualizar el usuario {OperatorId}", Id);
            ModelState.AddModelError(string.Empty,
                "No se pudo guardar el usuario. Verifica que el documento, teléfono y usuario no estén repetidos.");
            return Page();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error inesperado al actualizar el usuario {OperatorId}", Id);
            ModelState.AddModelError(string.Empty,
                "No se pudo actualizar el usuario. Recarga la vista e inténtalo de nuevo.");
            return Page();
        }

        // TempData survives the redirect so Index can show the toast.
        TempData["ToastSuccess"] = "Usuario actualizado correctamente.";
        return RedirectToPage("Index");
    }
}
