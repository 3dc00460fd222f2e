using System.Globalization;

namespace SistemaPos.Web.Services;

// Presentation helpers shared across pages.
public static class Display
{
    // Colombian peso: grouping dot, decimals only when present.
    public static string Money(long cents) =>
        "$ " + (cents / 100m).ToString("#,##0.##", CultureInfo.GetCultureInfo("es-CO"));

    /// <summary>
    /// Any Kind is treated as UTC, since ConvertTimeFromUtc rejects a Local value. For example,
    /// 15:30 UTC is shown as 10:30, because Bogotá is UTC−5 with no daylight saving.
    /// </summary>
    public static string LocalDate(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc),
                TimeZoneInfo.FindSystemTimeZoneById("America/Bogota"))
            .ToString("dd/MM/yyyy HH:mm");
}
