/*
 * Builds the configuration object a mobile client receives for the user's store: store identity,
 * sale settings, payment methods, transfer providers and active delivery zones, all under
 * snake_case keys.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> ConfigurationAsync(MobileUser user)
    {
        user.Require("ventas");
        // SingleOrDefaultAsync throws if more than one settings row is visible; with none, unsaved
        // defaults are used, including a fresh Version on every call.
        var settings = await _db.SaleSettings.SingleOrDefaultAsync()
            ?? new SaleSettings { TenantId = _db.CurrentTenantId, DeliveryEnabled = true, DeliveryBaseCents = 3_500_00, Version = Guid.NewGuid() };
        // A stored row with an empty tenant id reports the current tenant instead; nothing here
        // saves that change.
        if (settings.TenantId == Guid.Empty) settings.TenantId = _db.CurrentTenantId;
        var methods = await PaymentConfiguration.MethodsAsync(_db, false); var providers = await PaymentConfiguration.ProvidersAsync(_db, false);
        // Only active zones are listed, sorted by name, read untracked.
        var zones = await _db.DeliveryZones.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name)
            .Select(x => new { id = x.Id, name = x.Name, fee_cents = x.FeeCents, courier_fee_cents = x.CourierFeeCents }).ToListAsync();
        // logo_url is always null and accepts_reference is always true for every method.
        return new { store = new { id = user.Store.Id, name = user.Store.Name, slug = user.Store.Slug, business_type = user.Store.BusinessType, logo_url = (string?)null },
            sales = new { vat_enabled = settings.VatEnabled, vat_bp = settings.VatBasisPoints, vat_included = settings.VatIncluded,
                tip_default_bp = settings.TipDefaultBasisPoints, delivery_enabled = settings.DeliveryEnabled,
                delivery_base_cents = settings.DeliveryBaseCents, version = settings.Version },
            payment_methods = methods.Select(x => new { code = x.Code, name = x.Name, kind = x.Kind, accepts_reference = true }).ToArray(),
            transfer_providers = providers.Select(x => new { id = x.Id, name = x.Name }).ToArray(), delivery_zones = zones };
    }
}
