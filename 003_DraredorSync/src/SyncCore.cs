/*
 * Declares the immutable positional records that carry data for syncing, device enrollment and
 * import. Records give value equality and a generated ToString over all their members.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;

namespace Draredor.Sync;

/// <summary>
/// Changes and Known are a List and a Dictionary, so record equality compares them by reference,
/// not by their contents.
/// </summary>
public sealed record SyncRequest(
    Guid Business,
    Guid Batch,
    string Schema,
    List<RowChange> Changes,
    Dictionary<Guid, KnownVersion> Known);

public sealed record SyncResponse(Guid Batch, Dictionary<Guid, string> Accepted, List<SyncRow> Rows, Dictionary<string, string> Photos);

/// <summary>
/// The generated ToString prints every positional member, Secret included.
/// </summary>
public sealed record Enrollment(
    Guid Business,
    Guid Device,
    string Secret,
    string Schema,
    string Slug,
    SyncRow Tenant,
    SyncRow Organization,
    SyncRow Owner);

public sealed record EnrollmentResult(Guid Tenant, string WebUrl);

/// <summary>
/// Password and Secret also appear in the generated ToString output.
/// </summary>
public sealed record ImportRequest(
    Guid Business,
    Guid Device,
    string Secret,
    string Schema,
    string Slug,
    string Username,
    string Password);
