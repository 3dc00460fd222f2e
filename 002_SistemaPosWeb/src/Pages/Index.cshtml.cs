/*
 * Runs the point-of-sale checkout page and the small JSON endpoints the browser calls around it. A
 * GET checks that the user has an open cash shift, loads the catalogue and settings through
 * LoadAsync, and can prefill the cart from a service appointment or a restaurant order, or show
 * the receipt of a finished sale. The browser keeps one autosaved draft per user and a list of
 * held sales, stored under DraftUserKey. The POST deserializes the cart, payment parts and
 * delivery data and passes them to CheckoutService, then redirects to the receipt. Options changes
 * and checkout both carry a settings version so that stale settings are refused.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages;

public partial class IndexModel(PosDbContext db, CheckoutService checkout,
    Microsoft.Extensions.Logging.ILogger<IndexModel> logger, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,
    TenantContext tenant) : PageModel
{
    /// <summary>
    /// The primary-constructor parameters are copied into mutable fields, so the members below read
    /// these fields rather than the parameters.
    /// </summary>
    private PosDbContext db = db;
    private CheckoutService checkout = checkout;
    private Microsoft.Extensions.Logging.ILogger<IndexModel> logger = logger;
    private Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment = environment;
    private TenantContext tenant = tenant;
    /// <summary>
    /// These tenant flags choose which extra lists LoadAsync fills and whether GET prefills the
    /// cart from an appointment.
    /// </summary>
    public bool IsServices => tenant.IsServices;
    public bool IsCarWash => tenant.IsCarWash;
    public bool IsVeterinary => tenant.IsVeterinary;
    public List<RestaurantTable> ServiceChairs { get; protected set; } = [];
    public List<EmployeeProfile> ServiceProfessionals { get; protected set; } = [];
    public List<DeliveryZone> DeliveryZones { get; protected set; } = [];
    [BindProperty]
    public string? DeliveryJson { get; set; }
    public bool Demo { get; protected set; }
    public List<Product> Products { get; protected set; } = [];
    public HashSet<int> BestSellerIds { get; protected set; } = [];
    public Dictionary<int, ProductPrice> Prices { get; protected set; } = [];
    /// <summary>
    /// Products missing from Prices, for example inactive ones, are quoted against an empty
    /// promotion list instead of throwing a KeyNotFoundException.
    /// </summary>
    public ProductPrice PriceFor(Product product) =>
        Prices.TryGetValue(product.Id, out var price) ? price : PromotionPricing.Quote(product, []);
    public List<Customer> Customers { get; protected set; } = [];
    /// <summary>
    /// These defaults stay in place only until LoadAsync replaces them with the tenant's configured
    /// methods and providers.
    /// </summary>
    public List<PaymentChoice> PaymentMethods { get; protected set; } = PaymentConfiguration.Defaults.ToList();
    public List<TransferChoice> TransferProviders { get; protected set; } = PaymentConfiguration.DefaultProviders.ToList();
    public List<RestaurantModifierGroup> ModifierGroups { get; protected set; } = [];
    public Sale? ReceiptSale { get; protected set; }
    public string? ReceiptProfessionalName { get; protected set; }
    public ServiceAppointment? VeterinaryReceiptAppointment { get; protected set; }
    public RestaurantOrder? RestaurantOrderCheckout { get; protected set; }
    public List<SalePayment> ReceiptPayments { get; protected set; } = [];
    [BindProperty]
    public Guid? TransferProviderId { get; set; }
    [BindProperty]
    public int? CustomerId { get; set; }
    public SaleSettings SaleSettings { get; protected set; } = new();
    [BindProperty]
    public bool IsDelivery { get; set; }
    [BindProperty]
    public string TipMode { get; set; } = "Manual";
    [BindProperty]
    public decimal TipPercent { get; set; }
    public async Task<IActionResult> OnGetTipDefaultAsync()
    {
        // no-store stops the browser from reusing a cached tip default after the settings have
        // changed.
        Response.Headers.CacheControl = "no-store";
        var s = await SalePricing.SettingsAsync(db);
        return new JsonResult(new { basisPoints = s.TipDefaultBasisPoints });
    }
    [BindProperty]
    public decimal? TipAmount { get; set; } = 0m;
    [BindProperty]
    public string DiscountMode { get; set; } = "Ninguna";
    [BindProperty]
    public decimal? DiscountPercent { get; set; }
    [BindProperty]
    public decimal? DiscountAmount { get; set; }
    [BindProperty]
    public Guid SettingsVersion { get; set; }
    [BindProperty]
    public string CartJson { get; set; } = "[]";
    /// <summary>
    /// Every page instance starts with a fresh id. The draft endpoints and checkout use it to tie a
    /// cart to a single sale.
    /// </summary>
    [BindProperty]
    public Guid RequestId { get; set; } = Guid.NewGuid();
    [BindProperty]
    public string PaymentMethod { get; set; } = "Efectivo";
    [BindProperty]
    public decimal? Received { get; set; }
    [BindProperty]
    public string PaymentPartsJson { get; set; } = "[]";
    [BindProperty]
    public int? ChairId { get; set; }
    [BindProperty]
    public int? ProfessionalId { get; set; }
    [BindProperty]
    public int? CreditDays { get; set; }
    [BindProperty]
    public decimal? CreditInterestRate { get; set; }
    [BindProperty]
    public int? CreditInstallments { get; set; } = 1;
    [BindProperty]
    public DateTime? CreditDueDate { get; set; }
    [BindProperty(SupportsGet = true)]
    public Guid? RestaurantOrderId { get; set; }
    [BindProperty(SupportsGet = true)]
    public int? AppointmentId { get; set; }
    public virtual async Task<IActionResult> OnGetAsync(int? receiptId, Guid? restaurantOrderId = null, int? appointmentId = null)
    {
        // An anonymous visitor on a known tenant goes to the shop. A signed-in user without an
        // open shift must open one before selling.
        if (User.Identity?.IsAuthenticated != true && tenant.Current is not null)
            return RedirectToPage("/Tienda/Index");
        if (User.Identity?.IsAuthenticated == true && !await HasOpenShiftAsync())
            return RedirectToPage("/Turnos/Index", new { required = true });
        // LoadAsync has to run first, because the prefill steps below look products up in Products
        // and Prices.
        await LoadAsync();
        RestaurantOrderId = restaurantOrderId;
        AppointmentId = appointmentId;
        if ((IsServices || IsVeterinary) && appointmentId is > 0)
        {
            // Only appointments that are in progress or finished can be charged. Any other status
            // leaves the cart empty.
            var appointment = await db.ServiceAppointments.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == appointmentId && (x.Status == "En atención" || x.Status == "Finalizada"));
            if (appointment is not null)
            {
                CustomerId = appointment.CustomerId;
                AppointmentId = appointment.Id;
                ProfessionalId = appointment.ProfessionalId;
                ChairId = appointment.ChairId;
                var serviceIds = new List<int> { appointment.ServiceId };
                var complementIds = new List<int>();
                try
                {
                    // The metadata is read only when it is an object. When a "services" array is
                    // present it replaces the base ServiceId instead of adding to it, and entries
                    // that are not integers, or are repeated, are dropped. For example,
                    // {"services":[3,3,5],"complements":[7]} yields SERVICIO-3, SERVICIO-5 and
                    // COMPLEMENTO-7. An array, such as the "[]" fallback, keeps only
                    // appointment.ServiceId.
                    using var document = System.Text.Json.JsonDocument.Parse(appointment.ComplementServiceIdsJson ?? "[]");
                    if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (document.RootElement.TryGetProperty("services", out var additionalServices) && additionalServices.ValueKind == System.Text.Json.JsonValueKind.Array)
                            serviceIds = [.. additionalServices.EnumerateArray().Where(x => x.TryGetInt32(out _)).Select(x => x.GetInt32()).Distinct()];
                        if (document.RootElement.TryGetProperty("complements", out var complements) && complements.ValueKind == System.Text.Json.JsonValueKind.Array)
                            complementIds = [.. complements.EnumerateArray().Where(x => x.TryGetInt32(out _)).Select(x => x.GetInt32()).Distinct()];
                    }
                }
                catch (System.Text.Json.JsonException) { /* Malformed historical metadata must not stop cashier access. */ }
                // The codes are matched without regard to case, and each matching active product
                // goes into the cart with quantity 1.
                var codes = serviceIds.Select(x => $"SERVICIO-{x}").Concat(complementIds.Select(x => $"COMPLEMENTO-{x}")).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The Prices[x.Id] lookups cannot miss, because LoadAsync builds Prices from every
                // product in Products.
                CartJson = System.Text.Json.JsonSerializer.Serialize(Products
                    .Where(x => codes.Contains(x.Code))
                    .Select(x => new { productId = x.Id, quantity = 1, promotionToken = Prices[x.Id].Token, promotionCents = Prices[x.Id].Price }));
                // A new request id keeps this prefilled cart apart from any earlier sale attempt.
                RequestId = Guid.NewGuid();
            }
        }
        if (restaurantOrderId is not null)
        {
            // Delivered orders can be charged, and car wash tenants may also charge finished ones.
            // Any other order sends the user back to the board they came from.
            RestaurantOrderCheckout = await db.RestaurantOrders.AsNoTracking().Include(x => x.Lines)
                .SingleOrDefaultAsync(x => x.Id == restaurantOrderId && (x.Status == "Entregada" || (tenant.IsCarWash && x.Status == "Terminado")));
            if (RestaurantOrderCheckout is null) return RedirectToPage(tenant.IsCarWash ? "/Lavadero/Patio" : "/Restaurante/Comandas");
            // Car wash orders may carry an optional customer document in the order
            // note. Preserve that reference at checkout.
            if (tenant.IsCarWash)
            {
                // The note is split on '|' and the first segment starting with "ClienteDoc:" is
                // kept after the prefix is removed. For example, "X|ClienteDoc: 123" gives "123".
                // When there is no such segment, CustomerId is cleared.
                var customerDocument = RestaurantOrderCheckout.Note.Split('|', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(x => x.StartsWith("ClienteDoc:", StringComparison.OrdinalIgnoreCase))?["ClienteDoc:".Length..].Trim();
                CustomerId = string.IsNullOrWhiteSpace(customerDocument)
                    ? null
                    : await db.Customers.Where(x => x.Document == customerDocument).Select(x => (int?)x.Id).SingleOrDefaultAsync();
            }
            // Lines without a product, with a non-positive quantity, or with a product that is no
            // longer priced are left out of the cart.
            CartJson = System.Text.Json.JsonSerializer.Serialize(RestaurantOrderCheckout.Lines
                .Where(x => x.ProductId is not null && x.Quantity > 0 && Prices.ContainsKey(x.ProductId.Value))
                .Select(x => new { productId = x.ProductId!.Value, quantity = x.Quantity, promotionToken = Prices[x.ProductId.Value].Token }));
            RequestId = Guid.NewGuid();
        }
        if (receiptId is > 0)
        {
            if (IsVeterinary) await VeterinarySchema.EnsureAsync(db);
            // A receipt id that matches no sale simply renders the normal page with no receipt.
            ReceiptSale = await db.Sales.AsNoTracking().Include(x => x.Lines).SingleOrDefaultAsync(x => x.Id == receiptId);
            if (ReceiptSale is not null)
            {
                ReceiptPayments = await db.SalePayments.AsNoTracking().Where(x => x.SaleId == ReceiptSale.Id).OrderBy(x => x.Id).ToListAsync();
                if (IsVeterinary && ReceiptSale.VeterinaryAppointmentId is > 0)
                    VeterinaryReceiptAppointment = await db.ServiceAppointments.AsNoTracking()
                        .SingleOrDefaultAsync(x => x.Id == ReceiptSale.VeterinaryAppointmentId);
                // The sale's own professional wins. Otherwise the professional of the linked
                // veterinary appointment is used.
                var receiptProfessionalId = ReceiptSale.ProfessionalId ?? VeterinaryReceiptAppointment?.ProfessionalId;
                if (receiptProfessionalId is > 0)
                    ReceiptProfessionalName = await db.EmployeeProfiles.AsNoTracking()
                        .Where(x => x.Id == receiptProfessionalId)
                        .Select(x => x.FullName).SingleOrDefaultAsync();
            }
        }
        return Page();
    }

    public async Task<IActionResult> OnPostOptionsAsync(bool vatEnabled, bool deliveryEnabled, string? deliveryPrice, Guid version)
    {
        // Returns 401 for anonymous users and for requests that have no resolved tenant.
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty)
            return Unauthorized();
        var price = (deliveryPrice ?? string.Empty).Trim();
        decimal parsedPrice = default;
        // An empty price counts as valid and leaves parsedPrice at 0. Invariant culture is tried
        // before es-CO, so "12.50" is read as 12.50.
        bool validPrice = string.IsNullOrWhiteSpace(price)
            || decimal.TryParse(price, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out parsedPrice)
            || decimal.TryParse(price, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("es-CO"), out parsedPrice);
        // Accepts 0 to 10,000,000 with at most two decimals. For example, "12.505" is rejected
        // because rounding changes it.
        if (!validPrice || parsedPrice < 0m || parsedPrice > 10000000m || parsedPrice != decimal.Round(parsedPrice, 2))
            return BadRequest(new { message = "Ingresa un precio de domicilio válido, con hasta dos decimales." });
        var row = await db.SaleSettings.SingleOrDefaultAsync();
        // Optimistic concurrency: the client must send the version it loaded. When no settings row
        // exists yet, the expected version is Guid.Empty.
        if ((row?.Version ?? Guid.Empty) != version)
            return BadRequest(new { message = "La configuración cambió. Recarga el panel." });
        // The first save creates the settings row for the current tenant.
        if (row == null) { row = new SaleSettings { TenantId = db.CurrentTenantId }; db.SaleSettings.Add(row); }
        if (row.VatBasisPoints == 0) row.VatBasisPoints = 1900; // Colombia 19%; stored as whole basis points.
        row.VatEnabled = vatEnabled;
        row.DeliveryEnabled = deliveryEnabled;
        // The two-decimal check above makes this cast exact. For example, 12.50 becomes 1250.
        row.DeliveryBaseCents = (long)(parsedPrice * 100m);
        // A new version makes every other open panel's version stale, so those panels get the
        // reload message.
        row.Version = Guid.NewGuid();
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // A failed save, for instance two first-time inserts racing each other, is reported as
            // a request to reload instead of a server error.
            return BadRequest(new { message = "No se pudo guardar; recarga la configuración." });
        }
        return new JsonResult(new
        {
            version = row.Version,
            row.VatEnabled,
            row.DeliveryEnabled,
            basisPoints = row.VatBasisPoints,
            centsBase = row.DeliveryBaseCents
        });
    }

    /// <summary>Per-user draft key: the trimmed, lower-cased user name.</summary>
    private string DraftUserKey => User.Identity?.Name?.Trim().ToLowerInvariant() ?? "";

    public async Task<IActionResult> OnGetDraftAsync()
    {
        // Draft endpoints need an authenticated user, a resolved tenant and a non-blank user key.
        // Otherwise they return 401.
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty || string.IsNullOrWhiteSpace(DraftUserKey)) return Unauthorized();
        var draft = await db.SaleDrafts.AsNoTracking().SingleOrDefaultAsync(x => x.UserKey == DraftUserKey);
        // A sale can be finalized online and then lose the connection before the
        // browser clears its shared draft. Never resurrect an already-finalized
        // request: the local POS would otherwise start by reporting a duplicate.
        if (draft is not null && await db.Sales.AsNoTracking().AnyAsync(x => x.RequestId == draft.RequestId))
        {
            // The draft is queried again with tracking, because the earlier AsNoTracking copy
            // cannot be removed through the context.
            var finalizedDraft = await db.SaleDrafts.SingleOrDefaultAsync(x => x.UserKey == DraftUserKey);
            if (finalizedDraft is not null) { db.SaleDrafts.Remove(finalizedDraft); await db.SaveChangesAsync(); }
            draft = null;
        }
        // Returns JSON null when there is no draft, so the client starts an empty cart.
        return new JsonResult(draft is null ? null : new { draft.RequestId, draft.CartJson, draft.CustomerId, draft.PaymentMethod, draft.TransferProviderId, draft.IsDelivery, draft.DeliveryJson, tipCents = draft.TipCents, tipMode = draft.TipMode, tipPercent = draft.TipPercent, received = draft.Received, draft.UpdatedUtc });
    }

    public async Task<IActionResult> OnPostDraftAsync(string cartJson, Guid requestId, int? customerId, string paymentMethod, Guid? transferProviderId, bool isDelivery, decimal received, string? deliveryJson, decimal tipAmount = 0m, string tipMode = "Manual", decimal tipPercent = 0m)
    {
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty || string.IsNullOrWhiteSpace(DraftUserKey)) return Unauthorized();
        // Limits: cart JSON up to 30,000 characters, a non-empty request id, and a received amount
        // from 0 to 1,000,000,000 with at most two decimals.
        if (string.IsNullOrWhiteSpace(cartJson) || cartJson.Length > 30000 || requestId == Guid.Empty || received < 0m || received > 1000000000m || decimal.Round(received, 2) != received)
            return BadRequest();
        if (!SistemaPos.Web.Services.TipCalculation.Valid(tipMode, tipPercent))
            return BadRequest();
        // The delivery JSON is capped at 2,000 characters. The tip must lie between 0 and
        // 10,000,000 with at most two decimals.
        if ((deliveryJson?.Length ?? 0) > 2000 || tipAmount < 0m || tipAmount > 10000000m || decimal.Round(tipAmount, 2) != tipAmount)
            return BadRequest();
        // Upsert: each user key has at most one draft, and the first save creates it for the
        // current tenant.
        var draft = await db.SaleDrafts.SingleOrDefaultAsync(x => x.UserKey == DraftUserKey);
        if (draft is null) { draft = new() { TenantId = db.CurrentTenantId, UserKey = DraftUserKey }; db.SaleDrafts.Add(draft); }
        draft.RequestId = requestId; draft.CartJson = cartJson; draft.CustomerId = customerId;
        // A null payment method falls back to cash, matching the page default.
        draft.PaymentMethod = paymentMethod ?? "Efectivo";
        draft.TransferProviderId = transferProviderId; draft.TipMode = tipMode; draft.TipPercent = tipPercent;
        // The tip is stored as DeliveryService.Money's result in TipCents, while Received keeps
        // its decimal form.
        draft.TipCents = DeliveryService.Money(tipAmount);
        draft.IsDelivery = isDelivery; draft.DeliveryJson = deliveryJson;
        draft.Received = received; draft.UpdatedUtc = DateTime.UtcNow;
        // Each save issues a new version and timestamp, which the client receives in the response.
        draft.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
        return new JsonResult(new { version = draft.Version, updatedUtc = draft.UpdatedUtc });
    }

    public async Task<IActionResult> OnPostClearDraftAsync()
    {
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty || string.IsNullOrWhiteSpace(DraftUserKey)) return Unauthorized();
        var draft = await db.SaleDrafts.SingleOrDefaultAsync(x => x.UserKey == DraftUserKey);
        // Clearing a missing draft still reports ok, so repeated clears are harmless.
        if (draft is not null) { db.SaleDrafts.Remove(draft); await db.SaveChangesAsync(); }
        return new JsonResult(new { ok = true });
    }

    public async Task<IActionResult> OnGetHeldSalesAsync()
    {
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty || string.IsNullOrWhiteSpace(DraftUserKey)) return Unauthorized();
        // Returns only the user's own held sales, newest first and at most 20.
        var items = await db.HeldSales.AsNoTracking().Where(x => x.UserKey == DraftUserKey).OrderByDescending(x => x.UpdatedUtc).Take(20)
            .Select(x => new { x.Id, x.Label, x.UpdatedUtc, CartJson = x.CartJson }).ToListAsync();
        // The total is the summed item quantity in each held cart, not a money amount.
        return new JsonResult(items.Select(x => new { x.Id, x.Label, x.UpdatedUtc, total = System.Text.Json.JsonSerializer.Deserialize<List<CartItem>>(x.CartJson)!.Sum(i => i.Quantity) }));
    }

    public async Task<IActionResult> OnGetResumeHeldSaleAsync(Guid id)
    {
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty || string.IsNullOrWhiteSpace(DraftUserKey)) return Unauthorized();
        // Filtering on both id and user key means a user cannot resume another user's held sale.
        var held = await db.HeldSales.SingleOrDefaultAsync(x => x.Id == id && x.UserKey == DraftUserKey);
        if (held is null) return NotFound();
        var result = new { held.Id, held.RequestId, held.CartJson, held.CustomerId, held.PaymentMethod, held.TransferProviderId, held.IsDelivery, held.DeliveryJson, tipCents = held.TipCents, tipMode = held.TipMode, tipPercent = held.TipPercent, received = held.Received };
        // Resuming removes the held sale, so each held sale can be resumed only once.
        db.HeldSales.Remove(held);
        await db.SaveChangesAsync();
        return new JsonResult(result);
    }

    public async Task<IActionResult> OnPostDeleteHeldSaleAsync(Guid id)
    {
        if (User.Identity?.IsAuthenticated != true || db.CurrentTenantId == Guid.Empty || string.IsNullOrWhiteSpace(DraftUserKey)) return Unauthorized();
        var held = await db.HeldSales.SingleOrDefaultAsync(x => x.Id == id && x.UserKey == DraftUserKey);
        if (held is not null) { db.HeldSales.Remove(held); await db.SaveChangesAsync(); }
        return new JsonResult(new { ok = true });
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, which suits the
    /// browser's cart and payment JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Charges the cart. Success opens the receipt; a refused sale stays on the page with its cart
    /// and the reason.
    /// </summary>
    public virtual async Task<IActionResult> OnPostAsync()
    {
        // The shift is checked again on POST, because a shift may close after the page was loaded.
        if (!await HasOpenShiftAsync()) return RedirectToPage("/Turnos/Index", new { required = true });
        try
        {
            // Blank cart or payment JSON counts as an empty list. A delivery checkout with blank
            // or null delivery data fails with a CheckoutException.
            var items = System.Text.Json.JsonSerializer.Deserialize<List<CartItem>>(string.IsNullOrWhiteSpace(CartJson) ? "[]" : CartJson, Json) ?? [];
            var parts = System.Text.Json.JsonSerializer.Deserialize<List<PaymentPart>>(string.IsNullOrWhiteSpace(PaymentPartsJson) ? "[]" : PaymentPartsJson, Json) ?? [];
            var delivery = IsDelivery
                ? System.Text.Json.JsonSerializer.Deserialize<DeliveryRequest>(string.IsNullOrWhiteSpace(DeliveryJson) ? "null" : DeliveryJson, Json) ?? throw new CheckoutException("Completa los datos del domicilio.")
                : null;
            // The discount value depends on the mode: "Porcentaje" sends the percent and every
            // other mode sends the amount. A credit due date is moved to the last tick of that
            // local day (the date plus one day minus one tick) and then converted with ToUtc.
            // Missing received, tip and installment values become 0, 0 and 1.
            var saleId = await checkout.CompleteAsync(RequestId, items, PaymentMethod, DeliveryService.Money(Received ?? 0), User.Identity!.Name!,
                CustomerId, TransferProviderId, parts, delivery, TipMode, TipPercent, TipAmount ?? 0,
                DiscountMode, DiscountMode == "Porcentaje" ? DiscountPercent ?? 0 : DiscountAmount ?? 0,
                ProfessionalId, ChairId, AppointmentId, IsVeterinary, RestaurantOrderId, SettingsVersion,
                CreditDays, CreditInstallments ?? 1, CreditInterestRate ?? 0, CreditDueDate is { } due ? DeliveryService.ToUtc(due.Date.AddDays(1).AddTicks(-1)) : null);
            // Redirecting with receiptId lets OnGetAsync load and show the receipt, and reloading
            // the page does not post the sale again.
            return RedirectToPage("/Index", new { receiptId = saleId });
        }
        catch (Exception ex) when (ex is CheckoutException or System.Text.Json.JsonException)
        {
            // Only refusals and malformed JSON are caught here. Any other exception propagates.
            logger.LogInformation("Venta rechazada: {Message}", ex.Message);
            var message = ex is CheckoutException ? ex.Message : "El carrito no es válido. Recarga el punto de venta.";
            ModelState.AddModelError("", message);
            TempData["ToastError"] = message;
            // The display lists are not bound from the form, so they are reloaded. Bound fields
            // such as CartJson keep the cashier's cart on the re-rendered page.
            await LoadAsync();
            return Page();
        }
    }

    /// <summary>The catalogue with today's prices, customers, payment choices and the settings.</summary>
    private async Task LoadAsync()
    {
        SaleSettings = await SalePricing.SettingsAsync(db);
        // The version is sent back with the checkout form so CheckoutService can refuse a sale
        // priced against settings that have since changed.
        SettingsVersion = SaleSettings.Version;
        Products = await db.Products.AsNoTracking().Where(p => p.Active).OrderBy(p => p.Name).ToListAsync();
        var promotions = await PromotionPricing.CurrentAsync(db, Products.Select(p => p.Id));
        // Every active product gets a price entry, which the prefill code in OnGetAsync relies on.
        Prices = Products.ToDictionary(p => p.Id, p => PromotionPricing.Quote(p, promotions));
        // The best sellers are the eight product ids with the highest total quantity across all
        // sale lines.
        BestSellerIds = (await db.SaleLines.AsNoTracking().GroupBy(l => l.ProductId)
            .OrderByDescending(g => g.Sum(l => l.Quantity)).Select(g => g.Key).Take(8).ToListAsync()).ToHashSet();
        Customers = await db.Customers.AsNoTracking().Where(c => c.Active).OrderBy(c => c.Name).ToListAsync();
        PaymentMethods = await PaymentConfiguration.MethodsAsync(db);
        TransferProviders = await PaymentConfiguration.ProvidersAsync(db);
        // Delivery zones are loaded only when delivery is enabled, and the list stays empty
        // otherwise.
        if (SaleSettings.DeliveryEnabled)
            DeliveryZones = await db.DeliveryZones.AsNoTracking().Where(z => z.Active).OrderBy(z => z.DisplayOrder).ThenBy(z => z.Name).ToListAsync();
        if (tenant.IsRestaurant)
            ModifierGroups = await db.RestaurantModifierGroups.AsNoTracking().Include(g => g.Options).Where(g => g.Active).OrderBy(g => g.Name).ToListAsync();
        if (IsServices || IsCarWash || IsVeterinary)
        {
            ServiceChairs = await db.RestaurantTables.AsNoTracking().Where(t => t.Active).OrderBy(t => t.Name).ToListAsync();
            // Administrators and cashiers are left out, so only service staff can be picked as
            // professionals.
            ServiceProfessionals = await db.EmployeeProfiles.AsNoTracking().Where(e => e.Active && e.Role != "Administrador" && e.Role != "Cajero").OrderBy(e => e.FullName).ToListAsync();
        }
    }

    private async Task<bool> HasOpenShiftAsync()
    {
        // A missing or non-numeric NameIdentifier claim counts as having no open shift.
        if (int.TryParse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var operatorId))
            return await db.CashShifts.AsNoTracking().AnyAsync(x => x.OperatorId == operatorId && x.Status == "Abierto");
        return false;
    }
}
