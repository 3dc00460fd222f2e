/*
 * Builds the mobile catalog of active services and complements. After a permission check and a
 * business-type check, it reads both lists without change tracking, sorted for display. It then
 * passes each row to SyncServiceProductAsync under a prefixed code and returns both lists
 * together.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Application;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Infrastructure;
using SistemaPos.Web.Middleware;
using static SistemaPos.Web.Mobile.Emvco;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    private async Task<object> PublicCatalogAsync(MobileUser user)
    {
        // Both checks run before any query or sync call.
        user.Require("productos");
        EnsureServicesBusiness(user);

        var services = await db.ServiceOfferings.AsNoTracking().Where(x => x.Active)
            .OrderBy(x => x.Category).ThenBy(x => x.Name)
            .Select(x => new
            {
                id = x.Id,
                name = x.Name,
                category = x.Category,
                price_cents = x.PriceCents,
                professional_mode = x.BarberCommissionMode,
                professional_value = x.BarberCommissionValue / 100m,
                business_value = x.BusinessCommissionValue / 100m,
                active = x.Active,
                version = x.Version
            }).ToListAsync();
        var complements = await db.ServiceComplements.AsNoTracking().Where(x => x.Active)
            .OrderBy(x => x.Name)
            .Select(x => new
            {
                id = x.Id,
                name = x.Name,
                price_cents = x.PriceCents,
                professional_mode = x.ProfessionalCommissionMode,
                professional_value = x.ProfessionalCommissionValue / 100m,
                business_value = x.BusinessCommissionValue / 100m,
                active = x.Active,
                version = x.Version
            }).ToListAsync();

        // Rows are synced one after another. Services use code SERVICIO-{id} and keep their own
        // category, while complements use COMPLEMENTO-{id} under the fixed category Complementos.
        foreach (var s in services)
            await SyncServiceProductAsync($"SERVICIO-{s.id}", s.name, s.category, s.price_cents, true);
        foreach (var c in complements)
            await SyncServiceProductAsync($"COMPLEMENTO-{c.id}", c.name, "Complementos", c.price_cents, true);

        // The response carries the lists as projected before the sync loop.
        return new { services, complements };
    }
}
