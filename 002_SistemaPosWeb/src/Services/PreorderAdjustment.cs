namespace SistemaPos.Web.Services;

/// <summary>Corrección de una línea del pedido.</summary>
public sealed record PreorderAdjustment(int LineId, int Quantity, long UnitPriceCents, string Reason);
