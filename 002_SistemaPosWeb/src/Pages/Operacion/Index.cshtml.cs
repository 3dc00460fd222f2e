/*
 * Backs the restaurant operations dashboard. For a date range it lists paged sales with their
 * payments, plus active orders, pending cancellation requests, station closes overlapping the
 * range, daily tips and tip settlements. Non-restaurant tenants get 404. Every POST handler goes
 * through Run, which checks the tenant and, for admin actions, the role, runs the operation, turns
 * domain and database-conflict errors into toast messages, and redirects back to the same range.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Operacion;

public class IndexModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public const int PageSize = 20;

    /// <summary>
    /// Range bounds are local calendar dates; both default to today, so the plain page shows one
    /// day.
    /// </summary>
    [BindProperty(SupportsGet = true)] public DateTime From { get; set; } = DeliveryService.LocalToday;
    [BindProperty(SupportsGet = true)] public DateTime To { get; set; } = DeliveryService.LocalToday;
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public int PageNumber { get; set; } = 1;
    public int TotalSales { get; private set; }
    /// <summary>
    /// At least 1, so an empty result still has a page: 41 sales give ceil(41/20) = 3 pages, and 0
    /// sales give 1.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalSales / (double)PageSize));
    public bool Restaurant => tenant.IsRestaurant;
    public bool Admin => User.IsInRole("Administrador");
    public List<Sale> Sales { get; private set; } = [];
    public List<SalePayment> Payments { get; private set; } = [];
    public List<RestaurantOrder> Orders { get; private set; } = [];
    public List<OrderCancellation> Requests { get; private set; } = [];
    public List<StationClose> Closes { get; private set; } = [];
    public long Tips { get; private set; }
    public int MixedCount { get; private set; }
    public List<TipDay> TipDays { get; private set; } = [];
    public List<TipSettlement> TipSettlements { get; private set; } = [];
    public List<EmployeeProfile> Employees { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync()
    {
        if (!Restaurant) return NotFound();
        // The result is discarded and the call serves as a range check; an invalid range resets
        // both ends to today and shows the error.
        try { TipPayments.Period(From, To); }
        catch (CheckoutException exception) { TempData["ToastError"] = exception.Message; From = To = DeliveryService.LocalToday; }
        // The end is the start of the day after To, so the exclusive upper bound still includes
        // all of the last day.
        var start = DeliveryService.ToUtc(From.Date); var end = DeliveryService.ToUtc(To.Date.AddDays(1));
        var sales = db.Sales.AsNoTracking().Where(s => s.CreatedUtc >= start && s.CreatedUtc < end);
        // Counted before the search filter, so it covers every sale in the range.
        MixedCount = await sales.CountAsync(s => s.PaymentMethod == "Mixto");
        var search = (Search ?? "").Trim();
        // A numeric search matches only the sale id; any other text matches the customer name or
        // payment method.
        if (search.Length > 0)
            sales = int.TryParse(search, out var number) ? sales.Where(s => s.Id == number)
                : sales.Where(s => (s.CustomerName ?? "").Contains(search) || s.PaymentMethod.Contains(search));
        TotalSales = await sales.CountAsync();
        // Clamped after counting, so a page number past the end shows the last page instead of an
        // empty list.
        PageNumber = Math.Clamp(PageNumber, 1, TotalPages);
        Sales = await sales.OrderByDescending(s => s.CreatedUtc).Skip((PageNumber - 1) * PageSize).Take(PageSize).ToListAsync();
        var saleIds = Sales.Select(s => s.Id).ToList();
        // Payments are loaded only for the sales on the current page.
        Payments = await db.SalePayments.AsNoTracking().Where(p => saleIds.Contains(p.SaleId)).ToListAsync();
        // Active orders and pending requests ignore the date range.
        Orders = await db.RestaurantOrders.AsNoTracking().Include(o => o.Lines)
            .Where(o => DiningRoom.ActiveStates.Contains(o.Status)).OrderBy(o => o.CreatedUtc).ToListAsync();
        Requests = await db.OrderCancellations.AsNoTracking().Where(r => r.Status == "Pendiente").ToListAsync();
        // Overlap test: a close counts if it starts before the range ends and ends after it
        // starts.
        Closes = await db.StationCloses.AsNoTracking().Where(c => c.FromUtc < end && c.ToUtc > start).OrderByDescending(c => c.ToUtc).ToListAsync();
        TipDays = await TipPayments.DaysAsync(db, From, To);
        // The days cover the same period, so their tips add up to the period's.
        Tips = TipDays.Sum(d => d.Collected);
        // Settlements are filtered by the local From and To dates, not by the UTC bounds.
        TipSettlements = await db.TipSettlements.AsNoTracking().Include(t => t.Shares)
            .Where(t => t.Day >= From.Date && t.Day <= To.Date).OrderByDescending(t => t.Day).ToListAsync();
        Employees = await db.EmployeeProfiles.AsNoTracking().Where(e => e.Active).OrderBy(e => e.FullName).ToListAsync();
        return Page();
    }

    /// <summary>
    /// Shared POST wrapper. On a domain or database-update error it clears the change tracker, so
    /// entities changed by the failed work are not left pending in the context, and it shows the
    /// error as a toast.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task> work, string message, bool admin = false)
    {
        if (!Restaurant) return NotFound();
        if (admin && !Admin) return Forbid();
        // Invalid binding stops before the work and redirects without the range, so the page
        // reopens on today.
        if (!ModelState.IsValid) { TempData["ToastError"] = "Revisa los datos del formulario."; return RedirectToPage(); }
        try { await work(); TempData["ToastSuccess"] = message; }
        catch (CheckoutException exception) { db.ChangeTracker.Clear(); TempData["ToastError"] = exception.Message; }
        catch (DbUpdateException)
        { db.ChangeTracker.Clear(); TempData["ToastError"] = "La comanda o el cierre cambió. Actualiza y vuelve a intentarlo."; }
        // Keeps the chosen range in the query string as yyyy-MM-dd, so the reload shows the same
        // period.
        return RedirectToPage(new { From = From.ToString("yyyy-MM-dd"), To = To.ToString("yyyy-MM-dd") });
    }

    /// <summary>
    /// No role check here; resolving requests, closing stations and settling tips pass admin and
    /// require Administrador.
    /// </summary>
    public Task<IActionResult> OnPostRequestAsync(Guid requestId, Guid orderId, Guid version, string reason) =>
        Run(() => Operations.RequestCancellationAsync(db, requestId, orderId, version, reason, User.Identity?.Name ?? ""),
            "Solicitud enviada. La comanda sigue activa hasta que sea autorizada.");

    public Task<IActionResult> OnPostResolveAsync(Guid id, Guid version, bool approve) =>
        Run(() => Operations.ResolveCancellationAsync(db, id, version, approve, User.Identity?.Name ?? ""),
            "Solicitud resuelta y registrada.", true);

    /// <summary>
    /// The close covers the page's bound From and To range.
    /// </summary>
    public Task<IActionResult> OnPostCloseAsync(Guid requestId, string station, string note) =>
        Run(() => Operations.CloseStationAsync(db, requestId, station, From, To, note, User.Identity?.Name ?? ""),
            "Cierre de producción registrado por estación.", true);

    /// <summary>Pays out one day's pending tips among the chosen employees.</summary>
    public Task<IActionResult> OnPostTipsAsync(Guid requestId, DateTime day, long expected, string distribution, List<TipRecipient> recipients, string method, string note) =>
        Run(() => TipPayments.SettleAsync(db, requestId, day, expected, distribution, recipients, method, note, User.Identity?.Name ?? ""),
            "Propinas liquidadas. Imprime el comprobante desde la lista de liquidaciones.", true);
}
