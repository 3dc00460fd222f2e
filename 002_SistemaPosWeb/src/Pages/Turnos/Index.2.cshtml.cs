using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SistemaPos.Web.Pages.Turnos;

public partial class IndexModel : PageModel
{
    public sealed partial record BarberCommission;
    /// <summary>
    /// Per-washer totals, with the billed amount kept as whole cents in a long.
    /// </summary>
    public sealed record WashWasherSummary(string Name, int Orders, long BilledCents);
}
