/*
 * Builds per-tenant lists of payment methods and transfer providers by overlaying database rows
 * onto built-in defaults. It keeps them in a static in-process cache for ten minutes and turns a
 * submitted method code plus optional provider into a ResolvedPayment. ResolveAsync fetches the
 * active lists through MethodsAsync and ProvidersAsync, then hands them to Resolve, which does no
 * I/O. The caches are shared across requests, so after settings change ClearCache must run, or the
 * old lists are served until they expire.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Services;

public sealed record PaymentChoice(string Code, string Name, string Kind, bool Active, Guid Version);

public sealed record TransferChoice(Guid Id, string Name, bool Active, Guid Version);

public sealed record ResolvedPayment(string Code, string Name, string Kind, Guid? ProviderId, string? ProviderName);

public sealed record PaymentFields(
    string Prefix,
    List<PaymentChoice> Methods,
    List<TransferChoice> Providers,
    string Selected,
    Guid? ProviderId,
    bool Radios = false);

public static class PaymentConfiguration
{
    /// <summary>
    /// Keyed by tenant id and the all flag, such as "tenant:True"; each entry carries its own
    /// expiry time next to the list.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Expires, List<PaymentChoice> Value)> MethodsCache = new();
    private static readonly ConcurrentDictionary<string, (DateTime Expires, List<TransferChoice> Value)> ProvidersCache = new();
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    public static readonly string[] Kinds = ["Efectivo", "Tarjeta", "Transferencia", "Otro"];
    public static readonly PaymentChoice[] Defaults =
    [
        new("cash", "Efectivo", "Efectivo", true, Guid.Empty),
        new("card", "Tarjeta", "Tarjeta", true, Guid.Empty),
        new("transfer", "Transferencia", "Transferencia", true, Guid.Empty)
    ];
    public static readonly TransferChoice[] DefaultProviders =
    [
        new(Guid.Parse("10000000-0000-0000-0000-000000000001"), "Nequi", true, Guid.Empty),
        new(Guid.Parse("10000000-0000-0000-0000-000000000002"), "Daviplata", true, Guid.Empty),
        new(Guid.Parse("10000000-0000-0000-0000-000000000003"), "Bancolombia", true, Guid.Empty)
    ];

    /// <summary>
    /// Trims, applies compatibility normalization and upper-cases invariantly, so " efectivo "
    /// becomes "EFECTIVO".
    /// </summary>
    public static string Normalize(string name)
        => name.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();

    /// <summary>
    /// Accepts either a default's code or its display name, so "Efectivo" gives "cash"; any other
    /// value comes back unchanged.
    /// </summary>
    public static string Canonical(string code)
        => Defaults.FirstOrDefault(x => x.Code == code || x.Name == code)?.Code ?? code;

    public static async Task<List<PaymentChoice>> MethodsAsync(PosDbContext db, bool all = false)
    {
        var key = $"{db.CurrentTenantId}:{all}";
        if (MethodsCache.TryGetValue(key, out var cached) && cached.Expires > DateTime.UtcNow)
            return cached.Value.Select(x => x with { }).ToList();
        var configured = await db.PaymentMethodSettings.AsNoTracking().ToListAsync();
        // A database row whose code matches a default replaces it, which lets a tenant rename or
        // deactivate cash, card or transfer; other codes add methods.
        var methods = Defaults.ToDictionary(x => x.Code);
        foreach (var setting in configured)
            methods[setting.Code] = new PaymentChoice(setting.Code, setting.Name, setting.Kind, setting.Active, setting.Version);
        var result = methods.Values
            .Where(x => all || x.Active)
            .OrderBy(x => x.Code == "cash" ? 0 : x.Code == "card" ? 1 : x.Code == "transfer" ? 2 : 3)
            .ThenBy(x => x.Name)
            .ToList();
        MethodsCache[key] = (DateTime.UtcNow.Add(CacheDuration), result);
        return result.Select(x => x with { }).ToList();
    }

    public static async Task<List<TransferChoice>> ProvidersAsync(PosDbContext db, bool all = false)
    {
        var key = $"{db.CurrentTenantId}:{all}";
        if (ProvidersCache.TryGetValue(key, out var cached) && cached.Expires > DateTime.UtcNow)
            return cached.Value.Select(x => x with { }).ToList();
        var configured = await db.TransferProviders.AsNoTracking().ToListAsync();
        // Same overlay as for methods, matched by provider Id instead of code.
        var providers = DefaultProviders.ToDictionary(x => x.Id);
        foreach (var provider in configured)
            providers[provider.Id] = new TransferChoice(provider.Id, provider.Name, provider.Active, provider.Version);
        var result = providers.Values.Where(x => all || x.Active).OrderBy(x => x.Name).ToList();
        ProvidersCache[key] = (DateTime.UtcNow.Add(CacheDuration), result);
        return result.Select(x => x with { }).ToList();
    }

    public static void ClearCache(Guid tenantId)
    {
        // Both flag variants go, since the keys are built from the bool's text, "True" or "False".
        MethodsCache.TryRemove($"{tenantId}:True", out _);
        MethodsCache.TryRemove($"{tenantId}:False", out _);
        ProvidersCache.TryRemove($"{tenantId}:True", out _);
        ProvidersCache.TryRemove($"{tenantId}:False", out _);
    }

    public static async Task<ResolvedPayment> ResolveAsync(PosDbContext db, string code, Guid? providerId)
    {
        // Only active entries are loaded, so an inactive method or provider fails to resolve.
        var methods = await MethodsAsync(db);
        var providers = await ProvidersAsync(db);
        return Resolve(methods, providers, code, providerId);
    }

    public static ResolvedPayment Resolve(IEnumerable<PaymentChoice> methods, IEnumerable<TransferChoice> providers, string code, Guid? providerId)
    {
        // If the given methods hold the same code twice, SingleOrDefault also throws
        // InvalidOperationException.
        var method = methods.SingleOrDefault(x => x.Code == Canonical(code))
            ?? throw new InvalidOperationException("El medio de pago no está activo en tu tienda. Selecciona otro.");
        TransferChoice? provider = null;
        // Only transfer-kind methods need a provider; a null providerId or one not in the list
        // throws. For other kinds providerId is ignored and both provider fields are null.
        if (method.Kind == "Transferencia")
            provider = providers.SingleOrDefault(x => providerId.HasValue && x.Id == providerId.Value)
                ?? throw new InvalidOperationException("Selecciona una opción de transferencia activa, como Nequi o Bancolombia.");
        return new ResolvedPayment(method.Code, method.Name, method.Kind, provider?.Id, provider?.Name);
    }
}
