using Microsoft.AspNetCore.Mvc.ModelBinding;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>The supplier and date filters of the payables and supplier-credit lists.</summary>
public static class SupplierOrderFilters
{
    /// <summary>
    /// Dates are Bogota calendar days and both ends are included. A start after the end is
    /// reported on the page and the dates are then ignored.
    /// </summary>
    public static IQueryable<PurchaseOrder> Apply(IQueryable<PurchaseOrder> query, int? supplierId, DateTime? from, DateTime? to, ModelStateDictionary modelState)
    {
        if (supplierId is { } supplier) query = query.Where(x => x.SupplierId == supplier);
        if (from > to)
        {
            modelState.AddModelError("DateFrom", "La fecha inicial no puede ser posterior a la final.");
            return query;
        }
        if (from is { } start) { var utc = DeliveryService.ToUtc(start.Date); query = query.Where(x => x.CreatedUtc >= utc); }
        if (to is { } end) { var utc = DeliveryService.ToUtc(end.Date.AddDays(1)); query = query.Where(x => x.CreatedUtc < utc); }
        return query;
    }
}
