using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>Cents of one sale: products after discounts, delivery fee, VAT and what is charged.</summary>
public sealed record SaleAmounts(long Subtotal, long Delivery, long Vat, long Total);

/// <summary>VAT and delivery settings of the business, and the sale amounts they give.</summary>
public static class SalePricing
{
    /// <summary>A business without a settings row sells without VAT or delivery.</summary>
    public static async Task<SaleSettings> SettingsAsync(PosDbContext db) =>
        await db.SaleSettings.AsNoTracking().SingleOrDefaultAsync() ?? new SaleSettings { TenantId = db.CurrentTenantId };

    /// <summary>
    /// With VAT included, the VAT is the part of the taxed amount above its base: 119000 at 19%
    /// holds 19000. Otherwise it is added on top. The delivery fee is taxed only with TaxDelivery.
    /// </summary>
    public static SaleAmounts Calculate(long subtotal, SaleSettings settings, bool delivery = false, long? deliveryCents = null)
    {
        var fee = delivery ? deliveryCents ?? settings.DeliveryBaseCents : 0;
        var taxed = subtotal + (settings.TaxDelivery ? fee : 0);
        long vat = 0;
        if (settings.VatEnabled && settings.VatBasisPoints > 0)
            vat = settings.VatIncluded
                ? taxed - (long)Math.Round(taxed * 10000m / (10000 + settings.VatBasisPoints), MidpointRounding.AwayFromZero)
                : (long)Math.Round(taxed * settings.VatBasisPoints / 10000m, MidpointRounding.AwayFromZero);
        return new SaleAmounts(subtotal, fee, vat, subtotal + fee + (settings.VatIncluded ? 0 : vat));
    }
}
