/*
 * Records for pending change counts and conflicts, each grouped by area.
 */
namespace Draredor.Desktop.Server.Sync;

public sealed record PendingArea(string Area, int Count);
public sealed record CenterConflict(string Area, string Reason);
