/*
 * Installs the desktop app for the current user by unpacking a zip payload into a new, uniquely
 * named version folder under Programs and reporting progress along the way. When a local database
 * already exists, it runs the newly unpacked server to take a backup first. It then installs the
 * WebView2 runtime if the probe finds none, and on Windows writes desktop and Start Menu
 * shortcuts. It records the new folder in current.txt last, so any failure before that leaves the
 * recorded version unchanged.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace Draredor.Desktop.Installer;

/// <summary>
/// Percent runs from 2 to 100; Indeterminate marks the backup and runtime steps, whose length
/// cannot be measured.
/// </summary>
internal sealed record InstallProgress(int Percent, string Message, bool Indeterminate = false);
/// <summary>
/// CurrentUser resolves to per-user folders: LocalAppData\Programs\Draredor Local, the desktop, and
/// Start Menu\Programs.
/// </summary>
internal sealed record InstallLocations(string Programs, string Desktop, string StartMenu)
{ public static InstallLocations CurrentUser => new(
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Draredor Local"),
    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs")); }

internal sealed class InstallerEngine : IInstallerEngine
{
    /// <summary>
    /// Used both by the post-extraction check and by Launch, so both look for the same file.
    /// </summary>
    public const string ExecutableName = "Draredor Escritorio.exe";
    // Outside Windows (Mono) there are no COM shortcuts and no WebView2 runtime to set up (the shell is
    // built there with the WebView2 stand-in), and extracted files get back the Unix mode of their entry.
    private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    private readonly InstallLocations locations;
    private readonly Func<Stream> payload;
    private readonly Func<bool> hasRuntime;

    /// <summary>
    /// Each null argument falls back to a default: per-user locations, the embedded "desktop.zip"
    /// resource, and a registry probe on Windows or a constant true elsewhere.
    /// </summary>
    public InstallerEngine(InstallLocations? locations = null, Func<Stream>? payload = null, Func<bool>? hasRuntime = null)
    {
        this.locations = locations ?? InstallLocations.CurrentUser;
        this.payload = payload ?? (() => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("desktop.zip")
            ?? throw new InvalidOperationException("El paquete de instalación está incompleto. Descarga nuevamente el instalador de Draredor."));
        this.hasRuntime = hasRuntime ?? (OnWindows ? HasWebViewRuntime : () => true);
    }

    /// <summary>
    /// Runs the whole install on a thread-pool task and returns the version folder, which callers
    /// pass to Launch.
    /// </summary>
    public Task<string> InstallAsync(IProgress<InstallProgress> progress) => Task.Run(async () =>
    {
        // The UTC timestamp plus 8 hex characters of a GUID keeps two installs in the same second
        // from sharing a folder, and earlier version folders are left in place.
        var destination = Path.Combine(locations.Programs, "versions", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(destination);
        progress.Report(new InstallProgress(2, "Preparando tu espacio de trabajo…"));
        using (var stream = payload())
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            // Max(1, …) keeps the later division defined for an archive whose entries total zero
            // bytes.
            var total = Math.Max(1L, archive.Entries.Sum(entry => entry.Length)); long copied = 0; var last = -1;
            foreach (var entry in archive.Entries)
            {
                // Resolving the full path and requiring the destination prefix plus a separator
                // rejects entry names such as "../x" that would land outside the version folder.
                var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                if (!target.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El paquete contiene un archivo no permitido.");
                // Entries with an empty Name are directory records, so they only create the
                // folder.
                if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var source = entry.Open()) using (var output = File.Create(target))
                {
                    var buffer = new byte[81920]; int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    { output.Write(buffer, 0, count); copied += count; var percent = 3 + (int)(copied * 74 / total); if (percent != last) { last = percent; progress.Report(new InstallProgress(percent, "Instalando las herramientas de tu negocio…")); } }
                }
                // The Unix mode sits in the high 16 bits of the external attributes, and the low 9
                // bits hold the permissions, so 0x81ED0000 yields 0x1ED (755); zero is skipped,
                // leaving the default mode.
                if (!OnWindows && (entry.ExternalAttributes >> 16 & 0x1FF) is var mode and not 0) File.SetUnixFileMode(target, (UnixFileMode)mode);
            }
        }
        var executable = Path.Combine(destination, ExecutableName);
        // Both executables must exist before anything runs from the new folder or shortcuts point
        // to it.
        if (!File.Exists(executable) || !File.Exists(Path.Combine(destination, "server", "Draredor.LocalServer.exe"))) throw new InvalidDataException("El paquete de Draredor está incompleto. Descarga nuevamente el instalador.");
        // DRAREDOR_LOCAL_DATA, when set, replaces the default data folder for the backup check.
        var localData = Environment.GetEnvironmentVariable("DRAREDOR_LOCAL_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draredor", "Local");
        // A backup is taken only when the database file already exists, which is not the case on a
        // first install.
        if (File.Exists(Path.Combine(localData, "App_Data", "pos.db")))
        {
            progress.Report(new InstallProgress(79, "Guardando un respaldo antes de actualizar tu aplicación…", true));
            var backupStart = new ProcessStartInfo(Path.Combine(destination, "server", "Draredor.LocalServer.exe"))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(destination, "server") };
            backupStart.ArgumentList.Add("--backup-before-update");
            using var backup = Process.Start(backupStart) ?? throw new IOException("No se pudo iniciar el respaldo previo a la actualización.");
            // Both pipes are drained at the same time as the process is awaited, so the child
            // cannot stall on a full output buffer; a non-zero exit then aborts the install before
            // current.txt is rewritten.
            var output = backup.StandardOutput.ReadToEndAsync(); var errors = backup.StandardError.ReadToEndAsync(); await backup.WaitForExitAsync(); await output; await errors;
            if (backup.ExitCode != 0) throw new IOException("No se pudo guardar el respaldo. Cierra Draredor y vuelve a intentar; la versión anterior se conserva.");
        }
        progress.Report(new InstallProgress(80, "Comprobando que todo esté listo…"));
        if (!hasRuntime())
        {
            progress.Report(new InstallProgress(82, "Preparando el entorno de Draredor. Este paso puede tardar unos minutos…", true));
            var setup = Path.Combine(destination, "MicrosoftEdgeWebview2Setup.exe"); if (!File.Exists(setup)) throw new IOException("Falta un componente de Microsoft. Descarga nuevamente el instalador y vuelve a intentar.");
            var setupStart = new ProcessStartInfo(setup) { UseShellExecute = false, CreateNoWindow = true }; setupStart.ArgumentList.Add("/silent"); setupStart.ArgumentList.Add("/install");
            // Waits up to 300000 ms, five minutes, for the bundled setup, then asks the probe
            // again, because the exit alone does not show that the runtime is present.
            using var runtime = Process.Start(setupStart); if (!runtime!.WaitForExit(300000)) throw new IOException("Microsoft está terminando de preparar un componente. Espera un momento y vuelve a intentar.");
            if (!hasRuntime()) throw new IOException("No se pudo preparar el componente de Microsoft. Conecta el equipo a internet y vuelve a intentar.");
        }
        progress.Report(new InstallProgress(94, "Creando tus accesos a Draredor…"));
        if (OnWindows)
        {
            // Shortcuts are written through the WScript.Shell COM object using late binding.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            Directory.CreateDirectory(locations.Desktop);
            ReplaceShortcut(shell, Path.Combine(locations.Desktop, "Draredor Local.lnk"), Path.Combine(locations.Desktop, "Draredor Escritorio.lnk"), executable, destination);
            var startMenuFolder = Path.Combine(locations.StartMenu, "Draredor Escritorio"); Directory.CreateDirectory(startMenuFolder);
            ReplaceShortcut(shell, Path.Combine(locations.StartMenu, "Draredor Local", "Draredor Local.lnk"), Path.Combine(startMenuFolder, "Draredor Escritorio.lnk"), executable, destination);
        }
        // Written only after every step above has succeeded.
        File.WriteAllText(Path.Combine(locations.Programs, "current.txt"), destination);
        progress.Report(new InstallProgress(100, "Tu espacio de trabajo está listo."));
        return destination;
    });

    /// <summary>
    /// Starts the executable inside the given version folder, with that folder as its working
    /// directory.
    /// </summary>
    public void Launch(string directory) => Process.Start(new ProcessStartInfo(Path.Combine(directory, ExecutableName)) { UseShellExecute = false, WorkingDirectory = directory });

    /// <summary>
    /// An old shortcut under the previous name is moved onto the new name, overwriting any file
    /// there; its target, working folder and icon are then set again.
    /// </summary>
    private static void ReplaceShortcut(dynamic shell, string previous, string current, string executable, string directory)
    {
        if (File.Exists(previous)) File.Move(previous, current, true);
        // ",0" selects the first icon inside the executable.
        dynamic link = shell.CreateShortcut(current); link.TargetPath = executable; link.WorkingDirectory = directory; link.IconLocation = executable + ",0";
        link.Description = "Draredor · Versión de escritorio"; link.Save();
    }

    private static bool HasWebViewRuntime()
    {
        string[] keys = [@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"];
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
            { using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view); foreach (var sub in keys) { using var client = root.OpenSubKey(sub); if (Version.TryParse(client?.GetValue("pv") as string, out var version) && version > new Version(0, 0, 0, 0)) return true; } }
        return false;
    }
}
