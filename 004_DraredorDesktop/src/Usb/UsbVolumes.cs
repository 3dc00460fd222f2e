using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Draredor.Desktop.Usb;

// The removable drives that the shell offers a backup copy to.

public sealed class UsbVolume
{
    /// <summary>64 hex digits that name the volume whatever its drive letter.</summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>For example "E:\".</summary>
    public string Root { get; set; } = "";
    public string VolumePath { get; set; } = "";
    public string Format { get; set; } = "";
    public long? FreeBytes { get; set; }
    public long Available { get; set; }
    public string Display => $"{Label} ({Root})";
    public override string ToString() => Display;
}

public static class UsbVolumes
{
    private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// The removable drives that are ready. On Windows the volume path is \\?\Volume{GUID}\, which
    /// keeps its name whatever the drive letter; elsewhere (Mono) a removable drive is one that
    /// DriveInfo reports under /media or /run/media, where the desktop mounts them, and the volume
    /// path is its mount point. The Id is the SHA-256 of that name.
    /// </summary>
    public static List<UsbVolume> Read()
    {
        var volumes = new List<UsbVolume>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.RootDirectory.FullName;
            if (OnWindows ? drive.DriveType != DriveType.Removable
                : !(drive.DriveType == DriveType.Removable || root.StartsWith("/media/", StringComparison.Ordinal) || root.StartsWith("/run/media/", StringComparison.Ordinal)))
                continue;
            if (!drive.IsReady) continue;
            string path, name, label;
            if (OnWindows)
            {
                var buffer = new StringBuilder(64);
                if (!GetVolumeNameForVolumeMountPoint(root, buffer, buffer.Capacity)) continue;
                path = name = buffer.ToString();
                label = drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : "USB";
            }
            else
            {
                path = root.EndsWith("/", StringComparison.Ordinal) ? root : root + "/";
                // Mono has no volume serial: the device's label, format and size name it.
                label = Path.GetFileName(root.TrimEnd('/'));
                name = label + "|" + drive.DriveFormat + "|" + drive.TotalSize;
            }
            using var sha = SHA256.Create();
            volumes.Add(new UsbVolume
            {
                Id = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(name))), Label = label, Root = OnWindows ? root : path,
                VolumePath = path, Format = drive.DriveFormat, FreeBytes = drive.TotalFreeSpace, Available = drive.AvailableFreeSpace
            });
        }
        return volumes;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);
}

public sealed class UsbBackupSettings
{
    public List<AuthorizedUsb> Devices { get; set; } = new();
}

public sealed class AuthorizedUsb
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string AuthorizedOn { get; set; } = "";
    public DateTimeOffset? LastSuccess { get; set; }
    public string? LastFile { get; set; }
    public string Display => $"{Label} · autorizada {AuthorizedOn}";
    public override string ToString() => Display;
}
