namespace SistemaPos.Web.Services;

/// <summary>Compra: una línea de la orden (producto, cantidad, costo unitario).</summary>
public sealed record OrderItem(int ProductId, int Quantity, decimal UnitCost);

/// <summary>Recepción: una línea de la orden y la cantidad recibida de ella.</summary>
public sealed record ReceiptItem(int LineId, int Quantity);
