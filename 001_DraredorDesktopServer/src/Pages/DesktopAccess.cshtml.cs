using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Draredor.Desktop.Server.Sync;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server.Pages;

// PIN individual opcional del cajero y bloqueo por inactividad en este equipo. El
// desbloqueo verifica SIEMPRE el PIN del seleccionado aunque la sesión ya esté
// desbloqueada, para que al elegir a otro cajero se le pida su PIN.
public sealed class DesktopAccessModel : PageModel
{
    public sealed record Cashier(int Id, string Name);

    private const int DefaultMinutes = 5;

    private readonly PosDbContext _db;
    private readonly TenantContext _tenant;
    private readonly DesktopAccess _access;
    private readonly IPasswordHasher<Operator> _hasher;

    public DesktopAccessModel(PosDbContext db, TenantContext tenant, DesktopAccess access,
        IPasswordHasher<Operator> hasher)
    {
        _db = db;
        _tenant = tenant;
        _access = access;
        _hasher = hasher;
    }

    public List<Cashier> Cashiers { get; private set; } = [];
    public int? SelectedCashierId =>
        Cashiers.Any(c => c.Id == UserId) ? UserId : Cashiers.FirstOrDefault()?.Id;
    public bool Locked { get; private set; }
    public bool HasPin { get; private set; }
    public int Minutes { get; private set; } = 5;
    public string? Notice { get; private set; }

    /// <summary>
    /// Assumes an authenticated user with a numeric NameIdentifier claim. int.Parse throws
    /// otherwise.
    /// </summary>
    private int UserId => int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public async Task<IActionResult> OnGetAsync()
    {
        if (_tenant.Current is null)
        {
            return Redirect("/Desktop");
        }

        await LoadAsync();
        return Page();
    }

    private async Task LoadAsync()
    {
        var state = await _access.StateAsync(User);
        Locked = state.Locked;

        var own = await _access.ReadAsync(_tenant.Id, UserId);
        HasPin = own is not null;
        Minutes = own?.Minutes ?? DefaultMinutes;

        // Cajeros con perfil activo. Sólo se le ofrecen a desbloquear los que tienen PIN
        // propio en este terminal: compartir cuenta no debe poder saltarse el bloqueo.
        var operators = await _db.Operators.AsNoTracking()
            .Where(x => x.TenantId == _tenant.Id).ToListAsync();
        var profiles = await _db.EmployeeProfiles.AsNoTracking()
            .Where(x => x.TenantId == _tenant.Id && x.Active).ToListAsync();
        // Operators without an active employee profile never appear as cashiers.
        var active = operators.Where(u => profiles.Any(p => p.OperatorId == u.Id)).ToList();

        Cashiers = [];
        foreach (var user in active)
        {
            var pin = await _access.ReadAsync(_tenant.Id, user.Id);
            // A PIN counts only while its stamp matches the cashier's current password hash. After
            // a password change, that cashier is hidden here until they save a new PIN.
            if (pin is not null && pin.Stamp == DesktopAccess.Stamp(user.PasswordHash))
            {
                Cashiers.Add(new Cashier(user.Id, user.Username));
            }
        }
    }

    // Registra la actividad para el bloqueo por inactividad y devuelve si la sesión
    // está bloqueada, los minutos de bloqueo del PIN y el cajero actual.
    public async Task<IActionResult> OnPostActivityAsync(bool active = false)
    {
        var state = await _access.StateAsync(User, active);
        var stick = await _access.ReadAsync(_tenant.Id, UserId);
        // idleMinutes is 0 when the user has no PIN on this terminal.
        return new JsonResult(new { resumed = state.Locked, idleMinutes = stick?.Minutes ?? 0, cashierId = UserId });
    }

    // Estado ligero para la pantalla activa: nunca bloquea ni cambia sesión. Devuelve
    // la revisión de vista guardada junto con la revisión actual de los datos.
    public async Task<IActionResult> OnGetViewStatusAsync()
    {
        if (_tenant.Current is null)
        {
            return NotFound();
        }

        var state = await new StateStore(_db).ReadAsync(_tenant.Id);
        // Uses "0" when no state or no viewRevision entry is stored, so a fresh tenant yields a
        // value such as "0:7".
        var acked = state?.Meta.GetValueOrDefault("viewRevision") ?? "0";
        var now = await DirtyTracker.RevisionAsync(_db, _tenant.Id);

        return new JsonResult(new { revision = acked + ":" + now });
    }

