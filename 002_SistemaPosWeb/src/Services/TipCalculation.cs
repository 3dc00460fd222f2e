/*
 * Checks a tip mode and percentage, then computes the tip as a whole long amount. Invalid input or
 * an out-of-range result is raised as a CheckoutException.
 */
namespace SistemaPos.Web.Services;

public static class TipCalculation
{
    /// <summary>
    /// The rounding comparison rejects more than two decimals, for example 12.345. The percent is
    /// checked in every mode.
    /// </summary>
    public static bool Valid(string mode, decimal percent) =>
        (mode is "Manual" or "Porcentaje" or "Ninguna") &&
        percent >= 0 && percent <= 100 && decimal.Round(percent, 2) == percent;

    public static void Validate(string mode, decimal percent)
    {
        if (!Valid(mode, percent))
            throw new CheckoutException("Selecciona una propina válida y un porcentaje entre 0 y 100, con máximo dos decimales.");
    }

    public static long Calculate(long subtotal, string mode, decimal percent, decimal manual)
    {
        Validate(mode, percent);
        // In percentage mode, a subtotal of 15005 at 10 gives 1500.5, which rounds away from zero
        // to 1501.
        var amount = mode == "Ninguna" ? 0L : mode == "Manual" ? DeliveryService.Money(manual) :
            (long)decimal.Round(subtotal * percent / 100m, 0, MidpointRounding.AwayFromZero);
        if (amount is < 0 or > 1_000_000_000)
            throw new CheckoutException("La propina no puede superar $10.000.000.");
        return amount;
    }
}

public sealed record TipRecipient(int EmployeeId, decimal Amount);
public sealed record TipDay(DateTime Day, long Collected, long Paid, long Pending, int Sales);
