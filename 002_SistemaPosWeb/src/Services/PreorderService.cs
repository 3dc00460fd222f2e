namespace SistemaPos.Web.Services;

/// <summary>
/// A quantity to deliver from a preorder line.
/// </summary>
public sealed record PreorderDeliveryLine(int LineId, int Quantity);

/// <summary>
/// A quantity to return on a preorder line, taken from what's already been delivered
/// (<see cref="FromDelivered"/>) or from what's still reserved, and whether it goes back
/// into stock (<see cref="Restock"/>).
/// </summary>
public sealed record PreorderReturnLine(int LineId, int Quantity, bool FromDelivered, bool Restock);
