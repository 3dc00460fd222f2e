/*
 * Maps stores to host names under the configured root domain and back. It checks and suggests
 * slugs, turns a request host into a store slug, and builds absolute store URLs. A name from
 * Suggest can still fail IsValidSlug, for example when it is under 3 characters or reserved, so
 * callers should check it. RootDomain is read from options on every call. In development, loopback
 * hosts count as the root, and Url keeps the request's scheme and port.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;

namespace SistemaPos.Web.Tenancy;

/// <summary>Dirección de la tienda: subdominio o ruta /t/{slug} y valida/sugiere slugs.</summary>
public sealed partial class StoreAddress
{
    /// <summary>
    /// Lookups ignore case, so "WWW" and "Admin" are rejected too.
    /// </summary>
    public static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    { "www", "api", "admin", "app", "support", "soporte", "mail", "static", "assets", "design", "account",
      "login", "registro", "localhost" };

    private readonly IOptions<SaasOptions> _options;
    private readonly IWebHostEnvironment _env;

    public StoreAddress(IOptions<SaasOptions> options, IWebHostEnvironment env)
    {
        _options = options;
        _env = env;
    }

    public string RootDomain => _options.Value.RootDomain;

    /// <summary>
    /// Only lowercase letters are allowed, so "Tienda" fails, and a slug can't start or end with a
    /// hyphen.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{1,61}[a-z0-9])$")]
    private static partial Regex SlugPattern(); // 3–63 caracteres: letras, dígitos y guiones

    /// <summary>
    /// Labels starting with "xn--" are punycode names for internationalized domains, so they are
    /// rejected.
    /// </summary>
    public static bool IsValidSlug(string? slug) =>
        slug != null && SlugPattern().IsMatch(slug) && !Reserved.Contains(slug) && !slug.StartsWith("xn--");

    /// <summary>Slug sugerido a partir del nombre del comercio (sin acentos, 3–63).</summary>
    public static string Suggest(string name)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark, and the mark
        // is skipped. For example, "Café Niño" becomes "cafe-nino".
        foreach (var ch in name.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            var c = char.ToLowerInvariant(ch);
            sb.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-');
        }
        // Runs of hyphens collapse to one and edge hyphens are dropped, so "--a--b-" becomes
        // "a-b".
        var s = string.Join("-", sb.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
        // After cutting to 63 characters, a trailing hyphen is trimmed so the slug still ends with
        // a letter or digit.
        return s.Length > 63 ? s[..63].TrimEnd('-') : s;
    }

    /// <summary>Extrae el slug del host de la request (null si no es de tienda).</summary>
    public bool TryResolveHost(string host, out string? slug)
    {
        slug = null;
        host = host.ToLowerInvariant().TrimEnd('.');
        // Returns true with a null slug, which means the platform root, not a store.
        if (host == RootDomain || (_env.IsDevelopment() && (host == "127.0.0.1" || host == "::1"))) return true;
        var suffix = "." + RootDomain;
        if (!host.EndsWith(suffix, StringComparison.Ordinal)) return false;
        // With root "pos.test", "tienda.pos.test" gives "tienda". A nested host such as
        // "a.b.pos.test" gives "a.b", which the pattern rejects.
        slug = host[..^suffix.Length];
        return IsValidSlug(slug);
    }

    /// <summary>URL absoluta a la tienda del slug (o al raíz si null).</summary>
    public string Url(HttpRequest request, string? slug, string path = "/")
    {
        var host = slug == null ? RootDomain : $"{slug}.{RootDomain}";
        var scheme = _env.IsDevelopment() ? request.Scheme : "https";
        var builder = new UriBuilder(scheme, host);
        // The port is copied only in development, so production URLs use the scheme's default
        // port.
        if (_env.IsDevelopment() && request.Host.Port is { } p) builder.Port = p;
        builder.Path = path;
        return builder.Uri.AbsoluteUri;
    }
}
