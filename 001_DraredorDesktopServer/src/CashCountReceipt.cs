/*
 * Summary of a closed cash count, with amounts held as whole long values.
 */
using SistemaPos.Web.Domain;

namespace Draredor.Desktop.Server;

public sealed record CashCountReceipt(
    Guid Shift, int Operator, long Expected, long Counted,
    long Difference, string Mode, Dictionary<string, int> Pieces,
    string Note, DateTimeOffset Closed);
