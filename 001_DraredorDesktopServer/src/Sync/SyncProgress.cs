namespace Draredor.Desktop.Server.Sync;

/// <summary>Estado visible de sincronización.</summary>
public sealed record SyncProgress(string Phase, string Message, int Pending = 0, string? Error = null,
    string? LastSuccess = null, string? Next = null, string? WebUrl = null, string? Mode = null);
