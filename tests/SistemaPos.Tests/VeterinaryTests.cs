/*
 * Drives the veterinary side of the web app end to end through an in-process host, posting forms
 * as a signed-in owner and checking the results in the database and on the rendered pages.
 * ClinicAsync builds a clinic with a percentage-paid service, a vet, a pet and a POS product. The
 * smaller helpers register pets, create visits, move their status and charge them, and they are
 * called in that order. Each helper that acts on a visit re-reads the newest appointment row
 * rather than keeping it. The tests cover the status flow, POS billing, commission settlement and
 * its period overlap, the report, day boundaries at UTC−5, and refused input.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class VeterinaryTests
{
    /// <summary>
    /// A veterinary business signed in as its owner, with a 50.000 consultation paying the vet 40 %,
    /// a vet, the pet "Firulais" of the store's default customer, and a 45.000 consultation product
    /// for the POS.
    /// </summary>
    private static async Task<(HttpClient Store, int Service, int Vet, int VetOperator, int Patient)> ClinicAsync(WebStart web, string slug)
    {
        // The business type decides which modules the new tenant gets, so the veterinary pages
        // under /Veterinaria only exist because of it.
        await AccountTests.RegisterAsync(web, slug, businessType: "Veterinaria");
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // BarberMode "percentage" with value 40 makes the vet earn 40 % of the 50.000 price, which
        // is 20.000. The settlement and report tests assert that figure.
        await store.PostFormAsync("/Servicios/Servicios", new() { ["Input.Name"] = "Consulta general", ["Input.Category"] = "Consultas", ["Input.Price"] = "50000", ["Input.BarberMode"] = "percentage", ["Input.BarberValue"] = "40" }, "/Servicios/Servicios?handler=Save");
        // The employee is created as a cashier and promoted below. The helper returns the operator
        // id first and the vet id second, and the two are used separately: the vet in visits, the
        // operator in settlements.
        var (vetOperator, vet) = await StaffTests.AddEmployeeAsync(web, slug, "laura", "Cajero");
        // The edit redirects to /Usuarios only when it succeeds, so the assertion proves the role
        // change took effect. An empty password field is posted alongside the other user fields.
        Assert.Equal("/Usuarios", (await store.PostFormAsync($"/Usuarios/Editar?id={vetOperator}", new()
        {
            ["Id"] = vetOperator.ToString(), ["FullName"] = "laura", ["Username"] = "laura", ["Password"] = "", ["Role"] = "Veterinario", ["Document"] = "1030", ["Phone"] = "3004445566", ["HourlyRate"] = "0"
        })).Location());
        var customer = await CustomerAsync(web, slug);
        await RegisterPetAsync(store, customer, "Firulais");
        // Captured by the lambda below and filled inside the database scope, because RunAsync
        // returns nothing.
        int service = 0, patient = 0;
        await web.RunAsync(async db =>
        {
            // IgnoreQueryFilters lets these lookups find the rows regardless of the context's
            // global filters. SingleAsync fails the setup if the name matches zero rows or more
            // than one.
            service = (await db.ServiceOfferings.IgnoreQueryFilters().SingleAsync(s => s.Name == "Consulta general")).Id;
            patient = (await db.VeterinaryPatients.IgnoreQueryFilters().SingleAsync(p => p.Name == "Firulais")).Id;
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            // The product is inserted directly rather than through the UI. Its 4_500_000 cents are
            // 45.000, so the sale total later differs from the 50.000 service price.
            db.Products.Add(new Product { TenantId = tenant.Id, Code = "VET-001", Name = "Consulta veterinaria", PriceCents = 4_500_000, Stock = 999, Active = true });
            await db.SaveChangesAsync();
        });
        return (store, service, vet, vetOperator, patient);
    }

    /// <summary>
    /// Returns the id of the customer the newly registered tenant already holds with document
    /// 222222. It is scoped by tenant, so tests on different slugs never collide.
    /// </summary>
    private static async Task<int> CustomerAsync(WebStart web, string slug)
    {
        var customer = 0;
        await web.RunAsync(async db =>
        {
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            customer = (await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.TenantId == tenant.Id && c.Document == "222222")).Id;
        });
        return customer;
    }

    /// <summary>
    /// On success the handler redirects to /Veterinaria/Seguimiento, and on a validation failure
    /// back to /Veterinaria/Atenciones. The tests tell the outcomes apart by that Location.
    /// </summary>
    private static Task<HttpResponseMessage> RegisterPetAsync(HttpClient store, int customer, string name) =>
        store.PostFormAsync("/Veterinaria/Atenciones", new()
        {
            ["CustomerId"] = customer.ToString(), ["PatientName"] = name, ["Species"] = "Perro", ["Breed"] = "Criollo", ["Sex"] = "Macho", ["BirthDate"] = "2022-03-01", ["Notes"] = ""
        }, "/Veterinaria/Atenciones?handler=CreatePatient");

    /// <summary>
    /// When no start is given, the current UTC time shifted back five hours is formatted for a
    /// datetime-local field, giving a visit that starts now on the clinic's clock.
    /// </summary>
    private static Task<HttpResponseMessage> CreateVisitAsync(HttpClient store, int patient, int service, int vet, string? startsLocal = null) =>
        store.PostFormAsync("/Veterinaria/Seguimiento", new()
        {
            ["PatientId"] = patient.ToString(), ["ServiceId"] = service.ToString(), ["ProfessionalId"] = vet.ToString(),
            ["StartsLocal"] = startsLocal ?? DateTime.UtcNow.AddHours(-5).ToString("yyyy-MM-ddTHH:mm"), ["VisitNotes"] = "Vómito"
        }, "/Veterinaria/Seguimiento?handler=CreateVisit");

    /// <summary>
    /// Returns the newest appointment by Id, or null when none exists. The null case lets the
    /// rejection test prove no visit was created.
    /// </summary>
    private static async Task<ServiceAppointment?> VisitAsync(WebStart web)
    {
        ServiceAppointment? visit = null;
        await web.RunAsync(async db => visit = await db.ServiceAppointments.IgnoreQueryFilters().OrderByDescending(a => a.Id).FirstOrDefaultAsync());
        return visit;
    }

    /// <summary>
    /// The visit is read again on every call, so the posted id and version are always the latest
    /// ones. The extra pairs are merged into the form, and ToDictionary throws if one repeats a key
    /// already present.
    /// </summary>
    private static async Task<HttpResponseMessage> StatusAsync(WebStart web, HttpClient store, string status, params (string, string)[] extra)
    {
        var visit = (await VisitAsync(web))!;
        return await store.PostFormAsync("/Veterinaria/Seguimiento", new Dictionary<string, string> { ["id"] = visit.Id.ToString(), ["version"] = visit.Version.ToString(), ["nextStatus"] = status }
            .Concat(extra.Select(e => KeyValuePair.Create(e.Item1, e.Item2))).ToDictionary(), "/Veterinaria/Seguimiento?handler=Status");
    }

    /// <summary>Creates a visit, takes it to "Finalizada" and charges the store's consultation product for it at the POS.</summary>
    private static async Task<HttpResponseMessage> ChargeVisitAsync(WebStart web, HttpClient store, int service, int vet, int patient, string? startsLocal = null)
    {
        // Each step depends on the previous one, because Finalizada is only accepted from "En
        // atención". The POS then bills the visit only once it is finished.
        await CreateVisitAsync(store, patient, service, vet, startsLocal);
        await StatusAsync(web, store, "En atención");
        await StatusAsync(web, store, "Finalizada", ("saveClinicalHistory", "true"), ("diagnosis", "Gastritis"));
        var visit = (await VisitAsync(web))!;
        var product = 0;
        await web.RunAsync(async db => product = (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.TenantId == visit.TenantId && p.Code == "VET-001")).Id);
        return await store.PostFormAsync($"/PuntoVenta?appointmentId={visit.Id}", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(new[] { new { productId = product, quantity = 1 } }), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash", ["Received"] = "50000", ["PaymentPartsJson"] = "[]",
            ["AppointmentId"] = visit.Id.ToString(), ["CustomerId"] = visit.CustomerId.ToString()
        }, "/PuntoVenta");
    }

    [Fact]
    public async Task A_pet_and_its_owner_are_registered()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "vet-paciente", businessType: "Veterinaria");
        var store = web.Browser("vet-paciente");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        var customer = await CustomerAsync(web, "vet-paciente");
        // The surrounding spaces in " Luna " are posted on purpose, and the database check below
        // expects the trimmed name.
        Assert.Equal("/Veterinaria/Seguimiento", (await RegisterPetAsync(store, customer, " Luna ")).Location());
        await web.RunAsync(async db =>
        {
            var pet = await db.VeterinaryPatients.IgnoreQueryFilters().SingleAsync();
            // The BirthDate of 2022-03-01 posted by RegisterPetAsync comes back as a plain date,
            // and the owner is the tenant's default customer.
            Assert.Equal(("Luna", "Perro", customer, new DateTime(2022, 3, 1)), (pet.Name, pet.Species, pet.CustomerId, pet.BirthDate));
        });
        var page = await (await store.GetAsync("/Veterinaria/Atenciones")).TextAsync();
        // The pets list exposes each pet's fields as data- attributes, which the test reads
        // instead of visible text.
        Assert.Contains("data-name=\"Luna\"", page);
        Assert.Contains("data-breed=\"Criollo\"", page);
    }

    [Fact]
    public async Task A_visit_is_created_moved_through_its_statuses_and_charged_at_the_pos()
    {
        using var web = new WebStart();
        var (store, service, vet, _, patient) = await ClinicAsync(web, "vet-cobro");
        var created = await CreateVisitAsync(store, patient, service, vet);
        Assert.Equal("/Veterinaria/Seguimiento", created.Location());
        Assert.Equal("Pendiente", (await VisitAsync(web))!.Status);
        // Skipping "En atención" is refused.
        await StatusAsync(web, store, "Finalizada");
        Assert.Equal("Pendiente", (await VisitAsync(web))!.Status);
        // The refusal is not in the POST response. It shows up on the next GET of the tracking
        // page, so the message has to survive the redirect.
        Assert.Contains("Ese cambio de estado no está permitido.", await (await store.GetAsync("/Veterinaria/Seguimiento")).TextAsync());
        await StatusAsync(web, store, "En atención");
        // The padded diagnosis must be stored trimmed as "Gastritis". The link asserted below is
        // how a finished visit is sent to the POS.
        await StatusAsync(web, store, "Finalizada", ("saveClinicalHistory", "true"), ("diagnosis", " Gastritis "));
        var finished = (await VisitAsync(web))!;
        Assert.Equal(("Finalizada", "Gastritis"), (finished.Status, finished.Diagnosis));
        Assert.Contains($"/PuntoVenta?appointmentId={finished.Id}", await (await store.GetAsync("/Veterinaria/Seguimiento")).TextAsync());

        var product = 0;
        await web.RunAsync(async db => product = (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.TenantId == finished.TenantId && p.Code == "VET-001")).Id);
        var charged = await store.PostFormAsync($"/PuntoVenta?appointmentId={finished.Id}", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(new[] { new { productId = product, quantity = 1 } }), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash", ["Received"] = "50000", ["PaymentPartsJson"] = "[]",
            ["AppointmentId"] = finished.Id.ToString(), ["CustomerId"] = finished.CustomerId.ToString()
        }, "/PuntoVenta");
        Assert.StartsWith("/PuntoVenta?receiptId=", charged.Location());
        Assert.Equal("Facturada", (await VisitAsync(web))!.Status);
        await web.RunAsync(async db =>
        {
            var sale = await db.Sales.IgnoreQueryFilters().SingleAsync();
            // The total is the product's 4_500_000 cents, not the service price. The sale is
            // linked through VeterinaryAppointmentId, and its generic AppointmentId stays null.
            Assert.Equal((4_500_000L, (int?)finished.Id, (int?)null), (sale.TotalCents, sale.VeterinaryAppointmentId, sale.AppointmentId));
        });
    }

    [Fact]
    public async Task The_vets_commission_is_settled_once()
    {
        using var web = new WebStart();
        var (store, service, vet, vetOperator, patient) = await ClinicAsync(web, "vet-liquidar");
        await ChargeVisitAsync(web, store, service, vet, patient);
        // The settlement range uses the date at UTC−5, the same clock the visit was created with,
        // so the visit falls within it.
        var day = DateTime.UtcNow.AddHours(-5).ToString("yyyy-MM-dd");
        var page = $"/Veterinaria/Liquidar?Desde={day}&Hasta={day}";
        // 40 % of the 50.000 consultation.
        Assert.Contains("$ 20.000", await (await store.GetAsync(page)).TextAsync());
        var fields = new Dictionary<string, string> { ["ProfessionalId"] = vetOperator.ToString(), ["Desde"] = day, ["Hasta"] = day, ["Ajuste"] = "500", ["MedioPago"] = "Efectivo" };
        // Ajuste "500" is added to the 20.000 commission, giving 20.500, or 2_050_000 cents, in
        // the expense asserted below.
        Assert.Equal(page, (await store.PostFormAsync(page, fields)).Location());
        await web.RunAsync(async db =>
        {
            var expense = await db.Expenses.IgnoreQueryFilters().SingleAsync();
            Assert.Equal(("Nómina", 2_050_000L, "Liquidación veterinaria · laura"), (expense.Category, expense.AmountCents, expense.Description));
            Assert.Equal(vetOperator, (await db.PayrollSettlements.IgnoreQueryFilters().SingleAsync()).OperatorId);
        });
        Assert.Contains("Liquidado", await (await store.GetAsync(page)).TextAsync());
        // A second identical post is refused with a message, and the count check after it confirms
        // no second settlement row was written.
        Assert.Contains("Este profesional ya fue liquidado en el período.", await (await store.PostFormAsync(page, fields)).TextAsync());
        await web.RunAsync(async db => Assert.Equal(1, await db.PayrollSettlements.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task A_day_inside_a_settled_period_is_not_paid_again()
    {
        using var web = new WebStart();
        var (store, service, vet, vetOperator, patient) = await ClinicAsync(web, "vet-liquidar-periodo");
        await ChargeVisitAsync(web, store, service, vet, patient);
        var (yesterday, day) = (DateTime.UtcNow.AddHours(-5).AddDays(-1).ToString("yyyy-MM-dd"), DateTime.UtcNow.AddHours(-5).ToString("yyyy-MM-dd"));
        Task<HttpResponseMessage> Settle(string from) => store.PostFormAsync($"/Veterinaria/Liquidar?Desde={from}&Hasta={day}",
            new() { ["ProfessionalId"] = vetOperator.ToString(), ["Desde"] = from, ["Hasta"] = day, ["Ajuste"] = "0", ["MedioPago"] = "Efectivo" });
        // This settles yesterday through today: 2_000_000 cents, since Ajuste is 0.
        await Settle(yesterday);
        // Today lies inside the two days just settled: nothing is pending for it.
        Assert.Contains("Selecciona un profesional con valores pendientes.", await (await Settle(day)).TextAsync());
        // The total staying at 2_000_000 proves the second request added no expense.
        await web.RunAsync(async db => Assert.Equal(2_000_000L, await db.Expenses.IgnoreQueryFilters().SumAsync(e => e.AmountCents)));
    }

    [Fact]
    public async Task The_report_lists_the_visit()
    {
        using var web = new WebStart();
        var (store, service, vet, _, patient) = await ClinicAsync(web, "vet-reporte");
        await ChargeVisitAsync(web, store, service, vet, patient);
        var report = await (await store.GetAsync("/Veterinaria/Reportes")).TextAsync();
        // One row shows the service, the vet's username and the billed status. The $ 20.000 below
        // is the vet's 40 % share.
        Assert.Contains("<td>Consulta general</td><td>laura</td><td><span class=\"status-pill\">Facturada</span></td>", report);
        Assert.Contains("$ 20.000", report);
    }

    [Fact]
    public async Task A_visit_in_the_clinics_evening_counts_on_its_own_day_in_the_report_and_the_settlement()
    {
        using var web = new WebStart();
        var (store, service, vet, _, patient) = await ClinicAsync(web, "vet-noche");
        // 20:00 in Bogotá (UTC−5) is 01:00 UTC of the next day.
        var yesterday = DateTime.UtcNow.AddHours(-5).AddDays(-1);
        // The visit is billed at 20:00 yesterday local time. Filtering both pages to yesterday
        // alone must still find it, so day grouping has to use the clinic's clock rather than UTC.
        await ChargeVisitAsync(web, store, service, vet, patient, yesterday.ToString("yyyy-MM-dd") + "T20:00");
        var range = $"Desde={yesterday:yyyy-MM-dd}&Hasta={yesterday:yyyy-MM-dd}";
        Assert.Contains($"<td>{yesterday:dd/MM/yyyy} 20:00</td>", await (await store.GetAsync("/Veterinaria/Reportes?" + range)).TextAsync());
        Assert.Contains("$ 20.000", await (await store.GetAsync("/Veterinaria/Liquidar?" + range)).TextAsync());
    }

    [Fact]
    public async Task A_pet_with_no_name_or_a_visit_for_an_unknown_pet_is_refused()
    {
        using var web = new WebStart();
        var (store, service, vet, _, patient) = await ClinicAsync(web, "vet-rechazo");
        var customer = await CustomerAsync(web, "vet-rechazo");
        // A name of only spaces is blank once trimmed, so the handler redirects back to Atenciones
        // and shows its error on the next GET.
        Assert.Equal("/Veterinaria/Atenciones", (await RegisterPetAsync(store, customer, "  ")).Location());
        Assert.Contains("El nombre y la especie del paciente son obligatorios.", await (await store.GetAsync("/Veterinaria/Atenciones")).TextAsync());
        // The customer id 1000 above the real one does not exist, so no pet is saved. The count
        // stays at 1, the Firulais created by ClinicAsync.
        await RegisterPetAsync(store, customer + 1000, "Michi");
        await web.RunAsync(async db => Assert.Equal(1, await db.VeterinaryPatients.IgnoreQueryFilters().CountAsync()));

        await CreateVisitAsync(store, patient + 1000, service, vet);
        Assert.Contains("Selecciona el paciente, el servicio y el profesional", await (await store.GetAsync("/Veterinaria/Seguimiento")).TextAsync());
        // ClinicAsync creates no appointment, so null here means the visit for the unknown pet was
        // never stored.
        Assert.Null(await VisitAsync(web));
    }
}
