using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Services;

/// <summary>
/// Prices are whole cents in a long, for example 12.50 is 1250.
/// </summary>
public sealed record CartItem(int ProductId, int Quantity, string? PriceToken = null, long? UnitPriceCents = null);
/// <summary>
/// AmountCents uses the same cent units as CartItem.
/// </summary>
public sealed record PaymentPart(string Method, long AmountCents, System.Guid? TransferProviderId = null);
public sealed class CheckoutException : System.Exception { public CheckoutException(string message) : base(message) { } }
