namespace SistemaPos.Web.Pages.Nomina;

public sealed partial class IndexModel
{
    /// <summary>
    /// Fills WashPayroll with each washer's washes for the period. The car-wash payroll is still to
    /// come, so for now no washer has wash pay and everyone is paid hours times rate.
    /// </summary>
    private Task LoadWashPayrollAsync(DateTime start, DateTime end) => Task.CompletedTask;
}
