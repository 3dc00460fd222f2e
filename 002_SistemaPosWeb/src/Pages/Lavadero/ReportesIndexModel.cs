/*
 * Immutable records holding wash report data: single orders, name/quantity/value totals, and visit
 * totals per plate.
 */
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Lavadero;

/// <summary>
/// Record equality compares Lines and Prices by reference, not by their contents.
/// </summary>
public sealed record WashReportOrder(Guid Id, DateTime CreatedUtc, string Plate, string Washer, string Status, List<RestaurantOrderLine> Lines, long TotalCents, IReadOnlyDictionary<int, long> Prices);
public sealed record WashAggregateRow(string Name, int Quantity, long Value);
public sealed record WashVehicleReportRow(string Plate, int Visits, string Status, long TotalCents);
