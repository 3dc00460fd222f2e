/*
 * Immutable record pairing a sale line with its product and an available count.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Services;

/// <summary>
/// Equality is by value, so identical field values compare equal.
/// </summary>
public sealed record WarrantyPurchase(
    int LineId,
    int SaleId,
    string ProductName,
    string ProductCode,
    int Available,
    DateTime CreatedUtc);
