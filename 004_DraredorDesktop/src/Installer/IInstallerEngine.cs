namespace Draredor.Desktop.Installer;

// The installer's start, which creates InstallerEngine, comes with the updates issue.
internal interface IInstallerEngine
{
    Task<string> InstallAsync(IProgress<InstallProgress> progress);
    void Launch(string directory);
}
