/*
 * Builds the car wash vehicle history page for the current tenant. Registered vehicles are read
 * with raw SQL, and vehicle-tagged orders are matched to them by the plate taken from each order
 * note. Each visit is priced from its linked sale, or else from current product prices. The merged
 * rows are filtered by Search, sorted by the Table state and passed to Table.LoadInMemory, then
 * regrouped by customer. Marker is the one parser for the pipe-separated note fields.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Lavadero;

public sealed class VehiculosModel(PosDbContext db, TenantContext tenant) : PageModel
{
    private readonly PosDbContext _db = db;
    private readonly TenantContext _tenant = tenant;

    public List<VehicleHistoryRow> Vehicles { get; private set; } = [];
    public List<CustomerHistoryRow> Customers { get; private set; } = [];
    public Dictionary<string, string> CustomerPhones { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    public Services.TableState Table { get; private set; } = null!;
    /// <summary>
    /// Both totals read Vehicles, so they cover only the rows OnGetAsync assigned after filtering
    /// and Table.LoadInMemory, not every vehicle of the tenant.
    /// </summary>
    public int TotalVisits => Vehicles.Sum(x => x.Visits.Count);
    public long TotalRevenue => Vehicles.SelectMany(x => x.Visits).Sum(x => x.TotalCents);

    public async Task<IActionResult> OnGetAsync()
    {
        // Tenants that are not car washes get a 404 before any schema or data work.
        if (!_tenant.IsCarWash) return NotFound();
        Table = new Services.TableState(Request, "plate", ["plate", "customer", "vehicle", "visits", "last", "total"], false);
        // Runs before the raw query below, which reads VehiculosLavadero directly with
        // hand-written SQL.
        await LavaderoVehicleSchema.EnsureAsync(_db);
        var sqlite = _db.Database.IsSqlite();
        // The two statements differ only in the tenant column: SQLite filters on TenantId and
        // other providers on TiendaId. {0} is bound to CurrentTenantId as a parameter.
        var registeredSql = sqlite
            ? "SELECT Id, Placa AS Plate, TipoVehiculo AS VehicleType, MarcaModelo AS BrandModel, Color, NombreCliente AS CustomerName, DocumentoCliente AS CustomerDocument FROM VehiculosLavadero WHERE TenantId = {0} ORDER BY Placa"
            : "SELECT Id, Placa AS Plate, TipoVehiculo AS VehicleType, MarcaModelo AS BrandModel, Color, NombreCliente AS CustomerName, DocumentoCliente AS CustomerDocument FROM VehiculosLavadero WHERE TiendaId = {0} ORDER BY Placa";
        var registered = await _db.Database.SqlQueryRaw<LavaderoVehicleRecord>(registeredSql, _db.CurrentTenantId).ToListAsync();
        var customerPhones = await _db.Customers.AsNoTracking()
            .Where(x => x.Active)
            .ToDictionaryAsync(x => x.Document, x => x.Phone ?? "", StringComparer.OrdinalIgnoreCase);
        CustomerPhones = customerPhones;
        // Only orders whose note starts with VEHICULO| count as visits, loaded newest first, so
        // each plate's visit list keeps that order.
        var orders = await _db.RestaurantOrders.AsNoTracking()
            .Include(x => x.Lines)
            .Where(x => x.Note.StartsWith("VEHICULO|"))
            .OrderByDescending(x => x.CreatedUtc)
            .ToListAsync();
        // Sale request ids are gathered up front so the linked sales load in one query; notes
        // without a parseable id are skipped.
        var saleRequests = orders
            .Select(x => Marker(x.Note, "VentaSolicitud"))
            .Where(x => Guid.TryParse(x, out _))
            .Select(Guid.Parse)
            .ToList();
        // With no ids the sales query is skipped and an empty map is used.
        var sales = saleRequests.Count == 0
            ? new Dictionary<Guid, Sale>()
            : await _db.Sales.AsNoTracking()
                .Where(x => saleRequests.Contains(x.RequestId))
                .ToDictionaryAsync(x => x.RequestId);
        var prices = await _db.Products.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.PriceCents);
        // Plates are upper-cased, so notes that differ only in case share one visit list. An order
        // without a Placa marker groups under the empty key.
        var byPlate = orders.GroupBy(x => Marker(x.Note, "Placa").ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.Select(order =>
            {
                var saleRequest = Guid.TryParse(Marker(order.Note, "VentaSolicitud"), out var request) ? request : Guid.Empty;
                // A linked sale's total wins. Otherwise lines are priced at current product
                // prices, and lines with no product or an unknown product add 0. Example: 2 × a
                // product priced 1500 cents plus a free-text line gives 3000.
                var total = saleRequest != Guid.Empty && sales.TryGetValue(saleRequest, out var sale)
                    ? sale.TotalCents
                    : order.Lines.Sum(line => line.ProductId.HasValue && prices.TryGetValue(line.ProductId.Value, out var price) ? price * line.Quantity : 0);
                // Closed orders are shown as invoiced; other statuses pass through unchanged.
                var status = order.Status == "Cerrada" ? "Facturado" : order.Status;
                return new VehicleVisitRow(order.Id, order.CreatedUtc, status, order.Lines.Select(line => $"{line.Quantity} × {line.ProductName}").ToList(), total);
            }).ToList());
        var rows = registered.Select(vehicle => new VehicleHistoryRow(vehicle.Plate, vehicle.VehicleType,
            vehicle.BrandModel, vehicle.Color, vehicle.CustomerName, vehicle.CustomerDocument,
            byPlate.GetValueOrDefault(vehicle.Plate.ToUpperInvariant(), []))).ToList();
        // Plates seen only in orders still get a row, with blank vehicle and customer fields.
        foreach (var group in byPlate.Where(x => rows.All(row => !string.Equals(row.Plate, x.Key, StringComparison.OrdinalIgnoreCase))))
            rows.Add(new VehicleHistoryRow(group.Key, "", "", "", "", "", group.Value));
        // Search is trimmed and matched case-insensitively against one string joining the plate,
        // customer and vehicle fields.
        var filtered = string.IsNullOrWhiteSpace(Search) ? rows : rows.Where(x =>
            $"{x.Plate} {x.CustomerName} {x.CustomerDocument} {x.BrandModel} {x.VehicleType} {x.Color}".Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // The default arm covers "plate" and any unknown sort key. Every arm except customer
        // breaks ties by plate.
        IOrderedEnumerable<VehicleHistoryRow> ordered = Table.Sort switch
        {
            "customer" => Table.Desc ? filtered.OrderByDescending(x => x.CustomerName) : filtered.OrderBy(x => x.CustomerName),
            "vehicle" => Table.Desc ? filtered.OrderByDescending(x => x.VehicleType).ThenBy(x => x.Plate) : filtered.OrderBy(x => x.VehicleType).ThenBy(x => x.Plate),
            "visits" => Table.Desc ? filtered.OrderByDescending(x => x.Visits.Count).ThenBy(x => x.Plate) : filtered.OrderBy(x => x.Visits.Count).ThenBy(x => x.Plate),
            "last" => Table.Desc ? filtered.OrderByDescending(x => x.LastVisit).ThenBy(x => x.Plate) : filtered.OrderBy(x => x.LastVisit).ThenBy(x => x.Plate),
            "total" => Table.Desc ? filtered.OrderByDescending(x => x.TotalCents).ThenBy(x => x.Plate) : filtered.OrderBy(x => x.TotalCents).ThenBy(x => x.Plate),
            _ => Table.Desc ? filtered.OrderByDescending(x => x.Plate) : filtered.OrderBy(x => x.Plate)
        };
        Vehicles = Table.LoadInMemory(filtered, ordered);
        // Customers are grouped by document, or by "PLACA:" plus the plate when the document is
        // blank, so those keys never match a phone. The index is assigned before the rows are
        // sorted by name.
        Customers = Vehicles
            .Where(x => !string.IsNullOrWhiteSpace(x.CustomerDocument) || !string.IsNullOrWhiteSpace(x.CustomerName))
            .GroupBy(x => string.IsNullOrWhiteSpace(x.CustomerDocument) ? "PLACA:" + x.Plate : x.CustomerDocument, StringComparer.OrdinalIgnoreCase)
            .Select((group, index) => new CustomerHistoryRow(index, group.First().CustomerName, group.Key,
                CustomerPhones.GetValueOrDefault(group.Key, ""), group.ToList()))
            .OrderBy(x => x.Name)
            .ToList();
        return Page();
    }

    /// <summary>
    /// Returns the trimmed text after the first pipe-separated segment that starts with key plus a
    /// colon, ignoring case, or an empty string if there is none. Example: for "VEHICULO|Placa:
    /// abc1" and key "Placa" it returns "abc1".
    /// </summary>
    private static string Marker(string note, string key)
    {
        var part = note.Split('|', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x =>
            x.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase));
        return part is null ? "" : part[(key.Length + 1)..].Trim();
    }
}
