/*
 * Data shapes for syncing: an import result pairs identifiers with a SyncResponse, conflicts
 * travel in a reply or an exception, and ReplicaState stores per-row maps keyed by Guid plus
 * string metadata.
 */
namespace Draredor.Sync;
public sealed record ImportResult(Guid Business, string Schema, string WebUrl, Guid Owner, SyncResponse Data);
public sealed record SyncConflict(Guid Row, string Entity, string Reason);
public sealed record ConflictReply(string Message, System.Collections.Generic.List<SyncConflict> Conflicts, SyncResponse Remote);
/// <summary>
/// Conflicts returns the list given to the constructor, and the message text stays the same
/// whatever that list holds.
/// </summary>
public sealed class SyncConflictException(System.Collections.Generic.List<SyncConflict> conflicts) : System.Exception("Hay cambios simultáneos que requieren revisión.") { public System.Collections.Generic.List<SyncConflict> Conflicts { get; } = conflicts; }
/// <summary>
/// Baseline is nullable, so a map can exist before any row is recorded for it.
/// </summary>
public sealed class ReplicaMap { public string Entity { get; set; } = ""; public string Key { get; set; } = ""; public SyncRow? Baseline { get; set; } }
public sealed class ReplicaState { public System.Guid Tenant { get; set; } public System.Guid Organization { get; set; } public System.Collections.Generic.Dictionary<System.Guid, ReplicaMap> Maps { get; set; } = new(); public System.Collections.Generic.Dictionary<string, string> Meta { get; set; } = new(); }
