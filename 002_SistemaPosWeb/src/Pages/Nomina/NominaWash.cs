using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Pages.Nomina;

public sealed partial class IndexModel
{
    /// <summary>
    /// Fills WashPayroll with each washer's washes for the period: car-wash orders charged at the
    /// POS (closed from start to before end), grouped by the washer kept as the order's operator,
    /// as the shift's wash summary groups them. On each billed service line the washer earns the
    /// commission of its service offering (code "SERVICIO-{id}"), a percentage in hundredths or a
    /// value per unit, and the business keeps the rest; lines without an offering earn nothing.
    /// </summary>
    private async Task LoadWashPayrollAsync(DateTime start, DateTime end)
    {
        var orders = await db.RestaurantOrders.AsNoTracking().Where(x => x.Note.StartsWith("VEHICULO|") && x.Status == "Cerrada" && x.ClosedUtc >= start && x.ClosedUtc < end).Select(x => new { x.Note, x.OperatorName }).ToListAsync();
        var requests = orders.Select(x => Marker(x.Note, "VentaSolicitud")).Where(x => Guid.TryParse(x, out _)).Select(Guid.Parse).ToList();
        if (requests.Count == 0) return;
        var lines = (await db.Sales.AsNoTracking().Where(x => requests.Contains(x.RequestId))
            .Join(db.SaleLines.AsNoTracking(), sale => sale.Id, line => line.SaleId, (sale, line) => new { sale.RequestId, line.ProductCode, line.Quantity, line.UnitPriceCents })
            .ToListAsync()).ToLookup(x => x.RequestId);
        var offerings = await db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x => x.Id);
        foreach (var washer in orders.GroupBy(x => string.IsNullOrWhiteSpace(x.OperatorName) ? "Sin lavador" : x.OperatorName, StringComparer.OrdinalIgnoreCase))
        {
            var billed = washer.Select(x => Guid.TryParse(Marker(x.Note, "VentaSolicitud"), out var id) ? lines[id].ToList() : []).Where(x => x.Count > 0).ToList();
            long washerCents = 0, businessCents = 0;
            foreach (var line in billed.SelectMany(x => x))
            {
                var total = line.UnitPriceCents * line.Quantity;
                var commission = line.ProductCode.StartsWith("SERVICIO-") && int.TryParse(line.ProductCode[9..], out var code) && offerings.TryGetValue(code, out var offering)
                    ? offering.BarberCommission(total, line.Quantity)
                    : 0L;
                washerCents += commission;
                businessCents += Math.Max(0L, total - commission);
            }
            WashPayroll[washer.Key] = new WashPayrollValue(billed.Count, washerCents, businessCents);
        }
    }
}
