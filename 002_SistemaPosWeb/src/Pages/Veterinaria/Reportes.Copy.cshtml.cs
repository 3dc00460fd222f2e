/*
 * Lists veterinary attentions for an optional date range, newest first, showing each one's service
 * price and professional commission and adding the prices into a total. Date filters build on the
 * query before it runs, and missing services or professionals become empty names and zero values.
 * Commissions are worked out in memory after loading.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Pages.Veterinaria;

[Authorize]
public class ReportesModel : PageModel
{
    private readonly AppDbContext _db;

    public ReportesModel(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Holds the requested range unchanged so the page can show it back.
    /// </summary>
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public int TotalCents { get; set; }
    public List<Row> Rows { get; set; } = new();

    public async Task OnGetAsync(DateTime? desde, DateTime? hasta)
    {
        Desde = desde;
        Hasta = hasta;

        var atenciones = _db.VetAtenciones.AsNoTracking().AsQueryable();
        if (desde.HasValue)
        {
            // Only the day is kept, so the lower bound starts at midnight and includes the whole
            // first day.
            var d = desde.Value.Date;
            atenciones = atenciones.Where(a => a.Date >= d);
        }
        if (hasta.HasValue)
        {
            var h = hasta.Value.Date.AddDays(1); // EXCLUSIVO: incluye todo el día "Hasta"
            atenciones = atenciones.Where(a => a.Date < h);
        }

        var items = await atenciones.OrderByDescending(a => a.Date)
            .Select(a => new
            {
                a.Date,
                ServiceName = a.Service != null ? a.Service.Name : "",
                ProfessionalName = a.Professional != null ? a.Professional.Name : "",
                a.CommissionCustomCents,
                a.Status,
                PriceCents = a.Service != null ? a.Service.PriceCents : 0,
                CommissionPercent = a.Professional != null ? a.Professional.CommissionPercent : 0
            })
            .ToListAsync();

        foreach (var a in items)
        {
            // A custom amount overrides the percentage. For example, a price of 12345 at 15
            // percent gives 1851.75, which rounds to 1852. With no service the price is 0, so the
            // commission is 0 unless a custom amount is set.
            var commission = a.CommissionCustomCents ?? (int)Math.Round(a.PriceCents * a.CommissionPercent / 100.0);

            Rows.Add(new Row
            {
                Date = a.Date,
                Service = a.ServiceName,
                Professional = a.ProfessionalName,
                Status = a.Status,
                ValueCents = a.PriceCents,
                CommissionCents = commission
            });

            // The total adds the price, not the commission, for every row whatever its status.
            TotalCents += a.PriceCents;
        }
    }

    public record Row
    {
        public DateTime Date { get; init; }
        public string Service { get; init; } = "";
        public string Professional { get; init; } = "";
        public string Status { get; init; } = "";
        public int ValueCents { get; init; }
        public int CommissionCents { get; init; }
    }
}
