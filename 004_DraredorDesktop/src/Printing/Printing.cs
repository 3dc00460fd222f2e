using System.Diagnostics;
using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draredor.Desktop.Printing;

/// <summary>
/// The receipt printer of this equipment: the same Preferences/printing.json ({Name, Paper}) that
/// ChooseReceiptPrinter writes and the receipt print reads, in the main data folder.
/// </summary>
internal sealed class AppSettings
{
    private static string FileName => Path.Combine(LocalProcess.MainRoot, "Preferences", "printing.json");

    [JsonPropertyName("Name")]
    public string Printer { get; set; } = "";
    public string Paper { get; set; } = "80";

    public static AppSettings Load()
    {
        try { return File.Exists(FileName) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FileName)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
        File.WriteAllText(FileName + ".tmp", JsonSerializer.Serialize(this));
        File.Move(FileName + ".tmp", FileName, true);
    }
}

internal static class PrinterSelectorDialog
{
    /// <summary>A list of the printers; on OK, Tag holds the chosen name.</summary>
    public static Form Create(AppSettings settings, Func<IEnumerable<string>> printers)
    {
        var dialog = new Form
        {
            Text = "Draredor · Elegir impresora", ClientSize = new Size(460, 320), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10F)
        };
        var list = new ListBox { Dock = DockStyle.Fill };
        list.Items.AddRange(printers().Cast<object>().ToArray());
        list.SelectedItem = list.Items.Contains(settings.Printer) ? settings.Printer : null;
        var accept = new Button { Text = "Usar esta impresora", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
        accept.Click += (_, _) => dialog.Tag = list.SelectedItem as string;
        dialog.Controls.Add(list);
        dialog.Controls.Add(accept);
        dialog.AcceptButton = accept;
        return dialog;
    }
}

internal static class NativeReceiptPrinter
{
    public static IEnumerable<string> InstalledPrinters() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    /// <summary>The printer's queue: Windows' window, or the CUPS page of the queue elsewhere.</summary>
    public static void OpenPrintQueue(string? printer)
    {
        if (string.IsNullOrEmpty(printer)) return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rundll32.exe")) { UseShellExecute = true, ArgumentList = { "printui.dll,PrintUIEntry", "/o", "/n", printer } });
        else
            Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { "http://localhost:631/printers/" + Uri.EscapeDataString(printer) } });
    }
}

// No receipt test nor printer setup status is kept anywhere: nothing runs a test print.
internal static class ReceiptTest
{
    public static bool Checking(string printer) => false;
}

internal static class PrinterSetupStatus
{
    public static void Clear() { }
}
