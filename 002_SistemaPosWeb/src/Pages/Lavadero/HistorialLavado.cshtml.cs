/*
 * Nested history records roll up from visits to vehicles to customers, with counts and cent totals
 * recomputed by summing the lists on every read.
 */
using System.Linq;

namespace SistemaPos.Web.Pages.Lavadero;

public sealed record CustomerHistoryRow(int Id, string Name, string? Document, string? Phone, List<VehicleHistoryRow> Vehicles)
{
    public int Visits => Vehicles.Sum(x => x.Visits.Count);
    public long TotalCents => Vehicles.Sum(x => x.TotalCents);
}
public sealed record VehicleHistoryRow(string Plate, string VehicleType, string BrandModel, string? Color, string CustomerName, string? CustomerDocument, List<VehicleVisitRow> Visits)
{
    /// <summary>
    /// Casting to DateTime? makes an empty visit list give null instead of DateTime.MinValue.
    /// </summary>
    public DateTime? LastVisit => Visits.OrderByDescending(x => x.CreatedUtc).Select(x => (DateTime?)x.CreatedUtc).FirstOrDefault();
    public long TotalCents => Visits.Sum(x => x.TotalCents);
}
public sealed record VehicleVisitRow(Guid OrderId, DateTime CreatedUtc, string Status, List<string> Services, long TotalCents);
