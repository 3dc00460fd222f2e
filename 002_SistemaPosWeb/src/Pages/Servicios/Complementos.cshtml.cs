/*
 * Manages service add-ons for services and veterinary tenants: a sortable listing, one save
 * handler for both create and edit, and handlers to toggle or soft delete. Prices and commissions
 * are entered as decimals but stored as whole hundredths, so the GET handler divides by 100 and
 * the save handler multiplies and rounds. Every POST ends in a redirect with a TempData toast, so
 * no form state survives a post.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Servicios;

public sealed class ComplementosModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly TenantContext _tenant;

    public ComplementosModel(PosDbContext db, TenantContext tenant)
    {
        _db = db;
        _tenant = tenant;
    }

    [BindProperty]
    public string Name { get; set; } = "";

    [BindProperty]
    public decimal Price { get; set; }

    [BindProperty]
    public string BarberMode { get; set; } = "percentage";

    [BindProperty]
    public decimal BarberValue { get; set; }

    /// <summary>
    /// Comes from the query string on GET to prefill the form and is posted back on save, where
    /// null or an unknown id leads to creating a row.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? EditId { get; set; }

    public List<ServiceComplement> Complements { get; private set; } = [];
    public TableState Table { get; private set; } = null!;

    public bool IsVeterinary => _tenant.IsVeterinary;
    public string CommissionLabel => IsVeterinary ? "veterinario" : "profesional";

    public async Task<IActionResult> OnGetAsync()
    {
        if (!_tenant.IsServices && !_tenant.IsVeterinary) return NotFound();
        // Table must exist before LoadAsync, which reads its Sort; the listed keys are the
        // accepted sorts, with name as the default.
        Table = new TableState(Request, "name", ["name", "price", "professional", "business", "status"]);

        await LoadAsync();

        if (EditId is { } id)
        {
            ServiceComplement? item = await _db.ServiceComplements.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
            if (item is not null)
            {
                Name = item.Name;
                // Stored hundredths become form decimals, so 2500 shows as 25 (25% or 25.00
                // depending on mode).
                Price = item.PriceCents / 100m;
                BarberMode = item.ProfessionalCommissionMode;
                BarberValue = item.ProfessionalCommissionValue / 100m;
            }
        }

        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        if (!_tenant.IsServices && !_tenant.IsVeterinary) return NotFound();

        Name = (Name ?? "").Trim();

        // Percentages above 100 are refused because the business share is derived as 100% minus
        // the professional share.
        if (Name.Length < 2 || Price < 0 || BarberValue < 0 ||
            (BarberMode == "percentage" && BarberValue > 100))
        {
            TempData["ToastError"] = "Completa los datos y revisa la ganancia del profesional.";
            return RedirectToPage();
        }

        // Names must be unique across all complements, inactive ones included; excluding the
        // edited id lets a row keep its own name.
        bool exists = await _db.ServiceComplements.AnyAsync(x => x.Name == Name && x.Id != (EditId ?? 0));

        if (exists)
        {
            TempData["ToastWarning"] = "Ese complemento ya existe.";
            return RedirectToPage();
        }

        ServiceComplement? item = EditId is { } id
            ? await _db.ServiceComplements.SingleOrDefaultAsync(x => x.Id == id)
            : null;

        if (item is null)
        {
            item = new ServiceComplement { TenantId = _db.CurrentTenantId };
            _db.ServiceComplements.Add(item);
        }

        // Math.Round uses banker's rounding by default, so 12.345 becomes 1234 cents and 12.355
        // becomes 1236.
        long priceCents = (long)Math.Round(Price * 100m);
        long barberCents = (long)Math.Round(BarberValue * 100m);

        item.Name = Name;
        item.PriceCents = priceCents;
        item.ProfessionalCommissionMode = BarberMode;
        item.ProfessionalCommissionValue = barberCents;
        // With 25% the professional stores 2500 and business 10000 - 2500 = 7500; with a fixed
        // 20.00 on a 50.00 price, business gets 5000 - 2000 = 3000, and Math.Max keeps it at 0
        // when the professional share is larger.
        item.BusinessCommissionMode = BarberMode == "percentage" ? "percentage" : "value";
        item.BusinessCommissionValue = BarberMode == "percentage"
            ? Math.Max(0, 10000 - barberCents)
            : Math.Max(0, priceCents - barberCents);
        // Every write gives the row a fresh Version Guid, as the toggle and delete handlers also
        // do.
        item.Version = Guid.NewGuid();
        await _db.SaveChangesAsync();

        TempData["ToastSuccess"] = EditId is null ? "Complemento creado correctamente." : "Complemento actualizado correctamente.";

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        if (!_tenant.IsServices && !_tenant.IsVeterinary) return NotFound();

        ServiceComplement? item = await _db.ServiceComplements.SingleOrDefaultAsync(x => x.Id == id);
        if (item is null) return NotFound();

        item.Active = !item.Active;
        item.Version = Guid.NewGuid();
        await _db.SaveChangesAsync();

        TempData["ToastSuccess"] = item.Active ? "Complemento activado." : "Complemento desactivado.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        if (!_tenant.IsServices && !_tenant.IsVeterinary) return NotFound();

        ServiceComplement? item = await _db.ServiceComplements.SingleOrDefaultAsync(x => x.Id == id);
        if (item is not null)
        {
            // Deleting only deactivates the row, so its name still blocks duplicates in save; an
            // unknown id just redirects without a toast.
            item.Active = false;
            item.Version = Guid.NewGuid();
            await _db.SaveChangesAsync();
            TempData["ToastSuccess"] = "Complemento eliminado.";
        }

        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        IQueryable<ServiceComplement> baseQuery = _db.ServiceComplements.AsNoTracking();
        // Unknown sort keys fall back to name, and ThenBy on Id keeps rows with equal keys in a
        // fixed order.
        IOrderedQueryable<ServiceComplement> ordered = Table.Sort switch
        {
            "price" => Table.Order(baseQuery, x => x.PriceCents),
            "professional" => Table.Order(baseQuery, x => x.ProfessionalCommissionValue),
            "business" => Table.Order(baseQuery, x => x.BusinessCommissionValue),
            "status" => Table.Order(baseQuery, x => x.Active),
            _ => Table.Order(baseQuery, x => x.Name)
        };

        Complements = await Table.LoadAsync(baseQuery, ordered.ThenBy(x => x.Id));
    }
}
