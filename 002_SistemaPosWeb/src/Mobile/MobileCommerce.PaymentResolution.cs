/*
 * Checks a mobile sale's payment list against the sale total and works out cash received and
 * change, and also lists recent purchase orders. ResolvePaymentsAsync either accepts a single
 * pending cash-on-delivery entry or resolves each entry against the payment methods and providers
 * loaded from db. It then rejects duplicates and sums that do not match the total, and derives
 * change from the cash parts. Purchases checks a permission and then returns the newest purchase
 * orders with their lines.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Returns each resolved payment with its amount, the cash received and the change. Every
    /// rejection is a MobileError 422 with code "payment_invalid".
    /// </summary>
    private async Task<(
        List<(ResolvedPayment Payment, long AmountCents)> Payments,
        long CashReceivedCents,
        long CashChangeCents)> ResolvePaymentsAsync(JsonElement input, long total)
    {
        if (!input.TryGetProperty("payments", out var raw) || raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() is < 1 or > 6)
            throw new MobileError(422, "payment_invalid", "Selecciona entre 1 y 6 medios de pago.");
        // Delivery applies only when delivery.collection_mode is exactly "ContraEntrega".
        var delivery = input.TryGetProperty("delivery", out var d) && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("collection_mode", out var c) && c.GetString() == "ContraEntrega";
        if (delivery && raw.GetArrayLength() == 1 && MobileJson.Text(raw[0], "code", 40) == "delivery_pending")
        {
            // A lone "delivery_pending" entry must carry zero, and the result reports zero cash
            // and change whatever the total is.
            if (MobileJson.Number(raw[0], "amount_cents") != 0) throw new MobileError(422, "payment_invalid", "El pago contra entrega debe quedar pendiente.");
            return ([(new ResolvedPayment("delivery_pending", "Contra entrega", "Contra entrega", null), 0)], 0, 0);
        }
        var methods = await PaymentConfiguration.MethodsAsync(db);
        var providers = await PaymentConfiguration.ProvidersAsync(db);
        var payments = new List<(ResolvedPayment Payment, long AmountCents)>();
        var seen = new HashSet<string>();
        foreach (var item in raw.EnumerateArray())
        {
            var code = MobileJson.Text(item, "code", 40);
            var providerId = item.TryGetProperty("provider_id", out var p) && p.ValueKind != JsonValueKind.Null ? MobileJson.Id(item, "provider_id") : (Guid?)null;
            ResolvedPayment payment;
            // "credit" skips the configured methods. For other codes, an InvalidOperationException
            // from Resolve becomes a 422 carrying its message.
            try { payment = code == "credit" ? new("credit", "Venta a crédito", "Crédito", null) : PaymentConfiguration.Resolve(methods, providers, code, providerId); }
            catch (InvalidOperationException ex) { throw new MobileError(422, "payment_invalid", ex.Message); }
            // The key joins code and provider id, so one method with two different providers is
            // allowed.
            if (!seen.Add($"{payment.Code}:{payment.ProviderId}")) throw new MobileError(422, "payment_invalid", "Hay medios de pago repetidos.");
            payments.Add((payment, MobileJson.Number(item, "amount_cents", total == 0 && raw.GetArrayLength() == 1 ? 0 : 1)));
        }
        // The match must be exact, so paying 1,000 on a total of 999 is rejected just like paying
        // less.
        if (payments.Sum(x => x.AmountCents) != total)
            throw new MobileError(422, "payment_invalid", "Los medios de pago deben sumar el total de la venta.");
        var cashRequired = payments.Where(x => x.Payment.Kind == "Efectivo").Sum(x => x.AmountCents);
        // Example: with 1550 cents of cash required, a received value of 16 becomes 1600 because
        // 1600 - 1550 = 50 < 100. A value of 15 gives 1500, so it stays 15 and is rejected below.
        // The long.MaxValue / 100 check keeps the multiplication from overflowing.
        var received = MobileJson.Number(input, "cash_received_cents", 0);
        // Defensive compatibility for clients that enter cash in major currency units.
        if (cashRequired > 0 && received < cashRequired && received <= long.MaxValue / 100 && received * 100 >= cashRequired && received * 100 - cashRequired < 100)
            received *= 100;
        logger.LogInformation("Mobile cash validation: total={Total} cashRequired={CashRequired} received={Received} paymentParts={PaymentParts}", total, cashRequired, received, string.Join(",", payments.Select(x => $"{x.Payment.Code}={x.AmountCents}")));
        // This also rejects any cash reported when no part is of kind "Efectivo". Change is
        // received minus cash required, for example 2000 - 1550 = 450.
        if (received < cashRequired || (cashRequired == 0 && received != 0)) throw new MobileError(422, "payment_invalid", "Revisa el efectivo recibido.");
        return (payments, received, received - cashRequired);
    }
    internal async Task<object> Purchases(MobileUser user)
    {
        // The permission check runs before any query.
        user.Require("compras");
        // This is a read-only query, newest first, capped at 100 orders, with lines projected
        // inside the same query.
        var rows = await db.PurchaseOrders.AsNoTracking().OrderByDescending(x => x.CreatedUtc).Take(100)
            .Select(x => new
            {
                id = x.Id,
                supplier = x.SupplierName,
                created_at = Utc(x.CreatedUtc),
                credit = x.Credit,
                total_cents = x.TotalCents,
                received_cents = x.ReceivedCents,
                paid_cents = x.PaidCents,
                fully_received = x.FullyReceived,
                version = x.Version,
                note = x.Note,
                lines = x.Lines.Select(l => new
                {
                    id = l.Id,
                    product_id = l.ProductId,
                    name = l.ProductName,
                    quantity = l.Quantity,
                    received_quantity = l.ReceivedQuantity,
                    unit_cost_cents = l.UnitCostCents
                })
            }).ToListAsync();
        return new { purchases = rows };
    }
}
