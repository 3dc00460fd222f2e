/*
 * Turns a service appointment into a ready-to-charge list of catalog products, plus the
 * appointment's professional, chair and customer. It loads the appointment, works out which
 * service and complement ids it covers, and maps each id to a product code. It then returns the
 * matching active products at list price, each with quantity 1 and no promotion.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.IO.Compression;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Mobile;
using QRCoder;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.InteropServices;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{

    private async Task<object> BuildServiceListAsync(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        EnsureServicesBusiness(user);
        // The id is taken from the request with bounds 1 to int.MaxValue.
        var id = (int)MobileJson.Number(input, "id", 1, int.MaxValue);
        var appointment = await db.ServiceAppointments.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id)
            ?? throw new MobileError(404, "appointment_not_found", "La atención no existe.");
        // Only appointments that are "Finalizada" or "En atención" can be charged; any other
        // status, including a null one, gives a 409.
        if (appointment.Status is not ("Finalizada" or "En atención"))
            throw new MobileError(409, "appointment_not_ready", "Finaliza la atención antes de cobrarla.");
        // The appointment's own ServiceId is the default; it is kept when the stored JSON is an
        // array such as "[]", is malformed, or has no "services" array.
        var codeIds = new List<int> { appointment.ServiceId };
        var complementIds = new List<int>();
        try
        {
            using var json = JsonDocument.Parse(appointment.ComplementServiceIdsJson ?? "[]");
            if (json.RootElement.ValueKind == JsonValueKind.Object)
            {
                // A present "services" array replaces the default entirely, so an empty array
                // leaves no service codes. Non-integer entries are skipped and duplicates dropped.
                if (json.RootElement.TryGetProperty("services", out var services) && services.ValueKind == JsonValueKind.Array)
                    codeIds = services.EnumerateArray().Where(x => x.TryGetInt32(out _)).Select(x => x.GetInt32()).Distinct().ToList();
                if (json.RootElement.TryGetProperty("complements", out var complements) && complements.ValueKind == JsonValueKind.Array)
                    complementIds = complements.EnumerateArray().Where(x => x.TryGetInt32(out _)).Select(x => x.GetInt32()).Distinct().ToList();
            }
        }
        catch (JsonException) { }
        // Example: {"services":[4,4,7],"complements":[2]} gives SERVICIO-4, SERVICIO-7 and
        // COMPLEMENTO-2.
        var codes = codeIds.Select(x => $"SERVICIO-{x}").Concat(complementIds.Select(x => $"COMPLEMENTO-{x}")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = await db.Products.AsNoTracking()
            .Include(x => x.CategoryRecord)
            .Where(x => x.Active && codes.Contains(x.Code))
            .OrderBy(x => x.Name)
            .Select(x => new
            {
                id = x.Id,
                name = x.Name,
                code = x.Code,
                category = x.CategoryName,
                price_cents = x.PriceCents,
                original_price_cents = x.PriceCents,
                stock = x.Stock,
                track_stock = x.TrackStock,
                promotion = (string?)null,
                order_quantity = 1
            })
            .ToListAsync();
        // An empty result fails even when ids exist, for example when every matching product is
        // inactive.
        if (rows.Count == 0)
            throw new MobileError(409, "appointment_products_missing", "No se encontraron los servicios de esta atención en el catálogo.");
        // SingleOrDefault leaves customer null when no row matches CustomerId.
        var customer = await db.Customers.AsNoTracking()
            .Where(x => x.Id == appointment.CustomerId)
            .Select(x => new { id = x.Id, name = x.Name, document = x.Document, phone = x.Phone })
            .SingleOrDefaultAsync();
        return new
        {
            service_appointment_id = appointment.Id,
            professional_id = appointment.ProfessionalId,
            chair_id = user.Store.BusinessType == "Veterinaria" ? (int?)null : appointment.ChairId,
            customer,
            products = rows
        };
    }
}
