/*
 * Answers an administrator's free-text question about their business by sending it, together with
 * a JSON snapshot of the tenant's sales, inventory, expenses and credit, to an OpenAI-style chat
 * completions endpoint. OnPostAsync first charges the tenant's AI quota, then reads the per-tenant
 * settings file, lets enabled platform settings override provider, model and base URL, and
 * resolves and decrypts the API key. It then runs a series of read-only queries, serializes their
 * results into one summary, posts it with the question, and returns the first choice's text as
 * answer. Failures along the way return JSON message errors with 400, 429 or the provider's status
 * code.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SistemaPos.Web.Pages.Configuracion;

[Authorize(Roles = "Administrador")]
public sealed class AsistenteModel : PageModel
{
    /// <summary>
    /// Shape of the per-tenant JSON file at FilePath; ApiKey holds data-protected ciphertext, since
    /// every path that uses the file's key passes it through protector.Unprotect.
    /// </summary>
    private sealed class Stored
    {
        public string? ApiKey { get; set; }
        public string? BaseUrl { get; set; }
        public string? Model { get; set; }
        public string? Provider { get; set; }
    }

    private readonly PosDbContext db;
    private readonly IWebHostEnvironment environment;
    private readonly Tenancy.TenantContext tenant;
    private readonly IConfiguration configuration;
    private readonly PlatformAiSettingsService platformAi;
    private readonly PlatformAiTenantLimitService aiLimits;
    private readonly IDataProtector protector;

    public AsistenteModel(PosDbContext db, IWebHostEnvironment environment, IDataProtectionProvider protection, Tenancy.TenantContext tenant, IConfiguration configuration, PlatformAiSettingsService platformAi, PlatformAiTenantLimitService aiLimits)
    {
        this.db = db;
        this.environment = environment;
        this.tenant = tenant;
        this.configuration = configuration;
        this.platformAi = platformAi;
        this.aiLimits = aiLimits;
        // Unprotect only succeeds on values protected under this same purpose string, so changing
        // it makes previously saved keys fail to decrypt.
        protector = protection.CreateProtector("Draredor.AiProvider.v1");
    }

    /// <summary>
    /// One settings file per tenant, named by the tenant id formatted with "N", under
    /// App_Data/ai-settings in the content root.
    /// </summary>
    private string FilePath => Path.Combine(environment.ContentRootPath, "App_Data", "ai-settings", $"{tenant.Id:N}.json");

    public async Task<IActionResult> OnPostAsync(string message, string model)
    {
        if (string.IsNullOrWhiteSpace(message)) return BadRequest(new { message = "Escribe una consulta." });
        // The quota is charged up front with an estimated cost of four tokens per character, never
        // below 1000: a 100-character question costs 1000, a 600-character one 2400.
        var (allowed, limits) = await aiLimits.TryConsumeAsync(tenant.Id, Math.Max(1000, message.Length * 4));
        // Both a spent daily quota and a disabled feature answer 429; limits.Enabled only picks
        // the message.
        if (!allowed) return StatusCode(StatusCodes.Status429TooManyRequests, new { message = limits.Enabled ? "Has alcanzado el límite diario de consultas o tokens para este negocio." : "La IA está desactivada para este negocio." });
        // Without a settings file the defaults are the draredor provider and the z.ai base URL
        // with no key, which later leads to the configuration key.
        var stored = System.IO.File.Exists(FilePath) ? JsonSerializer.Deserialize<Stored>(await System.IO.File.ReadAllTextAsync(FilePath)) : new Stored { Provider = "draredor", BaseUrl = "https://api.z.ai/api/paas/v4" };
        var platform = await platformAi.LoadAsync();
        string? platformKey = platform?.Enabled == true ? await platformAi.GetApiKeyAsync() : null;
        // Platform settings replace provider, model and base URL only when the platform is enabled
        // and has a non-blank key; the file's ApiKey is left in place but is not chosen while
        // platformKey is non-null.
        if (platform is not null && !string.IsNullOrWhiteSpace(platformKey)) { stored!.Provider = platform.Provider; stored.Model = platform.Model; stored.BaseUrl = platform.BaseUrl; }
        var provider = stored?.Provider ?? "draredor";
        var draredorKey = configuration["AI:Draredor:ApiKey"];
        // The in-app platform key supersedes legacy environment/user secrets.
        var storedKey = string.IsNullOrWhiteSpace(draredorKey)
            && !string.IsNullOrWhiteSpace(stored?.ApiKey);
        // Key priority: the platform key, then for "draredor" the configuration key unless it is
        // blank, otherwise the key from the tenant file.
        var raw = platformKey ?? (provider == "draredor" && !storedKey ? draredorKey : stored?.ApiKey);
        // Also reached when the platform returns a blank key, since a non-null platformKey is
        // taken even when empty.
        if (string.IsNullOrWhiteSpace(raw)) return BadRequest(new { message = "Configura primero la IA en Configuración → Asistente de IA." });
        string key;
        // Only the platform key and a configuration key used for draredor are plain text; every
        // key taken from the tenant file is unprotected first. Example: provider draredor with a
        // blank configuration key and a file key makes storedKey true, so the file key is
        // decrypted; any other provider always decrypts. A failed Unprotect maps to 400.
        try { key = platformKey is not null ? platformKey : storedKey || provider != "draredor" ? protector.Unprotect(raw) : raw; }
        catch { return BadRequest(new { message = "No se pudo descifrar la configuración de IA. Vuelve a guardar la API key." }); }

        // Day and month boundaries are computed in local time and converted to UTC, so today is
        // start to end, and the month runs from local midnight on the 1st up to the end of today.
        var local = DeliveryService.LocalToday; var start = DeliveryService.ToUtc(local); var end = DeliveryService.ToUtc(local.AddDays(1)); var monthStart = DeliveryService.ToUtc(new DateTime(local.Year, local.Month, 1));
        // Every sales query excludes sales with any returned amount and those whose CreditStatus
        // is Anulada, so a partially returned sale drops out entirely rather than being netted.
        var sales = await db.Sales.AsNoTracking().Where(x => x.CreatedUtc >= start && x.CreatedUtc < end && x.ReturnedCents == 0 && x.CreditStatus != "Anulada").Select(x => new { x.Id, x.CreatedUtc, x.TotalCents, x.IsCredit, x.CustomerName }).ToListAsync();
        var monthSales = await db.Sales.AsNoTracking().Where(x => x.CreatedUtc >= monthStart && x.CreatedUtc < end && x.ReturnedCents == 0 && x.CreditStatus != "Anulada").Select(x => new { x.TotalCents }).ToListAsync();
        // Starts 30 days before today's start, so it spans 31 local days including today.
        var recentSales = await db.Sales.AsNoTracking().Where(x => x.CreatedUtc >= start.AddDays(-30) && x.CreatedUtc < end && x.ReturnedCents == 0 && x.CreditStatus != "Anulada").Select(x => new { x.CreatedUtc, x.TotalCents }).ToListAsync();
        // Low stock means tracked stock of 5 or fewer, capped at 50 rows.
        var low = await db.Products.AsNoTracking().Where(x => x.Active && x.TrackStock && x.Stock <= 5).Select(x => new { x.Name, x.Code, x.Stock }).Take(50).ToListAsync();
        // Up to 150 active products with no ordering, so which ones appear is left to the database
        // once the catalog is larger.
        var products = await db.Products.AsNoTracking().Where(x => x.Active).Select(x => new { x.Name, x.Code, x.Category, x.Stock, x.PriceCents, x.TrackStock }).Take(150).ToListAsync();
        // Top 20 products of the month by summed quantity, grouped by the name and code stored on
        // each sale line, over the same sale filter.
        var top = await db.SaleLines.AsNoTracking().Join(db.Sales.AsNoTracking(), line => line.SaleId, sale => sale.Id, (line, sale) => new { line, sale }).Where(x => x.sale.CreatedUtc >= monthStart && x.sale.CreatedUtc < end && x.sale.ReturnedCents == 0 && x.sale.CreditStatus != "Anulada").GroupBy(x => new { x.line.ProductName, x.line.ProductCode }, x => x.line).OrderByDescending(grouped => grouped.Sum(x => x.Quantity)).Select(grouped => new { grouped.Key.ProductName, grouped.Key.ProductCode, quantity = grouped.Sum(x => x.Quantity) }).Take(20).ToListAsync();
        // Only the 50 most recent rows are listed; the month total covers every expense of the month.
        var monthExpenses = db.Expenses.AsNoTracking().Where(x => x.CreatedUtc >= monthStart && x.CreatedUtc < end);
        var expenses = await monthExpenses.Select(x => new { x.Category, x.Description, x.AmountCents, x.CreatedUtc }).OrderByDescending(x => x.CreatedUtc).Take(50).ToListAsync();
        var monthExpenseCents = await monthExpenses.SumAsync(x => x.AmountCents);
        // Open credit has no date filter, so it covers every period. At most 50 sales are listed;
        // the count and balance cover them all.
        var openCredit = db.Sales.AsNoTracking().Where(x => x.IsCredit && x.CreditBalanceCents > 0);
        var dueCreditSales = await openCredit.Select(x => new { x.Id, x.CustomerName, x.CreditBalanceCents, x.CreditDueUtc }).Take(50).ToListAsync();
        var dueCreditCount = await openCredit.CountAsync();
        var dueCreditCents = await openCredit.SumAsync(x => x.CreditBalanceCents);
        var customerCount = await db.Customers.AsNoTracking().CountAsync(x => x.Active);
        var supplierCount = await db.Suppliers.AsNoTracking().CountAsync(x => x.Active);
        var openPurchaseOrders = await db.PurchaseOrders.AsNoTracking().CountAsync(x => !x.FullyReceived);
        // Grouped in memory by local date, so a UTC timestamp after local midnight lands on the
        // right day; days without sales are absent rather than zero. Cents become pesos by
        // dividing by 100m, e.g. 1250050 cents is 12500.50.
        var byDay = recentSales.GroupBy(x => DeliveryService.LocalTime(x.CreatedUtc).Date).OrderBy(x => x.Key).Select(x => new { fecha = x.Key.ToString("yyyy-MM-dd"), cantidad = x.Count(), totalCOP = (decimal)x.Sum(s => s.TotalCents) / 100m });
        // In ventas_hoy, ultimas holds the 30 largest of today's sales by total, not the latest,
        // and mayorVentaCOP is guarded because Max throws on an empty list; fecha stays in UTC.
        var summary = JsonSerializer.Serialize(new
        {
            hoy = local.ToString("yyyy-MM-dd"),
            mes = local.ToString("yyyy-MM"),
            ventas_hoy = new { cantidad = sales.Count, totalCOP = (decimal)sales.Sum(x => x.TotalCents) / 100m, mayorVentaCOP = sales.Count == 0 ? 0m : (decimal)sales.Max(x => x.TotalCents) / 100m, ultimas = sales.OrderByDescending(x => x.TotalCents).Take(30).Select(x => new { id = x.Id, fecha = x.CreatedUtc, totalCOP = (decimal)x.TotalCents / 100m, credito = x.IsCredit, cliente = x.CustomerName }) },
            ventas_mes = new { cantidad = monthSales.Count, totalCOP = (decimal)monthSales.Sum(x => x.TotalCents) / 100m },
            ventas_ultimos_30_dias = byDay,
            inventario = new { cantidadProductos = products.Count, productosConStockBajo = low, productos = products },
            mas_vendidos_mes = top,
            gastos_mes = new { totalCOP = (decimal)monthExpenseCents / 100m, recientes = expenses },
            creditos = new { cantidadPendiente = dueCreditCount, saldoPendienteCOP = (decimal)dueCreditCents / 100m, ventasCreditoPendientes = dueCreditSales },
            conteos = new { clientes = customerCount, proveedores = supplierCount, comprasPendientes = openPurchaseOrders }
        });
        // A model from the request wins, then the stored or platform model, then glm-4.6.
        var modelName = !string.IsNullOrWhiteSpace(model) ? model : stored!.Model ?? "glm-4.6";
        // The first system message sets the rules, the second carries the summary, and the user's
        // trimmed question comes last.
        var body = JsonSerializer.Serialize(new
        {
            model = modelName,
            messages = new object[]
            {
                new { role = "system", content = "Eres el asistente interno de Draredor. Responde en español, con claridad y sin inventar cifras. Puedes analizar el resumen completo del negocio: ventas, inventario, productos, gastos y créditos. Usa únicamente los datos entregados; si un dato no está disponible, dilo claramente. Respeta las fechas de Colombia. Si ventas_hoy.cantidad es 0, indica que no hay ventas registradas hoy. No ejecutes cambios ni afirmes datos que no aparezcan en el resumen." },
                new { role = "system", content = "Resumen completo actual del negocio: " + summary },
                new { role = "user", content = message.Trim() }
            }
        });
        // A fresh client per request with a 45-second timeout; a timeout surfaces as an exception,
        // not as one of the JSON errors.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        // Trailing slashes are trimmed so a base URL ending in /v4/ still yields
        // /v4/chat/completions.
        using var request = new HttpRequestMessage(HttpMethod.Post, (stored!.BaseUrl ?? "https://api.z.ai/api/paas/v4").TrimEnd('/') + "/chat/completions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();
        // The provider's status code is passed through, but its response body is not.
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, new { message = "El proveedor de IA no pudo responder la consulta." });
        using var document = JsonDocument.Parse(payload);
        // Reads choices[0].message.content from the response; a null content gives the fallback
        // text, while a missing property throws.
        var text = document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "No se recibió respuesta.";
        return new JsonResult(new { answer = text });
    }
}
