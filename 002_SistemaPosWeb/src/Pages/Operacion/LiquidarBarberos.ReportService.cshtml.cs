/*
 * Shows, for one day, each barber's commission next to what the cash register has already paid
 * them, and lets a user settle one barber. The GET handler picks the date, reads two settings,
 * turns the category list into a scope and builds one row per operator from the report. The POST
 * handler rebuilds those rows first, checks that the chosen operator is among them, then registers
 * a cost payment and redirects.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Security;
using SistemaPos.Web.Services;
namespace SistemaPos.Web.Pages.Operacion;

[RequireRole(AppPermissions.Operations)]
public partial class LiquidarBarberosModel(IBarberReportService barbers, IConfiguracionService settings, ICajaService cash, ITimeProvider time) : PageModel
{
    public sealed record Row(int OperatorId, string Name, long CommissionCents, long SettledCents, string? DefaultPaymentMethod)
    {
        /// <summary>
        /// Counts as settled only on an exact match, so paying more than the commission also reads
        /// as unsettled.
        /// </summary>
        public bool IsSettled => CommissionCents == SettledCents;
    }

    [BindProperty, Required] public DateOnly Dia { get; set; }
    [BindProperty] public int OperatorId { get; set; }
    [BindProperty, Range(0, 1000000)] public decimal? AjusteManual { get; set; }
    [BindProperty, Required] public string MedioPago { get; set; } = "Cash";
    public List<Row> Rows { get; private set; } = [];
    public async Task OnGetAsync(DateOnly? dia, CancellationToken ct)
    {
        Dia = dia ?? time.Today;
        if (!ModelState.IsValid) return;
        var token = await settings.GetAsync(SettingKeys.BarberCommissionWebhookToken, ct);
        var barberos = await settings.GetAsync(SettingKeys.BarberCashCategories, ct);
        var scope = BarberCashLinking.ResolveScope(BarberCashLinking.ParseIds(barberos));
        var report = await barbers.GetLiquidationReportAsync(Dia, token, scope, ct);
        // Payments are summed as absolute values, so entries of -1500 and -500 count as 2000
        // settled cents whatever their sign.
        Rows = report.Operators.Select(row => new Row(row.OperatorId, row.OperatorName,
            row.Sales.Sum(sale => sale.OperatorCommissionCents), row.Payments.Where(payment => payment.EntryType == CashEntryType.LaborCostPayment)
                .Sum(payment => Math.Abs(payment.AmountCents)), row.DefaultPaymentMethod)).ToList();
    }
    private async Task<LiquidarBarberosModel?> CurrentAsync(DateOnly date, CancellationToken ct)
    {
        // Rows are rebuilt from the report, so a POST is checked against current data rather than
        // what the page last showed.
        await OnGetAsync(date, ct);
        return ModelState.IsValid ? this : null;
    }
    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var current = await CurrentAsync(Dia, ct);
        var operatorId = OperatorId;
        if (!ModelState.IsValid || current is null || !current.Rows.Any(row => row.OperatorId == operatorId))
            return Unprocessable(ModelState);
        try
        {
            // Converts to cents and rounds halves up: 12.345 becomes 1234.5, then 1235; no
            // adjustment passes null.
            var amount = AjusteManual.HasValue ? (long?)Math.Round((decimal)AjusteManual.Value * 100M, MidpointRounding.AwayFromZero) : null;
            await cash.RegisterCostPaymentAsync(new(Dia, 0, operatorId, Medio(MedioPago), amount), Actor(), ct);
            WebPosMetrics.BarberCommissionSettlements.Add(1);
            TempData["Status"] = "Barbero liquidado y salida registrada en caja.";
            return RedirectToPage("Liquidaciones");
        }
        catch (Exception ex)
        {
            // Only argument and invalid-operation messages reach the user; any other error shows a
            // generic text.
            ModelState.AddModelError(string.Empty, ex is ArgumentException or InvalidOperationException ? ex.Message : "No se pudo liquidar al barbero.");
            // Reloads the rows so the page can render its table again next to the error.
            await CurrentAsync(Dia, ct);
            return Unprocessable(ModelState);
        }
    }
}
