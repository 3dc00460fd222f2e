/*
 * Immutable record of one preorder payment or refund movement, with the amount held as integer
 * cents.
 */
namespace SistemaPos.Web.Services;

public sealed record PreorderDayMovement(
    string Key, int OrderId, string Customer, string Method, long AmountCents,
    bool Cash, bool Refund, DateTime CreatedUtc, Guid? SettlementId,
    int? PaymentId = null, Guid? RefundId = null);
