namespace Draredor.Desktop.Installer;

// What the installer's start (installer/Program.cs) runs: the install with its progress, then the new version.
internal interface IInstallerEngine
{
    Task<string> InstallAsync(IProgress<InstallProgress> progress);
    void Launch(string directory);
}
