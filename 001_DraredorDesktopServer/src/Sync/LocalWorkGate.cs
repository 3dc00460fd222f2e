namespace Draredor.Desktop.Server.Sync;

/// <summary>Exclusión compartida entre sincronización y operaciones locales.</summary>
public sealed class LocalWorkGate : IDisposable
{
    /// <summary>
    /// Capacity one: only one holder at a time.
    /// </summary>
    public SemaphoreSlim Semaphore { get; } = new(1, 1);
    public volatile string? PauseReason;

    public void Dispose() => Semaphore.Dispose();
}
