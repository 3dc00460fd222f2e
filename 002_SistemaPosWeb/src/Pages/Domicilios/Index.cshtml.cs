/*
 * Razor page model behind the delivery screens. A GET loads the jobs filtered by status and sale,
 * plus couriers, zones, recent payments, unpaid work days, balances for the From–To range,
 * assignable courier profiles and the usernames of linked logins. Every POST handler wraps its
 * work in Run, which checks admin rights and model state, turns CheckoutException and
 * DbUpdateException into error toasts, and redirects back. Subclasses only override Section, so
 * the Pagos, Repartidores and Zonas pages reuse the same handlers and redirect to themselves.
 * Saving a courier can also create or update its login account.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Domicilios;

public class IndexModel(PosDbContext db, IPasswordHasher<Operator> hasher) : PageModel
{
    protected readonly IPasswordHasher<Operator> PasswordHasher = hasher;
    /// <summary>
    /// Run uses this to choose the redirect target, so each subclass returns to its own page.
    /// </summary>
    public virtual string Section => "Domicilios";

    /// <summary>
    /// The default "Activos" is sent to the service as a null status filter; any other value is
    /// passed through as typed.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string Status { get; set; } = "Activos";
    [BindProperty(SupportsGet = true)] public int? SaleId { get; set; }
    /// <summary>
    /// Defaults to the first day of the current month, so the range runs from the 1st through
    /// LocalToday.
    /// </summary>
    [BindProperty(SupportsGet = true)] public DateTime From { get; set; } = new(DeliveryService.LocalToday.Year, DeliveryService.LocalToday.Month, 1);
    [BindProperty(SupportsGet = true)] public DateTime To { get; set; } = DeliveryService.LocalToday;
    /// <summary>
    /// Admin means signed in and in neither the Cajero nor the Repartidor role; handlers that pass
    /// admin = true to Run are refused otherwise.
    /// </summary>
    public bool Admin => User.Identity?.IsAuthenticated == true && !User.IsInRole("Cajero") && !User.IsInRole("Repartidor");
    public List<DeliveryJob> Jobs { get; private set; } = [];
    public List<Courier> Couriers { get; private set; } = [];
    public List<DeliveryZone> Zones { get; private set; } = [];
    public List<CourierPayment> Payments { get; private set; } = [];
    public List<CourierDay> Days { get; private set; } = [];
    public List<CourierBalance> Balances { get; private set; } = [];
    public List<EmployeeProfile> CourierProfiles { get; private set; } = [];
    /// <summary>
    /// Keyed by operator Id, holding only operators linked to a listed courier.
    /// </summary>
    public Dictionary<int, string> CourierUsernames { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync(bool payments = false)
    {
        // "activos", "ACTIVOS" and so on all match, because the comparison ignores case.
        Jobs = await DeliveryService.ListAsync(db, string.Equals(Status, "Activos", StringComparison.OrdinalIgnoreCase) ? null : Status, SaleId);
        Couriers = await db.Couriers.AsNoTracking().OrderBy(x => x.Name).ToListAsync();
        Zones = await db.DeliveryZones.AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name).ToListAsync();
        // Both ends of the range are inclusive, and at most the 100 newest payments are kept.
        Payments = await db.CourierPayments.AsNoTracking()
            .Where(x => x.Date >= From && x.Date <= To)
            .OrderByDescending(x => x.Date).Take(100).ToListAsync();
        // Only days with no PaymentId, meaning not yet paid, up to 1000 of them, newest first.
        Days = await db.CourierDays.AsNoTracking()
            .Where(x => x.WorkDate >= From && x.WorkDate <= To && x.PaymentId == null)
            .OrderByDescending(x => x.WorkDate).Take(1000).ToListAsync();
        // A failing balance calculation becomes an error toast; the page still renders, with
        // Balances left empty.
        try { Balances = await DeliveryService.BalancesAsync(db, From, To); }
        catch (CheckoutException ex) { TempData["ToastError"] = ex.Message; }
        var assignable = await db.EmployeeProfiles.AsNoTracking().Where(x => x.Active &&
            x.Role == "Repartidor").OrderBy(x => x.FullName).ToListAsync();
        CourierProfiles = assignable;
        // Distinct so that two couriers sharing one login produce one id, and the dictionary build
        // cannot hit a duplicate key.
        var ids = Couriers.Where(x => x.OperatorId.HasValue).Select(x => x.OperatorId!.Value).Distinct().ToArray();
        CourierUsernames = await db.Operators.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Username);
        return Page();
    }

    /// <summary>
    /// Shared wrapper for every POST. On success it stores the success toast, on a handled
    /// exception it stores the error, and in both cases it redirects.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task> work, string success, bool admin = false, bool payments = false, string? destination = null)
    {
        if (admin && !Admin) return Forbid();
        // Examples: payments = true gives "/Domicilios/Pagos"; destination "Zonas" gives
        // "/Domicilios/Zonas"; with neither, the base page gives "/Domicilios/Index" and
        // RepartidoresModel gives "/Domicilios/Repartidores".
        var target = "/Domicilios/" + (payments ? "Pagos" : destination ?? (Section == "Domicilios" ? "Index" : Section));
        // An invalid form redirects before the work runs, without Status or dates in the query.
        if (!ModelState.IsValid) { TempData["ToastError"] = "Revisa los campos y valores del formulario."; return RedirectToPage(target); }
        try
        {
            // On failure the change tracker is cleared, so entities the work added or edited are
            // not left tracked for a later save.
            await work();
            TempData["ToastSuccess"] = success;
        }
        catch (CheckoutException ex)
        { db.ChangeTracker.Clear(); TempData["ToastError"] = ex.Message; }
        catch (DbUpdateException)
        { db.ChangeTracker.Clear(); TempData["ToastError"] = "El registro cambió o ya existe. Recarga y vuelve a intentarlo."; }
        // Payment redirects carry the date range as yyyy-MM-dd; all others carry only Status.
        return payments ? RedirectToPage(target, new
        {
            From = From.ToString("yyyy-MM-dd"),
            To = To.ToString("yyyy-MM-dd")
        }) : RedirectToPage(target, new { Status });
    }
    /// <summary>
    /// The version sent by the form goes to the service, and the signed-in name is recorded, or
    /// "Sistema" when there is none.
    /// </summary>
    public Task<IActionResult> OnPostAssignAsync(Guid id, Guid version, Guid courierId) =>
        Run(() => DeliveryService.AssignAsync(db, id, version, courierId, User.Identity?.Name ?? "Sistema"), "Repartidor asignado.");
    public Task<IActionResult> OnPostStatusAsync(Guid id, Guid version, string next, string note) =>
        Run(() => DeliveryService.StatusAsync(db, id, version, next, note, User.Identity?.Name ?? "Sistema"), "Estado del domicilio actualizado.");
    /// <summary>
    /// Money converts the amount to the long value the service expects.
    /// </summary>
    public Task<IActionResult> OnPostCollectAsync(Guid id, Guid version, decimal amount, string method, string note) =>
        Run(() => DeliveryService.CollectAsync(db, id, version, DeliveryService.Money(amount), method, note, User.Identity?.Name ?? "Sistema"), "Cobro contra entrega registrado.");
    public Task<IActionResult> OnPostConfirmDeliveryAsync(Guid id, Guid version, string receivedBy, string? observation, string? evidenceUrl) =>
        Run(() => DeliveryService.ConfirmDeliveryAsync(db, id, version, receivedBy ?? "", observation, evidenceUrl, User.Identity?.Name ?? "Sistema"), "Entrega confirmada.");
    public Task<IActionResult> OnPostIncidentAsync(Guid id, Guid version, string issueType, string note, DateTime? scheduledAt) =>
        Run(() => DeliveryService.RegisterIncidentAsync(db, id, version, issueType, note ?? "", scheduledAt, User.Identity?.Name ?? "Sistema"), "Novedad registrada.");
    /// <summary>
    /// Admin only; it returns to the Pagos page with the current date range.
    /// </summary>
    public Task<IActionResult> OnPostDayAsync(Guid requestId, Guid courierId, DateTime date, string? note) =>
        Run(() => DeliveryService.DayAsync(db, requestId, courierId, date, note), "Jornada registrada. No se ha marcado como pagada.", true, true);
    /// <summary>
    /// Pays for the bound From–To range. expectedCents is handed to the service with the range.
    /// </summary>
    public Task<IActionResult> OnPostPayAsync(Guid requestId, Guid courierId, long expectedCents, string method, string? note) =>
        Run(() => DeliveryService.PayAsync(db, requestId, courierId, From, To, expectedCents, method, note, User.Identity?.Name ?? "Sistema"), "Pago registrado; las jornadas y entregas incluidas ya no están pendientes.", true, true);
    /// <summary>
    /// Creates the courier when id is Guid.Empty and otherwise edits it; the rate is bound through
    /// FormDecimalBinder.
    /// </summary>
    public Task<IActionResult> OnPostCourierAsync(Guid id, Guid version, string name, string? phone, string payKind, [ModelBinder(BinderType = typeof(FormDecimalBinder))] decimal rate, bool active, int? operatorId, string? username, string? password) => Run(async () =>
    {
        // Needs a non-blank name of up to 120 characters after trimming, a phone of up to 30
        // characters, and a pay kind of exactly "Día" or "Entrega".
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 120 || (phone ?? "").Length > 30 || payKind is not ("Día" or "Entrega"))
            throw new CheckoutException("Revisa el nombre, teléfono y modalidad de pago.");
        var amount = DeliveryService.Money(rate);
        var row = id == Guid.Empty
            ? new Courier { TenantId = db.CurrentTenantId }
            : await db.Couriers.SingleOrDefaultAsync(c => c.Id == id)
                  ?? throw new CheckoutException("Repartidor no disponible.");
        // A stale version means someone saved in between, so the edit is rejected instead of
        // overwriting theirs.
        if (id != Guid.Empty && row.Version != version) throw new CheckoutException("El repartidor cambió. Recarga antes de guardar.");
        username = (username ?? "").Trim();
        password ??= "";
        // With no linked login, a new account is mandatory, so the username and password are both
        // required here.
        if (operatorId is null)
        {
            // For example, "ab" with a valid password is rejected, and so is a 3-character
            // password.
            if (username.Length is < 3 or > 80 || password.Length is < 4 or > 128)
                throw new CheckoutException("El usuario debe tener entre 3 y 80 caracteres y la contraseña mínimo 4.");
            var normalized = username.ToUpperInvariant();
            // Uniqueness is checked on the upper-invariant form, so "juan" and "JUAN" collide.
            if (await db.Operators.AnyAsync(x => x.NormalizedUsername == normalized)) throw new CheckoutException("Ese usuario ya existe.");
            // The business's user limit (Platform/BusinessLimits) counts every login of the business.
            var limits = await HttpContext.RequestServices.GetRequiredService<PlatformBusinessLimitsService>().LoadAsync(db.CurrentTenantId);
            // Counts every operator of the business. With MaxUsers 5 and 5 logins already present,
            // a new courier login is refused.
            if (await db.Operators.CountAsync() >= limits.MaxUsers) throw new CheckoutException($"El plan del negocio permite hasta {limits.MaxUsers} usuarios.");
            var account = new Operator { TenantId = db.CurrentTenantId, Username = username, NormalizedUsername = normalized };
            account.PasswordHash = PasswordHasher.HashPassword(account, password);
            db.Operators.Add(account);
            // Saved before the profile is added so that account.Id holds the stored key when the
            // profile and courier are linked to it.
            await db.SaveChangesAsync();
            db.EmployeeProfiles.Add(new EmployeeProfile
            { TenantId = db.CurrentTenantId, OperatorId = account.Id, FullName = name.Trim(), Phone = (phone ?? "").Trim(), Role = "Repartidor", Active = true });
            operatorId = account.Id;
        }
        else if (username.Length > 0 || password.Length > 0)
        {
            // A linked login is changed only when a username or password was sent; an empty
            // username still fails the length check below.
            var account = await db.Operators.SingleOrDefaultAsync(x => x.Id == operatorId.Value)
                          ?? throw new CheckoutException("El usuario vinculado no existe.");
            if (username.Length is < 3 or > 80) throw new CheckoutException("El usuario debe tener entre 3 y 80 caracteres.");
            var normalized = username.ToUpperInvariant();
            // If only the letter case changes, the duplicate query is skipped, so the account does
            // not collide with itself.
            if (!string.Equals(account.NormalizedUsername, normalized, StringComparison.OrdinalIgnoreCase) &&
                await db.Operators.AnyAsync(x => x.Id != account.Id && x.NormalizedUsername == normalized))
                throw new CheckoutException("Ese usuario ya existe.");
            account.Username = username;
            account.NormalizedUsername = normalized;
            // An empty password keeps the current hash.
            if (password.Length > 0)
            {
                if (password.Length is < 4 or > 128) throw new CheckoutException("La contraseña debe tener entre 4 y 128 caracteres.");
                account.PasswordHash = PasswordHasher.HashPassword(account, password);
            }
        }
        row.Name = name.Trim(); row.Phone = (phone ?? "").Trim(); row.PayKind = payKind; row.RateCents = amount; row.Active = active; row.OperatorId = operatorId;
        // A new version makes any form still holding the old one fail the check above.
        row.Version = Guid.NewGuid();
        if (id == Guid.Empty) db.Couriers.Add(row);
        await db.SaveChangesAsync();
    }, "Repartidor guardado. Los pagos anteriores conservan sus valores.", true, destination: "Repartidores");
    /// <summary>
    /// Creates or edits a delivery zone. Fee is what the zone charges, and courierFee is optional.
    /// </summary>
    public Task<IActionResult> OnPostZoneAsync(Guid id, Guid version, string name, decimal fee, decimal? courierFee, bool active) => Run(async () =>
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80) throw new CheckoutException("Ingresa un nombre de zona de hasta 80 caracteres.");
        var amount = DeliveryService.Money(fee);
        // A blank courier fee is stored as null, not as zero.
        long? pay = courierFee is null ? null : DeliveryService.Money(courierFee.Value);
        var row = id == Guid.Empty
            ? new DeliveryZone { TenantId = db.CurrentTenantId }
            : await db.DeliveryZones.SingleOrDefaultAsync(z => z.Id == id)
                  ?? throw new CheckoutException("Zona no disponible.");
        if (id != Guid.Empty && row.Version != version) throw new CheckoutException("La zona cambió. Recarga antes de guardar.");
        // Names are compared after trimming, excluding the zone itself; for a new zone, Guid.Empty
        // excludes nothing.
        if (await db.DeliveryZones.AnyAsync(z => z.Id != id && z.Name == name.Trim())) throw new CheckoutException("La zona ya existe.");
        row.Name = name.Trim(); row.FeeCents = amount; row.CourierFeeCents = pay; row.Active = active;
        row.Version = Guid.NewGuid();
        if (id == Guid.Empty) db.DeliveryZones.Add(row);
        await db.SaveChangesAsync();
    }, "Zona guardada. Los domicilios anteriores conservan la tarifa cobrada.", true, destination: "Zonas");
}

/// <summary>
/// The following three classes reuse all of the base class's behavior and differ only in Section.
/// </summary>
public sealed class PagosModel(PosDbContext db, IPasswordHasher<Operator> hasher) : IndexModel(db, hasher)
{
    public override string Section => "Pagos";
}

public sealed class RepartidoresModel(PosDbContext db, IPasswordHasher<Operator> hasher) : IndexModel(db, hasher)
{
    public override string Section => "Repartidores";
}

public sealed class ZonasModel(PosDbContext db, IPasswordHasher<Operator> hasher) : IndexModel(db, hasher)
{
    public override string Section => "Zonas";
}
