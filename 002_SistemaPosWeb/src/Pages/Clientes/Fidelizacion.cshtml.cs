using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Clientes;

public class FidelizacionModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly TenantContext _tenant;
    public FidelizacionModel(PosDbContext db, TenantContext tenant) { _db = db; _tenant = tenant; Status = "Todos"; Number = 1; }
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public string Status { get; set; }
    [BindProperty(SupportsGet = true)] public int Number { get; set; }
    /// <summary>
    /// Every signed-in role except "Cajero" counts as administrator here.
    /// </summary>
    public bool Admin => !User.IsInRole("Cajero");
    public LoyaltyProgram Program { get; private set; } = new();
    public List<LoyaltyRow> Rows { get; private set; } = [];
    public List<Customer> Birthdays { get; private set; } = [];
    public List<BirthdayOffer> Offers { get; private set; } = [];
    public List<BirthdayRedemption> BirthdayHistory { get; private set; } = [];
    public List<BirthdayRedemption> RecentBirthdayHistory { get; private set; } = [];
    public List<LoyaltyMovement> PointsHistory { get; private set; } = [];
    public Dictionary<int, string> Names { get; private set; } = [];
    public string Business => _tenant.Current?.Name ?? "Tu negocio";
    public int Ready { get; private set; }
    public int TodayCount { get; private set; }
    public int UpcomingCount { get; private set; }
    public int Total { get; private set; }
    /// <summary>
    /// Page count at 30 rows per page, rounded up and never below 1: Total 61 gives (61 + 29) / 30
    /// = 3, and Total 0 gives 1.
    /// </summary>
    public int Pages => Math.Max(1, (Total + 29) / 30);
    /// <summary>
    /// The role check comes before validation, so a cashier gets Forbid even for invalid data. On a
    /// known failure the change tracker is cleared so half-applied entities are not saved by a
    /// later call in this request.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task> action, string message)
    {
        if (!Admin) return Forbid();
        if (!ModelState.IsValid) { TempData["ToastError"] = "Revisa los datos del formulario."; return RedirectToPage(); }
        try { await action(); TempData["ToastSuccess"] = message; }
        catch (CheckoutException e) { _db.ChangeTracker.Clear(); TempData["ToastError"] = e.Message; }
        catch (DbUpdateException) { _db.ChangeTracker.Clear(); TempData["ToastError"] = "El registro cambió o el beneficio ya fue entregado. Recarga y verifica su historial."; }
        // Search, Status and Number are passed back so the list keeps its filter and page after
        // the action.
        return RedirectToPage(new { Search, Status, Number });
    }
    public Task<IActionResult> OnPostProgramAsync(Guid version, bool enabled, decimal spend, long rewardPoints, string reward) => Run(() => CustomerLoyalty.SaveProgramAsync(_db, version, enabled, spend, rewardPoints, reward), "Programa de puntos actualizado.");
    /// <summary>
    /// Without an identity name, the movement is recorded as "Sistema".
    /// </summary>
    public Task<IActionResult> OnPostRedeemAsync(int customerId, Guid requestId, Guid profileVersion, Guid programVersion) => Run(() => CustomerLoyalty.RedeemAsync(_db, customerId, requestId, profileVersion, programVersion, User.Identity?.Name ?? "Sistema"), "Canje de puntos registrado.");
    public Task<IActionResult> OnPostOfferAsync(Guid id, Guid version, string name, string benefit, string message, int daysBefore, int daysAfter, bool active) => Run(() => CustomerBirthdays.SaveOfferAsync(_db, id, version, name, benefit, message, daysBefore, daysAfter, active), "Oferta de cumpleaños guardada.");
    public Task<IActionResult> OnPostBirthdayAsync(int customerId, Guid offerId, Guid offerVersion, Guid requestId, int year) => Run(() => CustomerBirthdays.RedeemAsync(_db, customerId, offerId, offerVersion, requestId, year, User.Identity?.Name ?? "Sistema"), "Beneficio de cumpleaños registrado como entregado.");
}
