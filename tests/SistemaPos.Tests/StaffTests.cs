/*
 * These integration tests cover staff handling: user roles and module permissions, expense
 * categories, payroll from closed shifts, employee loans, and tip settlements. AddEmployeeAsync
 * seeds a second operator with a profile directly in the database, and the other tests and the
 * tests elsewhere reuse it. Each test starts a fresh WebStart host, signs the owner in, and posts
 * forms to handlers, some of them named in the query string. The tests then assert page text and
 * database rows, often with amounts converted from pesos in the form to cents in storage.
 */
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using Xunit;

namespace SistemaPos.Tests;

public sealed class StaffTests
{
    /// <summary>A second login in the store, with a profile (there is no page that creates one).</summary>
    internal static async Task<(int OperatorId, int ProfileId)> AddEmployeeAsync(WebStart web, string slug, string username, string role, long hourlyRateCents = 0)
    {
        // The ids are captured out of the RunAsync lambda through this tuple.
        var ids = (0, 0);
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // NormalizedUsername is the invariant uppercase of the username, which is the form a
            // sign-in lookup would compare against.
            var user = new Operator { TenantId = tenant.Id, Username = username, NormalizedUsername = username.ToUpperInvariant() };
            // Every employee created here gets the same password, clave123, which later sign-ins
            // rely on.
            user.PasswordHash = new PasswordHasher<Operator>().HashPassword(user, "clave123");
            db.Operators.Add(user);
            // The first save assigns the operator's Id, and the profile needs that Id before the
            // second save.
            await db.SaveChangesAsync();
            var profile = new EmployeeProfile { TenantId = tenant.Id, OperatorId = user.Id, FullName = username, Role = role, HourlyRateCents = hourlyRateCents };
            db.EmployeeProfiles.Add(profile);
            await db.SaveChangesAsync();
            ids = (user.Id, profile.Id);
        });
        return ids;
    }

    [Fact]
    public async Task An_admin_makes_a_user_a_cashier_with_some_modules_and_that_user_sees_only_those()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "personal-usuarios");
        var admin = web.Browser("personal-usuarios");
        await AccountTests.SignInAsync(admin, "dueno", "secreto1");
        var (ana, _) = await AddEmployeeAsync(web, "personal-usuarios", "ana", "Encargado");
        // The user list is expected to link to the new employee's edit page.
        Assert.Contains($"/Usuarios/Editar?id={ana}", await (await admin.GetAsync("/Usuarios")).TextAsync());

        // An empty Password is posted with the other fields. HourlyRate 12500 is in pesos and is
        // stored as 1,250,000 cents.
        var edited = await admin.PostFormAsync($"/Usuarios/Editar?id={ana}", new()
        {
            ["Id"] = ana.ToString(), ["FullName"] = "Ana Gómez", ["Username"] = "ana", ["Password"] = "",
            ["Role"] = "Cajero", ["Document"] = "1020", ["Phone"] = "3001112233", ["HourlyRate"] = "12500"
        });
        Assert.Equal("/Usuarios", edited.Location());
        // Payroll is dropped for a cashier whatever the form says.
        var allowed = await admin.PostFormAsync($"/Usuarios/Permisos?user={ana}", new()
        {
            ["OperatorId"] = ana.ToString(), ["SelectedModules[0]"] = "ventas", ["SelectedModules[1]"] = "gastos", ["SelectedModules[2]"] = "nomina"
        });
        // A successful permissions save redirects back to the same page for that user.
        Assert.Equal($"/Usuarios/Permisos?user={ana}", allowed.Location());
        await web.RunAsync(async db =>
        {
            var profile = await db.EmployeeProfiles.IgnoreQueryFilters().SingleAsync(p => p.OperatorId == ana);
            Assert.Equal(("Ana Gómez", "Cajero", 1_250_000L), (profile.FullName, profile.Role, profile.HourlyRateCents));
            // Only ventas and gastos are stored, because nomina is dropped for the Cajero role.
            // The modules are sorted before comparing, since the query does not set an order.
            Assert.Equal(["gastos", "ventas"], (await db.OperatorPermissions.IgnoreQueryFilters().Where(p => p.OperatorId == ana).Select(p => p.Module).ToListAsync()).Order());
        });

        var cashier = web.Browser("personal-usuarios");
        await AccountTests.SignInAsync(cashier, "ana", "clave123");
        // A page the cashier may open is used to inspect the menu links rendered for that cashier.
        var menu = await (await cashier.GetAsync("/Gastos")).TextAsync();
        Assert.Contains("href=\"/Gastos\"", menu);
        Assert.DoesNotContain("href=\"/Productos\"", menu);
        Assert.DoesNotContain("href=\"/Nomina\"", menu);
        // The module that was dropped, and the permissions page itself, both return 403 for the
        // cashier.
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.GetAsync("/Nomina")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.GetAsync("/Usuarios/Permisos")).StatusCode);
    }

    [Fact]
    public async Task Expenses_are_recorded_under_active_categories_only()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "personal-gastos");
        var store = web.Browser("personal-gastos");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        await store.PostFormAsync("/Gastos/Categorias", new() { ["Input.Name"] = "Servicios" });
        await store.PostFormAsync("/Gastos/Categorias", new() { ["Input.Name"] = "Arriendo" });
        await Expense(store, "Servicios", "Energía de marzo", "85000");
        // A valid expense redirects to the list.
        Assert.Equal("/Gastos", (await Expense(store, "Arriendo", "Local", "1200000")).Location());

        var list = await (await store.GetAsync("/Gastos")).TextAsync();
        Assert.Contains("Energía de marzo", list);
        Assert.Contains("Local", list);
        int arriendo = 0;
        await web.RunAsync(async db => arriendo = (await db.ExpenseCategories.IgnoreQueryFilters().SingleAsync(c => c.Name == "Arriendo")).Id);
        // An empty form is posted to the Toggle handler for the Arriendo category id, which takes
        // Arriendo out of the active set, as the refusal below shows.
        await store.PostFormAsync("/Gastos/Categorias", [], $"/Gastos/Categorias?id={arriendo}&handler=Toggle");
        var refused = await Expense(store, "Arriendo", "Otra vez", "1000");
        // The refused expense comes back as 200, with the validation message on the page instead
        // of a redirect.
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("Selecciona una categoría activa.", await refused.TextAsync());
        await web.RunAsync(async db => Assert.Equal(
            [8_500_000L, 120_000_000L], (await db.Expenses.IgnoreQueryFilters().Select(e => e.AmountCents).ToListAsync()).Order()));

        // Posts an expense form with cash payment and no reference.
        static Task<HttpResponseMessage> Expense(HttpClient store, string category, string description, string amount) =>
            store.PostFormAsync("/Gastos", new()
            {
                ["Input.Category"] = category, ["Input.Description"] = description, ["Input.Amount"] = amount,
                ["Input.PaymentMethod"] = "Efectivo", ["Input.Reference"] = ""
            });
    }

    [Fact]
    public async Task Payroll_pays_closed_shift_hours_times_rate_once_per_period_and_writes_the_expense()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "personal-nomina");
        var store = web.Browser("personal-nomina");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // The hourly rate is 1,000,000 cents.
        var (ana, _) = await AddEmployeeAsync(web, "personal-nomina", "ana", "Cajero", 1_000_000);
        var today = DateTime.UtcNow.Date;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == "personal-nomina");
            var opened = DateTime.UtcNow.AddHours(-3);
            // The shift is stored as closed and lasts 2.5 hours, which are the hours the payroll
            // should pay.
            db.CashShifts.Add(new CashShift { TenantId = tenant.Id, OperatorId = ana, OperatorName = "ana", OpenedUtc = opened, ClosedUtc = opened.AddHours(2.5), Status = "Cerrado" });
            await db.SaveChangesAsync();
        });
        var period = $"desde={today:yyyy-MM-dd}&hasta={today:yyyy-MM-dd}";
        // The payroll page for a one-day period that starts and ends today is expected to list
        // ana.
        Assert.Contains("ana", await (await store.GetAsync("/Nomina?" + period)).TextAsync());

        var fields = new Dictionary<string, string> { ["Desde"] = $"{today:yyyy-MM-dd}", ["Hasta"] = $"{today:yyyy-MM-dd}", ["OperatorId"] = ana.ToString(), ["PaymentMethod"] = "Efectivo" };
        await store.PostFormAsync("/Nomina?" + period, fields, "/Nomina?handler=Liquidar");
        // The settlement is posted a second time for the same period. Only one settlement and one
        // expense may result.
        await store.PostFormAsync("/Nomina?" + period, fields, "/Nomina?handler=Liquidar");

        await web.RunAsync(async db =>
        {
            var settlement = await db.PayrollSettlements.IgnoreQueryFilters().SingleAsync();
            // 2.5 hours times 1,000,000 cents gives 2,500,000 cents of gross pay.
            Assert.Equal((2.5m, 2_500_000L), (settlement.HoursWorked, settlement.GrossCents));
            var expense = await db.Expenses.IgnoreQueryFilters().SingleAsync();
            // The settlement also writes a Nómina expense of the same amount, which then appears
            // in the expense list.
            Assert.Equal(("Nómina", 2_500_000L), (expense.Category, expense.AmountCents));
        });
        Assert.Contains("Pago de salario · ana", await (await store.GetAsync("/Gastos")).TextAsync());
    }

    [Fact]
    public async Task A_loan_is_lent_and_collected_within_its_balance_and_needs_an_open_shift()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "personal-prestamos");
        var store = web.Browser("personal-prestamos");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // The profile id is what the loan forms take as EmployeeId, not the operator id.
        var (_, ana) = await AddEmployeeAsync(web, "personal-prestamos", "ana", "Cajero");

        // The 50,000 loan is followed by a 20,000 collection. That leaves a balance of 30,000, so
        // the next 40,000 collection is refused.
        await store.PostFormAsync("/Operacion/Prestamos", new() { ["Loan.EmployeeId"] = ana.ToString(), ["Loan.Amount"] = "50000", ["Loan.PaymentMethod"] = "Efectivo" }, "/Operacion/Prestamos?handler=Create");
        await store.PostFormAsync("/Operacion/Prestamos", new() { ["Collection.EmployeeId"] = ana.ToString(), ["Collection.Amount"] = "20000", ["Collection.PaymentMethod"] = "Efectivo" }, "/Operacion/Prestamos?handler=Collect");
        await store.PostFormAsync("/Operacion/Prestamos", new() { ["Collection.EmployeeId"] = ana.ToString(), ["Collection.Amount"] = "40000", ["Collection.PaymentMethod"] = "Efectivo" }, "/Operacion/Prestamos?handler=Collect");
        Assert.Contains("El cobro no puede superar el saldo pendiente", await (await store.GetAsync("/Operacion/Prestamos")).TextAsync());
        var report = await (await store.GetAsync("/Reportes/Prestamos")).TextAsync();
        Assert.Contains("Cobro préstamo", report);
        // The report is expected to show the 30,000 that is left on the loan.
        Assert.Contains("$ 30.000", report);

        // With the owner's shift closed, no loan is lent.
        Guid shift = default;
        // The owner's shift is the only shift in the store, so SingleAsync finds it to close.
        await web.RunAsync(async db => shift = (await db.CashShifts.IgnoreQueryFilters().SingleAsync()).Id);
        await store.PostFormAsync("/Turnos", new() { ["ShiftId"] = shift.ToString(), ["ClosingAmount"] = "30000", ["Note"] = "" }, "/Turnos?handler=Close");
        await store.PostFormAsync("/Operacion/Prestamos", new() { ["Loan.EmployeeId"] = ana.ToString(), ["Loan.Amount"] = "1000", ["Loan.PaymentMethod"] = "Efectivo" }, "/Operacion/Prestamos?handler=Create");
        Assert.Contains("Abre la caja y el turno antes de registrar un préstamo.", await (await store.GetAsync("/Operacion/Prestamos")).TextAsync());
        // Only the loan and the first collection were stored, as payroll settlements of +5,000,000
        // and −2,000,000 cents. The refused collection and the refused loan after the shift closed
        // added no rows.
        await web.RunAsync(async db => Assert.Equal([-2_000_000L, 5_000_000L],
            (await db.PayrollSettlements.IgnoreQueryFilters().Select(p => p.GrossCents).ToListAsync()).Order()));
    }

    [Fact]
    public async Task A_tip_rate_is_set_a_sale_carries_the_tip_and_the_day_is_settled_and_printed()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "personal-propinas", businessType: "Restaurante");
        var store = web.Browser("personal-propinas");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        var coffee = 0;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == "personal-propinas");
            // The coffee costs 600,000 cents, so two of them make a 12,000 sale.
            var product = new Product { TenantId = tenant.Id, Code = "CAF", Name = "Café", PriceCents = 600_000, Stock = 10, Active = true };
            db.Products.Add(product);
            await db.SaveChangesAsync();
            coffee = product.Id;
        });
        var (_, mesero) = await AddEmployeeAsync(web, "personal-propinas", "mesero", "Mesero");

        // The tip form's Version value is read with a regex that allows other attributes between
        // name and value.
        var version = System.Text.RegularExpressions.Regex.Match(await store.GetStringAsync("/Operacion/ConfiguracionPropinas"), "name=\"Version\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        // The tip rate is set to 10% before the sale is made.
        await store.PostFormAsync("/Operacion/ConfiguracionPropinas", new() { ["Percent"] = "10", ["Version"] = version });
        Assert.Contains("1000", await store.GetStringAsync("/PuntoVenta?handler=TipDefault"));
        // The sale must post the SettingsVersion rendered on the point-of-sale page.
        var settingsVersion = System.Text.RegularExpressions.Regex.Match(await store.GetStringAsync("/PuntoVenta"), "name=\"SettingsVersion\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        var sold = await store.PostFormAsync("/PuntoVenta", new()
        {
            ["CartJson"] = $"[{{\"productId\":{coffee},\"quantity\":2}}]", ["RequestId"] = Guid.NewGuid().ToString(), ["SettingsVersion"] = settingsVersion,
            ["PaymentMethod"] = "cash", ["Received"] = "20000", ["PaymentPartsJson"] = "[]", ["TipMode"] = "Porcentaje", ["TipPercent"] = "10"
        });
        Assert.Contains("receiptId=", sold.Location());

        // This one Guid is the request id for the tip settlement. The test also uses it as the
        // expense's Id and in the print route.
        var settlement = Guid.NewGuid();
        var today = DeliveryService.LocalToday;
        await store.PostFormAsync("/Operacion", new()
        {
            ["requestId"] = settlement.ToString(), ["day"] = $"{today:yyyy-MM-dd}", ["expected"] = "120000", ["distribution"] = "Equitativo",
            ["method"] = "Efectivo", ["note"] = "", ["recipients.Index"] = "0", ["recipients[0].EmployeeId"] = mesero.ToString(), ["recipients[0].Amount"] = "0"
        }, "/Operacion?handler=Tips");
        var receipt = await (await store.GetAsync($"/Operacion/ImprimirPropinas/{settlement}")).TextAsync();
        Assert.Contains("mesero", receipt);
        // The receipt shows 1,200 pesos, which is the 120,000 cents posted as the expected amount.
        Assert.Contains("$ 1.200", receipt);
        await web.RunAsync(async db => Assert.Equal(("Liquidación de propinas", 120_000L),
            await db.Expenses.IgnoreQueryFilters().Where(e => e.Id == settlement).Select(e => ValueTuple.Create(e.Category, e.AmountCents)).SingleAsync()));
    }
}
