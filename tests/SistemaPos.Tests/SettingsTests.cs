/*
 * These integration tests drive the store's settings pages through an HTTP client and then read
 * the database directly to check what was saved or sold. Each test starts its own WebStart host,
 * registers or seeds a store, and signs in before posting forms. The tests assert redirects and
 * page text from the responses, and they check stored values with queries that bypass the query
 * filters. Some checks follow a chain of steps: settings are saved, a point-of-sale sale is made,
 * and the stored totals or payment rows are compared with worked cent amounts.
 */
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// Pulls the hidden Input.Version value out of the rendered settings form so that the following
    /// save posts back the version the page showed.
    /// </summary>
    private static async Task<string> VersionAsync(HttpClient store, string page) =>
        System.Text.RegularExpressions.Regex.Match(await store.GetStringAsync(page), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;

    [Fact]
    public async Task The_vat_rate_applies_to_a_point_of_sale_sale()
    {
        using var web = new WebStart();
        // The third product from the helper is not needed here, so only the store client and the
        // coffee id are kept.
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "con-iva");
        // VAT is enabled at 19% and is not included in prices. A successful save redirects back to
        // the same page, and the next line asserts that redirect.
        var saved = await store.PostFormAsync("/Configuracion/Impuestos", new() { ["Input.Version"] = await VersionAsync(store, "/Configuracion/Impuestos"), ["Input.Enabled"] = "true", ["Input.Percent"] = "19", ["Input.Included"] = "false" });
        Assert.Equal("/Configuracion/Impuestos", saved.Location());

        Guid version = default;
        // The sale must carry the current settings version. It is read from the single
        // SaleSettings row after the save.
        await web.RunAsync(async db => version = (await db.SaleSettings.IgnoreQueryFilters().SingleAsync()).Version);
        var sold = await store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = $"[{{\"productId\":{coffee},\"quantity\":1}}]", ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = version.ToString(),
            ["PaymentMethod"] = "card", ["PaymentPartsJson"] = "[]"
        });
        // The receipt id is taken from the redirect URL after the receiptId= parameter and is used
        // to look up the stored sale.
        var id = int.Parse(sold.Location().Split("receiptId=")[1]);
        await web.RunAsync(async db =>
        {
            var sale = await db.Sales.IgnoreQueryFilters().SingleAsync(s => s.Id == id);
            // One coffee gives a 600,000-cent subtotal. At 19% added on top, the VAT is 114,000
            // and the total is 714,000 cents.
            Assert.Equal((600_000L, 114_000L, 714_000L), (sale.SubtotalCents!.Value, sale.VatCents, sale.TotalCents));
        });
    }

    [Fact]
    public async Task A_new_payment_method_and_transfer_provider_are_used_at_the_point_of_sale()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "medios");
        // A successful save redirects to the list pages. Each assertion checks that redirect
        // before the duplicate check runs.
        Assert.Equal("/Configuracion/Medios", (await store.PostFormAsync("/Configuracion/Medio", new() { ["Input.Name"] = "Datáfono", ["Input.Kind"] = "Tarjeta", ["Input.Active"] = "true" })).Location());
        Assert.Equal("/Configuracion/Transferencias", (await store.PostFormAsync("/Configuracion/Entidad", new() { ["Input.Name"] = "Movii", ["Input.Active"] = "true" })).Location());
        // Re-posting the provider as lowercase "movii" is refused, which shows that provider names
        // are compared without regard to case.
        Assert.Contains("Ya existe ese nombre", await (await store.PostFormAsync("/Configuracion/Entidad", new() { ["Input.Name"] = "movii", ["Input.Active"] = "true" })).TextAsync());

        string code = ""; Guid provider = default;
        await web.RunAsync(async db =>
        {
            // Each table holds exactly one row at this point, so SingleAsync finds the new
            // method's generated code and the provider id.
            code = (await db.PaymentMethodSettings.IgnoreQueryFilters().SingleAsync()).Code;
            provider = (await db.TransferProviders.IgnoreQueryFilters().SingleAsync()).Id;
        });
        // The two parts, 200,000 and 400,000 cents, add up to the coffee's 600,000. Each part is
        // written as its own payment row.
        var sold = await PointOfSaleTests.SellAsync(store, [new { productId = coffee, quantity = 1 }], "cash",
            parts: [new { method = code, amountCents = 200_000 }, new { method = "transfer", amountCents = 400_000, transferProviderId = provider }]);
        var id = int.Parse(sold.Location().Split("receiptId=")[1]);
        // Rows are ordered by Id, so the expected list follows the order of the parts. A transfer
        // row gets " · " and the provider name appended.
        await web.RunAsync(async db => Assert.Equal(["Datáfono", "Transferencia · Movii"],
            await db.SalePayments.IgnoreQueryFilters().Where(p => p.SaleId == id).OrderBy(p => p.Id).Select(p => p.MethodName + (p.TransferProviderName == null ? "" : " · " + p.TransferProviderName)).ToListAsync()));
    }

    [Fact]
    public async Task Delivery_is_turned_on_with_a_fee_and_the_summary_counts_the_period_sales()
    {
        using var web = new WebStart();
        var (store, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, "resumen");
        await PointOfSaleTests.SellAsync(store, [new { productId = coffee, quantity = 1 }], "card");
        await PointOfSaleTests.SellAsync(store, [new { productId = bread, quantity = 2 }], "card");

        // BasePrice is entered in whole pesos, so 5000 is stored as 500,000 cents, as the next
        // check shows.
        await store.PostFormAsync("/Configuracion/Domicilios", new() { ["Input.Version"] = await VersionAsync(store, "/Configuracion/Domicilios"), ["Input.Enabled"] = "true", ["Input.BasePrice"] = "5000" });
        await web.RunAsync(async db =>
        {
            var settings = await db.SaleSettings.IgnoreQueryFilters().SingleAsync();
            Assert.Equal((true, 500_000L), (settings.DeliveryEnabled, settings.DeliveryBaseCents));
        });

        var summary = await (await store.GetAsync("/Configuracion/Reportes?Period=daily")).TextAsync();
        // The daily report is expected to show 26,000 in total. With the 6,000 coffee this leaves
        // 20,000 for the two breads.
        Assert.Contains("$ 26.000", summary);
        Assert.Contains("$ 20.000", summary);
    }

    [Fact]
    public async Task A_restaurant_switches_its_public_menu()
    {
        using var web = new WebStart();
        // The store is registered as a restaurant before the public menu setting is posted.
        await AccountTests.RegisterAsync(web, "fonda", businessType: "Restaurante");
        var store = web.Browser("fonda");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        Assert.Equal("/Configuracion/MenuPublico", (await store.PostFormAsync("/Configuracion/MenuPublico", new() { ["Enabled"] = "true" })).Location());
        await web.RunAsync(async db => Assert.True((await db.SaleSettings.IgnoreQueryFilters().SingleAsync()).PublicMenuEnabled));
    }

    [Fact]
    public async Task A_branch_is_created_its_administrator_signs_in_there_and_a_taken_name_is_refused()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "matriz");
        var store = web.Browser("matriz");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        var branch = new Dictionary<string, string> { ["Name"] = "Norte", ["BusinessType"] = "Tienda", ["Username"] = "admin.norte", ["Password"] = "norte123" };
        // The first post creates the branch and redirects to the branch list.
        Assert.Equal("/Configuracion/Sedes", (await store.PostFormAsync("/Configuracion/Sedes", branch)).Location());
        // Posting the same form again is refused because the branch's subdomain already exists.
        Assert.Contains("Ese subdominio ya está ocupado.", await (await store.PostFormAsync("/Configuracion/Sedes", branch)).TextAsync());

        // The branch is reached under the parent slug joined to the lowercased branch name with a
        // hyphen.
        var north = web.Browser("matriz-norte");
        // The branch administrator's sign-in lands on the point of sale, and that user can also
        // open the branch settings page.
        Assert.Equal("/PuntoVenta", (await AccountTests.SignInAsync(north, "admin.norte", "norte123")).Location());
        Assert.Equal(HttpStatusCode.OK, (await north.GetAsync("/Configuracion/Sedes")).StatusCode);
    }

    [Fact]
    public async Task A_cashier_is_refused_the_settings_pages()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "con-cajero");
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == "con-cajero");
            // NormalizedUsername is set by hand to the uppercase form, since the row is inserted
            // directly and not through a page.
            var cashier = new Operator { TenantId = tenant.Id, Username = "caja1", NormalizedUsername = "CAJA1" };
            cashier.PasswordHash = new PasswordHasher<Operator>().HashPassword(cashier, "caja1234");
            db.Operators.Add(cashier);
            // The operator is saved first so that its generated Id exists before the profile that
            // refers to it is added.
            await db.SaveChangesAsync();
            db.EmployeeProfiles.Add(new EmployeeProfile { TenantId = tenant.Id, OperatorId = cashier.Id, FullName = "Caja", Role = "Cajero", Active = true });
            await db.SaveChangesAsync();
        });
        var store = web.Browser("con-cajero");
        await AccountTests.SignInAsync(store, "caja1", "caja1234");
        // The Cajero role gets 403 on a settings page but can still open the sales list.
        Assert.Equal(HttpStatusCode.Forbidden, (await store.GetAsync("/Configuracion/Impuestos")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await store.GetAsync("/Ventas")).StatusCode);
    }
}
