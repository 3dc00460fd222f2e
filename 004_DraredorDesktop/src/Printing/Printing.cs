namespace Draredor.Desktop.Printing;

// The printer choice of the diagnostics window. It comes with the shell devices issue, which
// joins it with Preferences/printing.json (ChooseReceiptPrinter); until then these refuse.

internal sealed class AppSettings
{
    public string? Printer { get; set; }
    public static AppSettings Load() => throw PrintingPending.Refusal();
    public void Save() => throw PrintingPending.Refusal();
}

internal static class PrinterSelectorDialog
{
    public static Form Create(AppSettings settings, Func<IEnumerable<string>> printers) => throw PrintingPending.Refusal();
}

internal static class NativeReceiptPrinter
{
    public static IEnumerable<string> InstalledPrinters() => throw PrintingPending.Refusal();
    public static void OpenPrintQueue(string? printer) => throw PrintingPending.Refusal();
}

internal static class ReceiptTest
{
    public static bool Checking(string printer) => false;
}

internal static class PrinterSetupStatus
{
    public static void Clear() { }
}

internal static class PrintingPending
{
    public static NotSupportedException Refusal() => new("La configuración de impresoras todavía no está disponible en esta versión.");
}
