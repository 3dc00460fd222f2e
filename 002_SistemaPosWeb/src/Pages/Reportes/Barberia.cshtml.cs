/*
 * Builds a date-range report for service tenants. Sale lines in the range are loaded once and
 * split in memory into service totals, drink totals and per-service commissions. Appointments in
 * the same range feed status counts, per-professional and per-chair tallies, and a daily earnings
 * table. Every figure is computed in OnGetAsync and exposed through read-only properties for the
 * page to render. The range includes both end dates, and day boundaries are compared against the
 * stored UTC timestamps.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Reportes;

public sealed class BarberiaModel(PosDbContext db, TenantContext tenant) : PageModel
{
    /// <summary>
    /// Bound from the query string on GET; when it is absent, Start and End fall back to the
    /// defaults below.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? Desde { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? Hasta { get; set; }

    /// <summary>
    /// Without Desde, the window starts 29 days before today's UTC date, so together with today it
    /// covers 30 days; any time part of a supplied value is dropped.
    /// </summary>
    public DateTime Start => (Desde ?? DateTime.UtcNow.Date.AddDays(-29)).Date;
    public DateTime End => (Hasta ?? DateTime.UtcNow.Date).Date;
    public long TotalServicesCents { get; private set; }
    public long TotalDrinksCents { get; private set; }
    public int AppointmentCount { get; private set; }
    public int PendingAppointments { get; private set; }
    public int AttendedAppointments { get; private set; }
    public int CancelledAppointments { get; private set; }
    public List<ServiceRow> Services { get; private set; } = new();
    public List<CommissionRow> Commissions { get; private set; } = new();
    public List<ProfessionalRow> Professionals { get; private set; } = new();
    public List<ChairRow> Chairs { get; private set; } = new();
    public List<DrinkRow> Drinks { get; private set; } = new();
    public List<DailyProfessionalRow> DailyProfessionalEarnings { get; private set; } = new();
    public async Task<IActionResult> OnGetAsync()
    {
        // Tenants without IsServices get 404 before any query runs.
        if (!tenant.IsServices) return NotFound();
        // This exclusive upper bound is one day past End, so the whole End day is included: End on
        // the 10th gives a bound of midnight starting the 11th.
        var to = End.AddDays(1);

        // Only the four needed columns are fetched, and all grouping below runs in memory on this
        // list.
        var raw = await db.SaleLines.AsNoTracking()
            .Join(db.Sales.AsNoTracking(), line => line.SaleId, sale => sale.Id, (line, sale) => new { line, sale })
            .Where(x => x.sale.CreatedUtc >= Start && x.sale.CreatedUtc < to)
            .Select(x => new
            {
                x.line.ProductCode,
                x.line.ProductName,
                x.line.Quantity,
                x.line.UnitPriceCents
            })
            .ToListAsync();

        // Service lines are those whose code starts with SERVICIO-, grouped by product name; each
        // total is quantity times unit price, so 3 at 15000 cents gives 45000.
        var services = raw
            .Where(x => x.ProductCode.StartsWith("SERVICIO-", StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.ProductName)
            .Select(g => new ServiceRow(g.Key, g.Sum(x => x.Quantity), g.Sum(x => x.Quantity * x.UnitPriceCents)))
            .OrderByDescending(x => x.TotalCents)
            .ToList();

        Services = services;
        TotalServicesCents = services.Sum(x => x.TotalCents);

        // A line counts as a drink either by its code prefix or by a keyword in its name, so a
        // single line can land in both services and drinks.
        var drinks = raw.Where(x =>
            x.ProductCode.StartsWith("BAR-BEB-", StringComparison.OrdinalIgnoreCase)
            || x.ProductName.Contains("bebida", StringComparison.OrdinalIgnoreCase)
            || x.ProductName.Contains("agua", StringComparison.OrdinalIgnoreCase)
            || x.ProductName.Contains("café", StringComparison.OrdinalIgnoreCase)
            || x.ProductName.Contains("gaseosa", StringComparison.OrdinalIgnoreCase)).ToList();
        Drinks = drinks.GroupBy(x => x.ProductName)
            .Select(g => new DrinkRow(g.Key, g.Sum(x => x.Quantity), g.Sum(x => x.Quantity * x.UnitPriceCents)))
            .OrderByDescending(x => x.TotalCents)
            .ToList();
        TotalDrinksCents = Drinks.Sum(x => x.TotalCents);

        var offerings = await db.ServiceOfferings.AsNoTracking().Where(x => x.Active).ToListAsync();
        // Keys compare case-insensitively, so two active offerings whose names differ only in case
        // make ToDictionary throw.
        var byName = offerings.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);

        Commissions = Services.Where(x => byName.ContainsKey(x.Name)).Select(x =>
        {
            var offering = byName[x.Name];
            // In percentage mode the value is divided by 10000, so 4000 on 50000 cents yields
            // 20000. Otherwise it is scaled by units sold at list price, so value 5000 on 30000
            // cents at price 15000 yields 10000. Max(1, …) keeps a zero price from dividing by
            // zero, and integer division truncates.
            var commission = x.TotalCents * offering.BarberCommissionValue
                / (offering.BarberCommissionMode == "percentage" ? 10000L : Math.Max(1L, offering.PriceCents));
            // The business share is clamped at zero when the commission exceeds the total.
            return new CommissionRow(x.Name, commission, Math.Max(0, x.TotalCents - commission));
        }).ToList();

        var appointments = await db.ServiceAppointments.AsNoTracking()
            .Where(x => x.StartsUtc >= Start && x.StartsUtc < to)
            .ToListAsync();

        AppointmentCount = appointments.Count;
        // Statuses outside these three lists count only toward AppointmentCount.
        PendingAppointments = appointments.Count(x => x.Status is "Pendiente" or "Confirmada" or "En atención");
        AttendedAppointments = appointments.Count(x => x.Status is "Atendida" or "Finalizada" or "Completada");
        CancelledAppointments = appointments.Count(x => x.Status == "Cancelada");

        // Professionals missing from profiles are shown as "Sin asignar"; appointments with no
        // ProfessionalId are left out entirely.
        var profiles = await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.FullName);
        Professionals = appointments
            .Where(x => x.ProfessionalId.HasValue)
            .GroupBy(x => x.ProfessionalId!.Value)
            .Select(g => new ProfessionalRow(
                profiles.GetValueOrDefault(g.Key, "Sin asignar"),
                g.Count(),
                g.Count(x => x.Status is "Atendida" or "Finalizada" or "Completada")))
            .OrderByDescending(x => x.Attended)
            .ThenBy(x => x.Name)
            .ToList();

        // Chair names come from RestaurantTables, looked up by ChairId.
        var tables = await db.RestaurantTables.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        Chairs = appointments
            .Where(x => x.ChairId.HasValue)
            .GroupBy(x => x.ChairId!.Value)
            .Select(g => new ChairRow(tables.GetValueOrDefault(g.Key, "Sin asignar"), g.Count()))
            .OrderByDescending(x => x.Appointments)
            .ThenBy(x => x.Name)
            .ToList();

        // Detalle diario: ventas por servicios atendidos por cada profesional.
        var serviceLookup = offerings.ToDictionary(x => x.Id);
        DailyProfessionalEarnings = appointments
            .Where(x => x.ProfessionalId.HasValue && x.Status is "Atendida" or "Finalizada" or "Completada")
            .Where(x => serviceLookup.ContainsKey(x.ServiceId))
            .Select(x =>
            {
                var offering = serviceLookup[x.ServiceId];
                // Amounts come from the offering's current price, one unit per appointment, not
                // from the sale lines above.
                var commission = offering.BarberCommission(offering.PriceCents, 1);
                return new
                {
                    Date = x.StartsUtc.ToLocalTime().Date,
                    ProfessionalId = x.ProfessionalId!.Value,
                    Gross = offering.PriceCents,
                    Barber = commission
                };
            })
            .GroupBy(x => new { x.Date, x.ProfessionalId })
            .Select(g => new DailyProfessionalRow(
                g.Key.Date,
                profiles.GetValueOrDefault(g.Key.ProfessionalId, "Sin asignar"),
                g.Count(),
                g.Sum(x => x.Gross),
                g.Sum(x => x.Barber)))
            .OrderByDescending(x => x.Date)
            .ThenBy(x => x.Name)
            .ToList();
        return Page();
    }

    /// <summary>
    /// All monetary fields in these rows are in cents.
    /// </summary>
    public sealed record ServiceRow(string Name, int Quantity, long TotalCents);
    public sealed record DrinkRow(string Name, int Quantity, long TotalCents);
    public sealed record CommissionRow(string Name, long BarberCents, long BusinessCents);
    public sealed record ProfessionalRow(string Name, int Appointments, int Attended);
    public sealed record ChairRow(string Name, int Appointments);
    public sealed record DailyProfessionalRow(DateTime Date, string Name, int Appointments, long GrossCents, long BarberCents);
}
