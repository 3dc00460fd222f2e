namespace Draredor.Desktop.Usb;

// The removable drives that the shell offers a backup copy to. Reading them (UsbVolumes.Read)
// comes with the shell devices issue; until then it refuses.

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
    public static List<UsbVolume> Read() =>
        throw new NotSupportedException("La lectura de memorias USB todavía no está disponible en esta versión.");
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
