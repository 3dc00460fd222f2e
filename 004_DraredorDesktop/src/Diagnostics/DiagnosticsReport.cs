namespace Draredor.Desktop.Diagnostics;

// The equipment status that the local server answers on /desktop/api/diagnostics and
// /desktop/network/diagnostics, and that the shell reads back with the Web JSON defaults.
public sealed class DiagnosticsReport
{
    public string Mode { get; set; } = "";
    public string Version { get; set; } = "";
    public bool LanEnabled { get; set; }
    public int LanPort { get; set; }
    public bool RestartRequired { get; set; }
    public int AuthorizedDevices { get; set; }
    public List<BusinessDiagnostic> Businesses { get; set; } = new();
    public BackupDiagnostic Backup { get; set; } = new();
}

public sealed class BusinessDiagnostic
{
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    public string Label { get; set; } = "";
    public int Pending { get; set; }
    public int Incoming { get; set; }
    public bool Unprepared { get; set; }
    public int Conflicts { get; set; }
    public string? Error { get; set; }
    public string LastSuccess { get; set; } = "";
}

public sealed class BackupDiagnostic
{
    public bool Automatic { get; set; }
    public string Time { get; set; } = "";
    public string? Error { get; set; }
    public string Name { get; set; } = "";
    public DateTime? CreatedUtc { get; set; }
    public long Bytes { get; set; }
}
