/*
 * Summarizes sales, expenses and low stock for today, this week or this month. GET and POST run
 * the same load, which turns the period into a UTC range from a local start date up to the next
 * local day, then queries the three tables and packs the results into one record for the view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

[Authorize(Roles = "Administrador")]
public sealed class ReportesModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public string Period { get; set; } = "daily";
    public DateTime From { get; private set; }
    public DateTime To { get; private set; }
    public ReportSummary Summary { get; private set; } = null!;
    public async Task OnGetAsync() => await LoadAsync();
    public async Task<IActionResult> OnPostAsync()
    {
        await LoadAsync();
        return Page();
    }
    private async Task LoadAsync()
    {
        var localToday = DeliveryService.LocalToday;
        var start = Period switch
        {
            "weekly" => localToday.AddDays(-(int)localToday.DayOfWeek + 1),
            "monthly" => new DateTime(localToday.Year, localToday.Month, 1),
            _ => localToday
        };
        // Weekly starts on Monday; on a Sunday DayOfWeek is 0, so the offset is +1 and lands on
        // tomorrow, which this check moves back seven days.
        if (start > localToday) start = start.AddDays(-7);
        From = DeliveryService.ToUtc(start);
        // The exclusive upper bound is the next local day, so all of today counts.
        To = DeliveryService.ToUtc(localToday.AddDays(1));
        // Los reportes financieros excluyen ventas con devoluciones y créditos anulados.
        var sales = await db.Sales.AsNoTracking()
            .Where(x => x.CreatedUtc >= From && x.CreatedUtc < To
                && x.ReturnedCents == 0
                && x.CreditStatus != "Anulada")
            .Select(x => x.TotalCents).ToListAsync();
        var expenses = await db.Expenses.AsNoTracking()
            .Where(x => x.CreatedUtc >= From && x.CreatedUtc < To)
            .Select(x => x.AmountCents).ToListAsync();
        var lowStock = await db.Products.AsNoTracking()
            .CountAsync(x => x.Active && x.TrackStock && x.Stock <= 5);
        // Max throws on an empty list, so no sales give a highest sale of 0.
        Summary = new ReportSummary(sales.Count, sales.Sum(), sales.Count == 0 ? 0 : sales.Max(), expenses.Sum(), lowStock);
    }
    public sealed record ReportSummary(int SalesCount, long SalesTotalCents, long HighestSaleCents, long ExpensesCents, int LowStockCount);
}
