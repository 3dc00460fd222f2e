/*
 * Immutable preorder ticket line holding a name, quantity and total in cents.
 */
namespace SistemaPos.Web.Mobile;
public sealed record PreorderTicketLine(string Name, int Quantity, long TotalCents);
