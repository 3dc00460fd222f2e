/*
 * Exercises customer records, credit sales, loyalty points and birthday offers through the store's
 * pages, using a store with two products set up by PointOfSaleTests.StoreWithProductsAsync.
 * Customer builds the shared form fields, and CustomerIdAsync finds a saved customer's id by
 * document so that later posts can name it. Results are checked by reading rows back through the
 * web host's database with query filters ignored. The redemption posts send the version tokens
 * read from the database just before each post.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Services;
using Xunit;

namespace SistemaPos.Tests;

public sealed class CustomerTests
{
    /// <summary>
    /// Builds a complete form for an active customer. A null birth date posts an empty field, and a
    /// given date is formatted as yyyy-MM-dd.
    /// </summary>
    private static Dictionary<string, string> Customer(string name, string document, DateTime? birth = null) => new()
    {
        ["Input.Name"] = name, ["Input.Document"] = document, ["Input.Phone"] = "3001234567", ["Input.Address"] = "Calle 1",
        ["Input.BirthDate"] = birth?.ToString("yyyy-MM-dd") ?? "", ["Input.Active"] = "true"
    };

    /// <summary>
    /// Returns the id of the customer with this document. SingleAsync throws if there is no such
    /// customer or more than one.
    /// </summary>
    private static async Task<int> CustomerIdAsync(WebStart web, string document)
    {
        var id = 0;
        await web.RunAsync(async db => id = (await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.Document == document)).Id);
        return id;
    }

    [Fact]
    public async Task A_customer_is_created_and_edited_and_the_walk_in_customer_stays_protected()
    {
        using var web = new WebStart();
        var (store, _, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "clientes");
        Assert.Equal("/Clientes", (await store.PostFormAsync("/Clientes/Editar", Customer("Ana Pérez", "1020"))).Location());
        var id = await CustomerIdAsync(web, "1020");
        // An edit must post the customer's id together with the hidden Input.Version scraped from
        // the edit form.
        var version = Regex.Match(await store.GetStringAsync($"/Clientes/Editar?id={id}"), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        var edited = Customer("Ana María Pérez", "1020");
        edited["Input.Id"] = id.ToString(); edited["Input.Version"] = version;
        Assert.Equal("/Clientes", (await store.PostFormAsync($"/Clientes/Editar?id={id}", edited)).Location());
        await web.RunAsync(async db => Assert.Equal("Ana María Pérez", (await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == id)).Name));

        // The customer with document 222222 already exists in a new store. Renaming it is refused,
        // and the message names it "Sistema · 222222".
        var walkIn = await CustomerIdAsync(web, "222222");
        var walkInVersion = Regex.Match(await store.GetStringAsync($"/Clientes/Editar?id={walkIn}"), "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        var renamed = Customer("Otro", "222222");
        renamed["Input.Id"] = walkIn.ToString(); renamed["Input.Version"] = walkInVersion;
        Assert.Contains("El cliente Sistema · 222222 es obligatorio y debe permanecer activo.", await (await store.PostFormAsync($"/Clientes/Editar?id={walkIn}", renamed)).TextAsync());
    }

    [Fact]
    public async Task A_credit_sale_is_listed_and_paid_in_part_then_in_full()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "creditos");
        await store.PostFormAsync("/Clientes/Editar", Customer("Bruno Díaz", "3030"));
        var customer = await CustomerIdAsync(web, "3030");
        // Posts a 30-day credit sale of two coffees, with an empty payment-parts list and
        // Guid.Empty as the settings version.
        var sold = await store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = $"[{{\"productId\":{coffee},\"quantity\":2}}]", ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = Guid.Empty.ToString(),
            ["PaymentMethod"] = "credit", ["CustomerId"] = customer.ToString(), ["CreditDays"] = "30", ["PaymentPartsJson"] = "[]"
        });
        // The redirect carries the new sale's id as receiptId, which the payments below use.
        var id = int.Parse(sold.Location().Split("receiptId=")[1]);
        Assert.Contains("Bruno Díaz", await (await store.GetAsync("/Creditos")).TextAsync());

        await store.PostFormAsync("/Creditos", new() { ["id"] = id.ToString(), ["amount"] = "5000", ["method"] = "Efectivo" }, "/Creditos?handler=Pay");
        // After paying 5,000, the balance is 700,000 cents (7,000), so the sale total was 12,000
        // and the credit stays Pendiente.
        await web.RunAsync(async db => Assert.Equal((700_000L, "Pendiente"), await db.Sales.IgnoreQueryFilters().Where(s => s.Id == id).Select(s => ValueTuple.Create(s.CreditBalanceCents, s.CreditStatus)).SingleAsync()));
        // 8,000 is more than the 7,000 still owed. Only the state after the following 7,000
        // payment is checked: a zero balance and the status Pagada.
        await store.PostFormAsync("/Creditos", new() { ["id"] = id.ToString(), ["amount"] = "8000", ["method"] = "Efectivo" }, "/Creditos?handler=Pay");
        await store.PostFormAsync("/Creditos", new() { ["id"] = id.ToString(), ["amount"] = "7000", ["method"] = "Efectivo" }, "/Creditos?handler=Pay");
        await web.RunAsync(async db => Assert.Equal((0L, "Pagada"), await db.Sales.IgnoreQueryFilters().Where(s => s.Id == id).Select(s => ValueTuple.Create(s.CreditBalanceCents, s.CreditStatus)).SingleAsync()));
    }

    [Fact]
    public async Task Points_are_earned_by_a_sale_and_redeemed_and_redeeming_more_than_held_is_refused()
    {
        using var web = new WebStart();
        var (store, coffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "puntos");
        // Turns the loyalty program on with a spend of 1000, a reward that costs 5 points, and the
        // reward text.
        await store.PostFormAsync("/Clientes/Fidelizacion", new() { ["version"] = Guid.Empty.ToString(), ["enabled"] = "true", ["spend"] = "1000", ["rewardPoints"] = "5", ["reward"] = "Café gratis" }, "/Clientes/Fidelizacion?handler=Program");
        await store.PostFormAsync("/Clientes/Editar", Customer("Carla Ruiz", "4040"));
        var customer = await CustomerIdAsync(web, "4040");
        await store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = $"[{{\"productId\":{coffee},\"quantity\":1}}]", ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = Guid.Empty.ToString(),
            ["PaymentMethod"] = "card", ["CustomerId"] = customer.ToString(), ["PaymentPartsJson"] = "[]"
        });

        // Reads the profile's and the program's current versions just before posting, so that each
        // redemption carries fresh tokens.
        async Task<HttpResponseMessage> Redeem()
        {
            Guid profile = default, program = default;
            await web.RunAsync(async db =>
            {
                profile = (await db.CustomerProfiles.IgnoreQueryFilters().SingleAsync(p => p.CustomerId == customer)).Version;
                program = (await db.LoyaltyPrograms.IgnoreQueryFilters().SingleAsync()).Version;
            });
            return await store.PostFormAsync("/Clientes/Fidelizacion", new() { ["customerId"] = customer.ToString(), ["requestId"] = Guid.NewGuid().ToString(), ["profileVersion"] = profile.ToString(), ["programVersion"] = program.ToString() }, "/Clientes/Fidelizacion?handler=Redeem");
        }

        // One coffee sale earns 6 points. Redeeming the 5-point reward leaves 6 − 5 = 1.
        await web.RunAsync(async db => Assert.Equal(6, (await db.CustomerProfiles.IgnoreQueryFilters().SingleAsync(p => p.CustomerId == customer)).Points));
        await Redeem();
        await web.RunAsync(async db => Assert.Equal(1, (await db.CustomerProfiles.IgnoreQueryFilters().SingleAsync(p => p.CustomerId == customer)).Points));
        // With only 1 point held, the second redemption is refused. The message shows on the page
        // the refusal redirects to, and the balance stays at 1.
        var refused = await Redeem();
        Assert.Contains("El saldo cambió o es insuficiente", await (await store.GetAsync(refused.Location())).TextAsync());
        await web.RunAsync(async db => Assert.Equal(1, (await db.CustomerProfiles.IgnoreQueryFilters().SingleAsync(p => p.CustomerId == customer)).Points));
    }

    [Fact]
    public async Task A_birthday_offer_is_saved_its_alert_shows_and_it_is_redeemed_once()
    {
        using var web = new WebStart();
        var (store, _, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "cumples");
        // A birth date exactly 30 years before today makes today the birthday, which falls inside
        // the offer's window of 3 days before and 3 days after.
        var today = DeliveryService.LocalToday;
        await store.PostFormAsync("/Clientes/Editar", Customer("Diana Luz", "5050", today.AddYears(-30)));
        var customer = await CustomerIdAsync(web, "5050");
        var offerId = Guid.NewGuid();
        await store.PostFormAsync("/Clientes/Fidelizacion", new() { ["id"] = offerId.ToString(), ["version"] = Guid.Empty.ToString(), ["name"] = "Cumpleaños", ["benefit"] = "Postre gratis", ["message"] = "¡Feliz día!", ["daysBefore"] = "3", ["daysAfter"] = "3", ["active"] = "true" }, "/Clientes/Fidelizacion?handler=Offer");
        // The sales page shows the birthday alert once the offer is saved.
        Assert.Contains("cumpleaños hoy", await (await store.GetAsync("/Ventas")).TextAsync());

        Guid version = default;
        await web.RunAsync(async db => version = (await db.BirthdayOffers.IgnoreQueryFilters().SingleAsync()).Version);
        // The same fields are posted twice with a new requestId each time. The second post is
        // therefore a new request for the same offer and year, not a repeat of the first.
        var birthday = new Dictionary<string, string> { ["customerId"] = customer.ToString(), ["offerId"] = offerId.ToString(), ["offerVersion"] = version.ToString(), ["year"] = today.Year.ToString() };
        await store.PostFormAsync("/Clientes/Fidelizacion", new(birthday) { ["requestId"] = Guid.NewGuid().ToString() }, "/Clientes/Fidelizacion?handler=Birthday");
        var again = await store.PostFormAsync("/Clientes/Fidelizacion", new(birthday) { ["requestId"] = Guid.NewGuid().ToString() }, "/Clientes/Fidelizacion?handler=Birthday");
        Assert.Contains("Este beneficio ya fue entregado para este cumpleaños.", await (await store.GetAsync(again.Location())).TextAsync());
        // Only one redemption row exists, and it carries the offer's benefit text.
        await web.RunAsync(async db => Assert.Equal("Postre gratis", (await db.BirthdayRedemptions.IgnoreQueryFilters().SingleAsync()).Benefit));
    }
}
