/*
 * Computes commission totals in cents per professional for sales created in a UTC range, with the
 * start included and the end excluded. It loads names of active barber, stylist and manicurist
 * profiles, and the service and complement catalogs. It then reads the lines of sales in the range
 * that have a professional and parses each product code to find the catalog item. The commission
 * for each line is added to that professional's total, and the totals are returned sorted by name.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Turnos;

public partial class IndexModel : PageModel
{
    public async Task<List<BarberCommission>> GetBarberCommissionsAsync(DateTime startUtc, DateTime endUtc)
    {
        // Only active profiles in these three roles get a name here, and others use the fallback
        // name at the end.
        var profiles = await _db.EmployeeProfiles.AsNoTracking()
            .Where(x => x.Active && (x.Role == "Barbero" || x.Role == "Estilista" || x.Role == "Manicurista"))
            .ToDictionaryAsync(x => x.Id, x => x.FullName);

        // Whole catalogs are loaded once so each sale line is matched in memory, not by a query
        // per line.
        var offeringDict = await _db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x => x.Id);
        var complementDict = await _db.ServiceComplements.AsNoTracking().ToDictionaryAsync(x => x.Id);

        // Cargar ventas del rango (solo con profesional asignado).
        var saleLines = await _db.Sales.AsNoTracking()
            .Join(_db.SaleLines.AsNoTracking(), sale => sale.Id, line => line.SaleId, (sale, line) => new { sale, line })
            .Where(x => x.sale.CreatedUtc >= startUtc && x.sale.CreatedUtc < endUtc && x.sale.ProfessionalId.HasValue)
            .Select(x => new { x.sale.ProfessionalId, x.line.ProductCode, x.line.Quantity, x.line.UnitPriceCents })
            .ToListAsync();

        // Calcular comisiones por barbero matchando el ProductCode con ServiceOfferings.
        // Formato de ProductCode: "SERVICIO-{offeringId}" o "COMPLEMENTO-{complementId}".
        var commMap = new Dictionary<int, long>();
        foreach (var row in saleLines)
        {
            var barberId = row.ProfessionalId!.Value;
            // Cents times units, so 2 units at 1500 gives 3000.
            var lineTotal = row.UnitPriceCents * row.Quantity;

            // Comisión del servicio
            if (row.ProductCode.StartsWith("SERVICIO-") && int.TryParse(row.ProductCode[9..], out var opId))
            {
                // An id missing from the catalog adds nothing.
                if (offeringDict.TryGetValue(opId, out var op))
                {
                    // Comisión configurada en el servicio catálogo
                    var comm = op.BarberCommission(lineTotal, row.Quantity);
                    // Only positive amounts are added, so a professional whose commissions are all
                    // zero is left out of the result.
                    if (comm > 0) commMap[barberId] = commMap.GetValueOrDefault(barberId) + comm;
                }
            }
            // Comisión del complemento
            else if (row.ProductCode.StartsWith("COMPLEMENTO-") && int.TryParse(row.ProductCode[12..], out var compId))
            {
                if (complementDict.TryGetValue(compId, out var comp))
                {
                    // Percentage values are read as hundredths of a percent, so 1500 on 3000 cents
                    // gives 3000 * 1500 / 10000 = 450, truncated by integer division. Any other
                    // mode is a fixed amount per unit.
                    var comm = comp.ProfessionalCommissionMode == "percentage"
                        ? (lineTotal * comp.ProfessionalCommissionValue / 10000L)
                        : (comp.ProfessionalCommissionValue * row.Quantity);
                    if (comm > 0) commMap[barberId] = commMap.GetValueOrDefault(barberId) + comm;
                }
            }
        }

        // An id without an active profile name is shown as "Profesional {id}".
        return commMap.Select(x => new BarberCommission(
                x.Key,
                profiles.GetValueOrDefault(x.Key, $"Profesional {x.Key}"),
                x.Value))
            .OrderBy(x => x.Name)
            .ToList();
    }
}