    public async Task<IActionResult> OnPostLockAsync()
    {
        await _access.StateAsync(User, force: true);
        return new JsonResult(new { locked = true });
    }

    public async Task<IActionResult> OnPostSaveAsync(string? password, string? pin, string? confirm,
        int minutes = DefaultMinutes)
    {
        // Loads the lock state first so a locked screen cannot change the PIN. It answers 423
        // instead.
        await LoadAsync();
        if (Locked)
        {
            return StatusCode(StatusCodes.Status423Locked);
        }

        // SingleAsync throws if the signed-in operator is not in the current tenant.
        var user = await _db.Operators.SingleAsync(x => x.Id == UserId && x.TenantId == _tenant.Id);
        if (string.IsNullOrEmpty(password)
            || _hasher.VerifyHashedPassword(user, user.PasswordHash, password) == PasswordVerificationResult.Failed)
        {
            Notice = "La contraseña actual no es correcta.";
            ModelState.Clear();
            return Page();
        }

        if (pin is null || !DesktopAccess.ValidPin(pin) || pin != confirm)
        {
            Notice = "Escribe y confirma un PIN de 4 a 8 números.";
            ModelState.Clear();
            return Page();
        }

        // Only these lock times are accepted. The default of 5 is among them.
        if (minutes is not (0 or 1 or 2 or 5 or 10 or 15 or 30))
        {
            Notice = "Elige un tiempo de bloqueo válido.";
            ModelState.Clear();
            return Page();
        }

        await _access.SaveAsync(_tenant.Id, UserId, new DesktopAccess.Pin
        {
            Hash = DesktopAccess.Hash(pin),
            Minutes = minutes,
            Stamp = DesktopAccess.Stamp(user.PasswordHash)
        });
        // Counts the save as activity so the new idle timer starts from now.
        await _access.StateAsync(User, touch: true);

        Notice = "PIN y bloqueo guardados en este equipo.";
        HasPin = true;
        Minutes = minutes;

        // Se limpia el estado del modelo para que el formulario muestre los valores actuales.
        ModelState.Clear();
        return Page();
    }

    // Desbloquea con el PIN del cajero elegido y abre la sesión a su nombre. El PIN se
    // verifica siempre, también cuando ya estaba elegido: así el PIN importa incluso con
    // un solo cajero, y al elegir a otro igual se le exige.
    public async Task<IActionResult> OnPostUnlockAsync(int cashier, string pin)
    {
        var user = await _db.Operators.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == cashier && x.TenantId == _tenant.Id);
        var profile = await _db.EmployeeProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.OperatorId == cashier && x.TenantId == _tenant.Id && x.Active);
        if (user is null || profile is null
            || !await _access.VerifyAsync(_tenant.Id, cashier, pin ?? "", user.PasswordHash))
        {
            return new JsonResult(new { ok = false, message = "PIN incorrecto o acceso temporalmente bloqueado. Después de 5 intentos, espera 5 minutos." });
        }

        const string scheme = CookieAuthenticationDefaults.AuthenticationScheme;
        // Reads the current cookie only to keep its persistence. The new identity replaces the
        // previous cashier's claims and takes its role from the active profile.
        var last = await HttpContext.AuthenticateAsync(scheme);
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, profile.Role),
            new Claim("tenant_id", _tenant.Id.ToString())
        ], scheme);
        await HttpContext.SignInAsync(scheme, new ClaimsPrincipal(identity),
            new AuthenticationProperties { IsPersistent = last.Properties?.IsPersistent ?? false, AllowRefresh = true });
        return new JsonResult(new { ok = true, cashierId = user.Id });
    }

    public async Task<IActionResult> OnPostPasswordAsync()
    {
        await HttpContext.SignOutAsync();
        return LocalRedirect("/Account/Login");
    }
}
