/*
 * Builds the loyalty page for the current business and handles its four admin actions. The GET
 * handler reads the single points program and projects active customers into rows carrying their
 * point balance and profile version, then filters, counts and pages them. It also gathers
 * birthdays near today, the birthday offers, and the latest redemptions and point movements, and
 * looks up the customer names those history lists need. Each POST handler hands its work to Run,
 * which checks the role and model state, turns known failures into toast messages, and redirects
 * back with the current search, status and page.
 */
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
    /// <summary>
    /// Status and Number get defaults here; model binding then overwrites them when the query
    /// string carries values.
    /// </summary>
    public FidelizacionModel(PosDbContext db, TenantContext tenant) { _db = db; _tenant = tenant; Status = "Todos"; Number = 1; }
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public string Status { get; set; }
    [BindProperty(SupportsGet = true)] public int Number { get; set; }
    /// <summary>
    /// Any signed-in user outside the "Cajero" role counts as admin, which gates every POST handler
    /// through Run.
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
    /// Ceiling division by the page size of 30: Total 61 gives (61 + 29) / 30 = 3 pages, and Total
    /// 0 still gives 1.
    /// </summary>
    public int Pages => Math.Max(1, (Total + 29) / 30);
    /// <summary>
    /// The points program and each customer's balance (30 a page), birthdays around today, the
    /// offers, and the latest redemptions and point movements.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        if (Status is not ("Todos" or "Listos")) Status = "Todos";
        // With no program row, a blank program with an empty version is used, so RewardPoints and
        // Enabled keep their defaults.
        Program = await _db.LoyaltyPrograms.AsNoTracking().SingleOrDefaultAsync() ?? new LoyaltyProgram { Version = Guid.Empty };
        // A customer with no profile row gets 0 points and an empty version. Rows whose Document
        // is "222222" are always left out.
        var rows = _db.Customers.AsNoTracking().Where(c => c.Active && c.Document != "222222")
            .Select(c => new LoyaltyRow { Id = c.Id, Name = c.Name, Document = c.Document, Phone = c.Phone,
                Points = _db.CustomerProfiles.Where(p => p.CustomerId == c.Id).Select(p => (long?)p.Points).FirstOrDefault() ?? 0,
                Version = _db.CustomerProfiles.Where(p => p.CustomerId == c.Id).Select(p => (Guid?)p.Version).FirstOrDefault() ?? Guid.Empty });
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var term = Search.Trim().ToUpperInvariant();
            // The term is upper-cased and compared with the upper-cased name, while document and
            // phone are compared as stored.
            rows = rows.Where(r => r.Name.ToUpper().Contains(term) || r.Document.Contains(term) || r.Phone.Contains(term));
        }
        var reward = Program.RewardPoints;
        // Ready is counted after the search but before the status filter, so it stays the same
        // when "Listos" is chosen. It is 0 when the program is disabled or the reward is not
        // positive.
        Ready = Program.Enabled && reward > 0 ? await rows.CountAsync(r => r.Points >= reward) : 0;
        // With a reward of 0 or less this filter keeps no rows.
        if (Status == "Listos") rows = rows.Where(r => reward > 0 && r.Points >= reward);
        Total = await rows.CountAsync();
        // The page number is clamped only once Total is known: a requested page 5 with Total 61
        // becomes page 3.
        Number = Math.Clamp(Number, 1, Pages);
        // Highest balances come first and the name breaks ties; page 3 skips (3 - 1) * 30 = 60
        // rows.
        Rows = await rows.OrderByDescending(r => r.Points).ThenBy(r => r.Name).Skip((Number - 1) * 30).Take(30).ToListAsync();
        var today = DeliveryService.LocalToday;
        Birthdays = await CustomerBirthdays.Near(_db, today, 7, 7).ToListAsync();
        // Sorting by the next date counted from seven days back puts last week's birthdays ahead
        // of upcoming ones.
        Birthdays = [.. Birthdays.OrderBy(c => CustomerBirthdays.Next(c.BirthDate!.Value, today.AddDays(-7)))];
        TodayCount = Birthdays.Count(c => CustomerBirthdays.Next(c.BirthDate!.Value, today) == today);
        // Upcoming means the next birthday falls 1 to 7 days after today; today's own birthdays
        // are counted separately above.
        UpcomingCount = Birthdays.Count(c => (CustomerBirthdays.Next(c.BirthDate!.Value, today) - today).TotalDays is > 0 and <= 7);
        Offers = await _db.BirthdayOffers.AsNoTracking().OrderByDescending(o => o.Active).ThenBy(o => o.Name).ToListAsync();
        // Only redemptions for the current calendar year are loaded here, unlike the recent list
        // below, which spans all years.
        BirthdayHistory = await _db.BirthdayRedemptions.AsNoTracking().Where(r => r.BirthdayYear == today.Year).ToListAsync();
        RecentBirthdayHistory = await _db.BirthdayRedemptions.AsNoTracking().OrderByDescending(r => r.CreatedUtc).Take(20).ToListAsync();
        PointsHistory = await _db.LoyaltyMovements.AsNoTracking().OrderByDescending(m => m.CreatedUtc).Take(20).ToListAsync();
        // Ids from both recent lists are merged and de-duplicated so one query fetches every name.
        // An id with no matching customer is absent from Names.
        var ids = RecentBirthdayHistory.Select(r => r.CustomerId).Concat(PointsHistory.Select(m => m.CustomerId)).Distinct().ToList();
        Names = await _db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name);
        return Page();
    }

    /// <summary>
    /// Wraps each POST action. On failure, clearing the change tracker drops any half-applied
    /// entities before the error toast is shown.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task> action, string message)
    {
        if (!Admin) return Forbid();
        // An invalid form redirects without the search, status or page values.
        if (!ModelState.IsValid) { TempData["ToastError"] = "Revisa los datos del formulario."; return RedirectToPage(); }
        try { await action(); TempData["ToastSuccess"] = message; }
        catch (CheckoutException e) { _db.ChangeTracker.Clear(); TempData["ToastError"] = e.Message; }
        catch (DbUpdateException) { _db.ChangeTracker.Clear(); TempData["ToastError"] = "El registro cambió o el beneficio ya fue entregado. Recarga y verifica su historial."; }
        // Redirecting with the current filters returns the user to the same slice of the list.
        return RedirectToPage(new { Search, Status, Number });
    }
    public Task<IActionResult> OnPostProgramAsync(Guid version, bool enabled, decimal spend, long rewardPoints, string reward) => Run(() => CustomerLoyalty.SaveProgramAsync(_db, version, enabled, spend, rewardPoints, reward), "Programa de puntos actualizado.");
    /// <summary>
    /// The redeemer is recorded as the signed-in user's name, or "Sistema" when there is none.
    /// </summary>
    public Task<IActionResult> OnPostRedeemAsync(int customerId, Guid requestId, Guid profileVersion, Guid programVersion) => Run(() => CustomerLoyalty.RedeemAsync(_db, customerId, requestId, profileVersion, programVersion, User.Identity?.Name ?? "Sistema"), "Canje de puntos registrado.");
    public Task<IActionResult> OnPostOfferAsync(Guid id, Guid version, string name, string benefit, string message, int daysBefore, int daysAfter, bool active) => Run(() => CustomerBirthdays.SaveOfferAsync(_db, id, version, name, benefit, message, daysBefore, daysAfter, active), "Oferta de cumpleaños guardada.");
    public Task<IActionResult> OnPostBirthdayAsync(int customerId, Guid offerId, Guid offerVersion, Guid requestId, int year) => Run(() => CustomerBirthdays.RedeemAsync(_db, customerId, offerId, offerVersion, requestId, year, User.Identity?.Name ?? "Sistema"), "Beneficio de cumpleaños registrado como entregado.");
}
