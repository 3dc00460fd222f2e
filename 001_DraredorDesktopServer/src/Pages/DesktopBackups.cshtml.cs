/*
 * Serves the backups page. It shows the saved backup schedule and the backup files on disk, saves
 * schedule changes, creates a manual backup and downloads a copy. Load reads the schedule through
 * BackupSchedules and scans files.Backups, and both handlers that render the page call it first.
 * Each save or create post stores a message in the Notice TempData property and redirects, so the
 * following GET shows the message and a freshly loaded list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Draredor.Desktop.Server.Pages;

public sealed class DesktopBackupsModel : PageModel
{
    private readonly LocalFiles files;
    private readonly BackupService backups;
    public DesktopBackupsModel(LocalFiles files, BackupService backups)
    {
        this.files = files; this.backups = backups;
        Enabled = true; Time = "22:00"; KeepDaily = 14;
        Schedule = new BackupSchedule();
        Copies = [];
    }
    [BindProperty] public bool Enabled { get; set; }
    [BindProperty] public string Time { get; set; }
    [BindProperty] public int KeepDaily { get; set; }
    public BackupSchedule Schedule { get; private set; }
    public List<BackupCopy> Copies { get; private set; }
    [TempData] public string Notice { get; set; }

    /// <summary>
    /// With settings false, the posted form values are kept while Schedule and Copies are
    /// refreshed, so a rejected save re-renders what the user typed.
    /// </summary>
    private void Load(bool settings = true)
    {
        Schedule = BackupSchedules.Read(files);
        if (settings)
        {
            Enabled = Schedule.Enabled;
            Time = Schedule.Time;
            KeepDaily = Schedule.KeepDaily;
        }
        // When the folder is missing, Copies keeps the empty list from the constructor. Otherwise
        // only Draredor-* files ending in .draredor or .zip are listed, newest write time first.
        if (Directory.Exists(files.Backups))
            Copies = Directory.EnumerateFiles(files.Backups, "Draredor-*")
                .Where(path => path.EndsWith(".draredor", StringComparison.OrdinalIgnoreCase) ||
                               path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .Select(ReadCopy).OfType<BackupCopy>()
                .OrderByDescending(copy => copy.CreatedUtc).ToList();
    }
    /// <summary>
    /// Kind follows the name prefix, so Draredor-Diario-x.zip becomes Diario. A file that throws
    /// IOException yields null, which OfType drops from the list.
    /// </summary>
    private static BackupCopy ReadCopy(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return new BackupCopy(info.Name, info.LastWriteTimeUtc, info.Length,
                info.Name.StartsWith("Draredor-Diario-", StringComparison.Ordinal) ? "Diario" :
                info.Name.StartsWith("Draredor-AntesDeActualizar-", StringComparison.Ordinal) ? "Antes de actualizar" : "Manual");
        }
        catch (IOException) { return null; }
    }
    public void OnGet() => Load();
    public IActionResult OnPostSave()
    {
        Load(settings: false);
        // Time must be in two-digit 24-hour form, so "22:00" passes and "9:00" fails.
        if (!TimeOnly.TryParseExact(Time, "HH:mm", out _) || KeepDaily is < 1 or > 90)
            ModelState.AddModelError("", "Revisa la hora y el número de respaldos (entre 1 y 90).");
        if (!ModelState.IsValid) return Page();
        Schedule.Enabled = Enabled; Schedule.Time = Time; Schedule.KeepDaily = KeepDaily;
        Schedule.Error = null;
        BackupSchedules.Save(files, Schedule);
        Notice = "Preferencias de respaldo guardadas.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostCreateAsync()
    {
        // Only IOException is turned into a notice; other failures propagate.
        try { await backups.CreateAsync(BackupKind.Manual, null); Notice = "Tu respaldo está listo. Puedes recuperarlo o descargarlo en la lista."; }
        catch (IOException) { Notice = "No se pudo guardar el respaldo. Revisa el espacio disponible y vuelve a intentar."; }
        return RedirectToPage();
    }
    public IActionResult OnGetDownload(string name)
    {
        // Only a bare file name with the Draredor- prefix and the .draredor extension is served, so
        // .zip copies are listed but not downloadable.
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name ||
            !name.StartsWith("Draredor-", StringComparison.Ordinal) ||
            !name.EndsWith(".draredor", StringComparison.OrdinalIgnoreCase))
            return NotFound();
        // The trailing separator makes the prefix check reject sibling folders, such as a Backups2
        // next to Backups.
        var directory = Path.GetFullPath(files.Backups) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(directory, name));
        return path.StartsWith(directory, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(path)
            ? new PhysicalFileResult(path, "application/octet-stream") { FileDownloadName = name }
            : NotFound();
    }
}
