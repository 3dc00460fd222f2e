/*
 * Carries import status: busy flag, message, completion, optional slug and login token.
 */
namespace Draredor.Desktop.Server.Sync;

public sealed record ImportProgress(bool Busy, string Message, string? Slug = null, bool Completed = false, string? LoginToken = null);
