/*
 * Drives a services business through HTTP requests to its salon pages, signed in as the owner, and
 * then reads the database directly to check what those pages stored. SalonAsync builds the shared
 * setup of a service, a chair, a barber and the default customer, and returns their ids.
 * BookAsync, StatusAsync and AppointmentAsync post bookings and status steps and read back the
 * newest appointment. ChargeAppointmentAsync chains them to book, finish and charge one
 * appointment at the POS. Amounts go in as whole units and are checked in cents, 100 times larger,
 * and each test makes its own WebStart and tenant slug.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using Xunit;

namespace SistemaPos.Tests;

public sealed class SalonTests
{
    /// <summary>
    /// The business's local date: UTC shifted back five hours, so every booking date, and the
    /// agenda date queried later, agree with the times the pages turn into UTC.
    /// </summary>
    private static string Today => DateTime.UtcNow.AddHours(-5).ToString("yyyy-MM-dd");

    /// <summary>
    /// A services business signed in as its owner, with a 25.000 cut paying the barber 40 %, a
    /// barber and a chair. The customer is the store's default one.
    /// </summary>
    private static async Task<(HttpClient Store, int Service, int Barber, int Chair, int Customer)> SalonAsync(WebStart web, string slug)
    {
        // Registering as a "Servicios" business is what opens the salon pages; the last test shows
        // another business type getting 404 on all of them.
        await AccountTests.RegisterAsync(web, slug, businessType: "Servicios");
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // The price 25000 and commission 40 are whole numbers here; the first test shows them
        // stored as 2_500_000 cents and 4000, with the business keeping 6000.
        await store.PostFormAsync("/Servicios/Servicios", new() { ["Input.Name"] = "Corte clásico", ["Input.Category"] = "Corte", ["Input.Price"] = "25000", ["Input.BarberMode"] = "percentage", ["Input.BarberValue"] = "40" }, "/Servicios/Servicios?handler=Save");
        await store.PostFormAsync("/Servicios/Espacios", new() { ["ChairName"] = "Silla 1", ["ChairSpaceName"] = "Sala" }, "/Servicios/Espacios?handler=CreateChair");
        // Only the staff profile id is kept; the user id it returns is discarded here, and the
        // settlement test shows that the two can differ.
        var (_, barber) = await StaffTests.AddEmployeeAsync(web, slug, "pedro", "Barbero");
        int service = 0, chair = 0, customer = 0;
        // IgnoreQueryFilters lets this direct context see the tenant's rows without a signed-in
        // tenant; the customer is looked up by tenant as well because its document number is not
        // unique across tenants.
        await web.RunAsync(async db =>
        {
            service = (await db.ServiceOfferings.IgnoreQueryFilters().SingleAsync(s => s.Name == "Corte clásico")).Id;
            chair = (await db.RestaurantTables.IgnoreQueryFilters().SingleAsync(t => t.Name == "Silla 1")).Id;
            var tenant = await db.Tenants.SingleAsync(t => t.Slug == slug);
            customer = (await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.TenantId == tenant.Id && c.Document == "222222")).Id;
        });
        return (store, service, barber, chair, customer);
    }

    /// <summary>
    /// A null barber or chair is sent as an empty field. The extra pairs are appended to the base
    /// fields, and ToDictionary throws if one of them repeats a base key. The handler argument
    /// selects Save for a new booking or Update for a move.
    /// </summary>
    private static Task<HttpResponseMessage> BookAsync(HttpClient store, int customer, int service, int? barber, int? chair, string time, string handler = "Save", params (string, string)[] extra) =>
        store.PostFormAsync("/Servicios/Agenda", new Dictionary<string, string>
        {
            ["CustomerId"] = customer.ToString(), ["ServiceIds"] = service.ToString(), ["ProfessionalId"] = barber?.ToString() ?? "",
            ["ChairId"] = chair?.ToString() ?? "", ["AppointmentDate"] = Today, ["AppointmentTime"] = time
        }.Concat(extra.Select(e => KeyValuePair.Create(e.Item1, e.Item2))).ToDictionary(), $"/Servicios/Agenda?handler={handler}");

    /// <summary>
    /// Returns the appointment with the highest Id, which in these tests is the only one or the
    /// last one booked.
    /// </summary>
    private static async Task<ServiceAppointment> AppointmentAsync(WebStart web)
    {
        ServiceAppointment appointment = null!;
        await web.RunAsync(async db => appointment = await db.ServiceAppointments.IgnoreQueryFilters().OrderByDescending(a => a.Id).FirstAsync());
        return appointment;
    }

    /// <summary>
    /// Re-reads the appointment before each step so each post carries the version current at that
    /// moment. A version read once would fall behind after the first change, as the stale edit in
    /// the agenda test shows.
    /// </summary>
    private static async Task StatusAsync(WebStart web, HttpClient store, params string[] statuses)
    {
        foreach (var status in statuses)
        {
            var appointment = await AppointmentAsync(web);
            await store.PostFormAsync("/Servicios/Agenda", new() { ["id"] = appointment.Id.ToString(), ["version"] = appointment.Version.ToString(), ["nextStatus"] = status }, "/Servicios/Agenda?handler=Status");
        }
    }

    /// <summary>Books a finished appointment and charges, at the POS, the cart that the POS loads for it.</summary>
    private static async Task<HttpResponseMessage> ChargeAppointmentAsync(WebStart web, HttpClient store, int service, int barber, int chair, int customer)
    {
        // The 10:00 booking is walked through the board's states in order, from pending to
        // arrived, in service and finished, because the POS charges only a finished appointment.
        await BookAsync(store, customer, service, barber, chair, "10:00");
        await StatusAsync(web, store, "Cliente llegó", "En atención", "Finalizada");
        var appointment = await AppointmentAsync(web);
        // The chair sale page keeps the catalogue's products of the services.
        await store.GetAsync("/Servicios/Venta");
        var pos = await store.GetStringAsync($"/PuntoVenta?appointmentId={appointment.Id}");
        var products = Regex.Matches(pos, @"productId\\u0022:(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // A fresh RequestId makes this a new charge rather than a repeat of an earlier one. The
        // appointment, professional, chair and customer ride along so the sale records them.
        return await store.PostFormAsync($"/PuntoVenta?appointmentId={appointment.Id}", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(products.Select(p => new { productId = p, quantity = 1 })), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash", ["Received"] = "30000", ["PaymentPartsJson"] = "[]",
            ["AppointmentId"] = appointment.Id.ToString(), ["ProfessionalId"] = barber.ToString(), ["ChairId"] = chair.ToString(), ["CustomerId"] = customer.ToString()
        }, "/PuntoVenta");
    }

    [Fact]
    public async Task A_service_with_its_commission_and_an_add_on_are_created_and_the_service_product_opens_the_service()
    {
        using var web = new WebStart();
        var (store, service, _, _, _) = await SalonAsync(web, "salon-catalogo");
        var saved = await store.PostFormAsync("/Servicios/Complementos", new() { ["Name"] = "Mascarilla", ["Price"] = "8000", ["BarberMode"] = "value", ["BarberValue"] = "3000" }, "/Servicios/Complementos?handler=Save");
        Assert.Equal("/Servicios/Complementos", saved.Location());
        await web.RunAsync(async db =>
        {
            var cut = await db.ServiceOfferings.IgnoreQueryFilters().SingleAsync(s => s.Id == service);
            // 25000 becomes 2_500_000 cents, and 40 % is kept as 4000, a hundred times the
            // percentage, leaving 6000 to the business so the two shares add up to 10000.
            Assert.Equal((2_500_000L, "percentage", 4000L, 6000L), (cut.PriceCents, cut.BarberCommissionMode, cut.BarberCommissionValue, cut.BusinessCommissionValue));
            var mask = await db.ServiceComplements.IgnoreQueryFilters().SingleAsync();
            // The add-on uses a fixed value instead of a percentage: 8000 and 3000 become 800_000
            // and 300_000 cents, and the business share is their difference, 500_000.
            Assert.Equal((800_000L, 300_000L, 500_000L), (mask.PriceCents, mask.ProfessionalCommissionValue, mask.BusinessCommissionValue));
        });
        var list = await (await store.GetAsync("/Servicios/Servicios")).TextAsync();
        Assert.Contains("Corte clásico", list);
        Assert.Contains("40 %", list);
        Assert.Contains("Mascarilla", await (await store.GetAsync("/Servicios/Complementos")).TextAsync());

        // The chair sale keeps a product per service; editing it sends to the service's form.
        await store.GetAsync("/Servicios/Venta");
        int product = 0;
        // The chair sale page, opened just above, names each service's product "SERVICIO-" plus
        // the service id, and SingleAsync checks that exactly one exists.
        await web.RunAsync(async db => product = (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Code == $"SERVICIO-{service}")).Id);
        var editor = await store.GetAsync($"/Productos/Editar?id={product}");
        // The product editor does not edit a service product itself; it redirects to the service
        // form with editId set.
        Assert.Equal($"/Servicios/Servicios?editId={service}", editor.Location());
        Assert.Contains("Editar servicio", await (await store.GetAsync(editor.Location())).TextAsync());
    }

    [Fact]
    public async Task A_user_made_a_barber_is_listed_as_a_professional_and_is_switched_off_then_deleted()
    {
        using var web = new WebStart();
        await AccountTests.RegisterAsync(web, "salon-equipo", businessType: "Servicios");
        var store = web.Browser("salon-equipo");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        var (user, profile) = await StaffTests.AddEmployeeAsync(web, "salon-equipo", "luis", "Cajero");
        // The employee starts as a cashier and is turned into a barber through the user editor. An
        // empty Password is sent alongside the other user fields.
        var edited = await store.PostFormAsync($"/Usuarios/Editar?id={user}", new()
        {
            ["Id"] = user.ToString(), ["FullName"] = "Luis Peña", ["Username"] = "luis", ["Password"] = "",
            ["Role"] = "Barbero", ["Document"] = "1030", ["Phone"] = "3004445566", ["HourlyRate"] = "0"
        });
        Assert.Equal("/Usuarios", edited.Location());
        var list = await (await store.GetAsync("/Servicios/Profesionales")).TextAsync();
        Assert.Contains("Luis Peña", list);
        // The username appears in a cell of its own on the professionals list, next to the full
        // name.
        Assert.Contains("<td>luis</td>", list);

        // The empty form with the handler and profile id in the query is enough for the toggle and
        // delete actions.
        await store.PostFormAsync("/Servicios/Profesionales", [], $"/Servicios/Profesionales?handler=Toggle&id={profile}");
        await web.RunAsync(async db => Assert.False((await db.EmployeeProfiles.IgnoreQueryFilters().SingleAsync(p => p.Id == profile)).Active));
        // A professional without bookings or history of his own goes away with the login.
        await store.PostFormAsync("/Servicios/Profesionales", [], $"/Servicios/Profesionales?handler=Delete&id={profile}");
        await web.RunAsync(async db =>
        {
            Assert.False(await db.EmployeeProfiles.IgnoreQueryFilters().AnyAsync(p => p.Id == profile));
            // Deleting the profile also removes the Operator row that the user editor worked on.
            Assert.False(await db.Operators.IgnoreQueryFilters().AnyAsync(o => o.Id == user));
        });
    }

    [Fact]
    public async Task A_chair_is_edited_and_a_switched_off_chair_cannot_be_booked_until_switched_on()
    {
        using var web = new WebStart();
        var (store, service, barber, chair, customer) = await SalonAsync(web, "salon-sillas");
        await store.PostFormAsync("/Servicios/Espacios", new() { ["SpaceName"] = "Terraza" }, "/Servicios/Espacios?handler=CreateSpace");
        // The chair is renamed and moved to the space created just above, then checked again at
        // the end of the test after being switched off and back on.
        var edited = await store.PostFormAsync("/Servicios/Espacios", new() { ["EditChairId"] = chair.ToString(), ["EditChairName"] = "Silla VIP", ["EditChairSpaceName"] = "Terraza" }, "/Servicios/Espacios?handler=EditChair");
        Assert.Equal("/Servicios/Espacios", edited.Location());
        Assert.Contains("Silla VIP", await (await store.GetAsync("/Servicios/Espacios")).TextAsync());

        await store.PostFormAsync("/Servicios/Espacios", new() { ["id"] = chair.ToString() }, "/Servicios/Espacios?handler=ToggleChair");
        // A switched-off chair drops out of the spaces page list.
        Assert.DoesNotContain("Silla VIP", await (await store.GetAsync("/Servicios/Espacios")).TextAsync());
        await BookAsync(store, customer, service, barber, chair, "10:00");
        // The refusal of a booking on the switched-off chair shows up as this message on the next
        // agenda page, and the check below confirms that no appointment row was written.
        Assert.Contains("Completa cliente, servicio y fecha de la cita.", await (await store.GetAsync("/Servicios/Agenda")).TextAsync());
        await web.RunAsync(async db => Assert.Empty(await db.ServiceAppointments.IgnoreQueryFilters().ToListAsync()));

        // ToggleChair flips the state, so the second call switches the chair back on and the same
        // booking then succeeds.
        await store.PostFormAsync("/Servicios/Espacios", new() { ["id"] = chair.ToString() }, "/Servicios/Espacios?handler=ToggleChair");
        await BookAsync(store, customer, service, barber, chair, "10:00");
        await web.RunAsync(async db =>
        {
            var chairRow = await db.RestaurantTables.IgnoreQueryFilters().SingleAsync(t => t.Id == chair);
            Assert.Equal(("Silla VIP", "Terraza", true), (chairRow.Name, chairRow.SpaceName, chairRow.Active));
            Assert.Equal(chair, (await db.ServiceAppointments.IgnoreQueryFilters().SingleAsync()).ChairId);
        });
    }

    [Fact]
    public async Task An_appointment_is_booked_assigned_moved_and_finished_and_a_stale_edit_is_refused()
    {
        using var web = new WebStart();
        var (store, service, barber, chair, customer) = await SalonAsync(web, "salon-agenda");
        Assert.Equal("/Servicios/Agenda", (await BookAsync(store, customer, service, null, chair, "09:30")).Location());
        var booked = await AppointmentAsync(web);
        // 09:30 local is 14:30 UTC, five hours later, hence 14.5 hours; a new booking starts as
        // "Pendiente".
        Assert.Equal((TimeSpan.FromHours(14.5), "Pendiente"), (booked.StartsUtc.TimeOfDay, booked.Status));
        // Without a professional the service cannot start; the board assigns one and confirms.
        await StatusAsync(web, store, "Cliente llegó", "En atención");
        // Only the arrival step took effect; the step into service was not applied while no
        // professional was assigned.
        Assert.Equal("Cliente llegó", (await AppointmentAsync(web)).Status);
        var arrived = await AppointmentAsync(web);
        // The reservations board assigns the barber, sending the version it read, and the arrived
        // appointment is then listed under the "llegadas" filter.
        await store.PostFormAsync("/Servicios/Reservas", new() { ["id"] = arrived.Id.ToString(), ["version"] = arrived.Version.ToString(), ["professionalId"] = barber.ToString() }, "/Servicios/Reservas?handler=Assign");
        Assert.Contains("Corte clásico", await (await store.GetAsync("/Servicios/Reservas?status=llegadas")).TextAsync());

        var current = await AppointmentAsync(web);
        // Update moves the appointment to 11:00 with the version read just before the move.
        Assert.Equal("/Servicios/Agenda", (await BookAsync(store, customer, service, barber, chair, "11:00", "Update",
            ("AppointmentId", current.Id.ToString()), ("AppointmentVersion", current.Version.ToString()))).Location());
        // 11:00 local becomes 16:00 UTC.
        Assert.Equal(TimeSpan.FromHours(16), (await AppointmentAsync(web)).StartsUtc.TimeOfDay);
        // The version read before the move no longer matches.
        await BookAsync(store, customer, service, barber, chair, "12:00", "Update", ("AppointmentId", current.Id.ToString()), ("AppointmentVersion", current.Version.ToString()));
        Assert.Contains("La cita cambió. Recarga antes de guardar.", await (await store.GetAsync("/Servicios/Agenda")).TextAsync());

        await StatusAsync(web, store, "En atención", "Finalizada");
        Assert.Equal("Finalizada", (await AppointmentAsync(web)).Status);
        // Once finished, the day's agenda offers a link that opens the POS for this appointment.
        Assert.Contains($"/PuntoVenta?appointmentId={current.Id}", await store.GetStringAsync($"/Servicios/Agenda?date={Today}"));
    }

    [Fact]
    public async Task A_chair_sale_is_held_for_the_pos_only_on_an_active_chair()
    {
        using var web = new WebStart();
        var (store, service, barber, chair, customer) = await SalonAsync(web, "salon-venta");
        var page = await (await store.GetAsync("/Servicios/Venta")).TextAsync();
        Assert.Contains("Corte clásico", page);
        int product = 0;
        await web.RunAsync(async db => product = (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Code == $"SERVICIO-{service}")).Id);
        var cart = JsonSerializer.Serialize(new[] { new { productId = product, quantity = 1 } });

        // Holding the sale needs an active chair; the held sale is then listed by the POS under a
        // label built from the chair, the barber and "Servicio pendiente".
        var held = await store.PostFormAsync("/Servicios/Venta", new() { ["ChairId"] = chair.ToString(), ["ProfessionalId"] = barber.ToString(), ["CustomerId"] = customer.ToString(), ["CartJson"] = cart }, "/Servicios/Venta?handler=Hold");
        Assert.Equal("/Servicios/Venta", held.Location());
        Assert.Contains("Silla Silla 1 · pedro · Servicio pendiente", Regex.Unescape(await store.GetStringAsync("/PuntoVenta?handler=HeldSales")));

        await store.PostFormAsync("/Servicios/Espacios", new() { ["id"] = chair.ToString() }, "/Servicios/Espacios?handler=ToggleChair");
        // The same hold on the now switched-off chair is refused with a message, and the count
        // below shows that the first hold is still the only one.
        var refused = await store.PostFormAsync("/Servicios/Venta", new() { ["ChairId"] = chair.ToString(), ["ProfessionalId"] = barber.ToString(), ["CartJson"] = cart }, "/Servicios/Venta?handler=Hold");
        Assert.Contains("Selecciona una silla disponible.", await refused.TextAsync());
        await web.RunAsync(async db => Assert.Equal(1, await db.HeldSales.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task A_finished_appointment_is_charged_at_the_pos_with_its_professional_and_chair()
    {
        using var web = new WebStart();
        var (store, service, barber, chair, customer) = await SalonAsync(web, "salon-cobro");
        var charged = await ChargeAppointmentAsync(web, store, service, barber, chair, customer);
        // A successful charge redirects to the POS with a receipt id.
        Assert.StartsWith("/PuntoVenta?receiptId=", charged.Location());
        var appointment = await AppointmentAsync(web);
        Assert.Equal("Facturada", appointment.Status);
        // Charging the invoiced appointment again (a second tab, a new request) is refused.
        var product = 0;
        await web.RunAsync(async db => product = await db.Sales.IgnoreQueryFilters().SelectMany(s => s.Lines).Select(l => l.ProductId).SingleAsync());
        var again = await store.PostFormAsync($"/PuntoVenta?appointmentId={appointment.Id}", new()
        {
            ["CartJson"] = JsonSerializer.Serialize(new[] { new { productId = product, quantity = 1 } }), ["RequestId"] = Guid.NewGuid().ToString(),
            ["SettingsVersion"] = Guid.Empty.ToString(), ["PaymentMethod"] = "cash", ["Received"] = "30000", ["PaymentPartsJson"] = "[]",
            ["AppointmentId"] = appointment.Id.ToString(), ["ProfessionalId"] = barber.ToString(), ["ChairId"] = chair.ToString(), ["CustomerId"] = customer.ToString()
        }, "/PuntoVenta");
        Assert.Contains("La cita ya no está disponible.", await again.TextAsync());
        await web.RunAsync(async db =>
        {
            var sale = await db.Sales.IgnoreQueryFilters().Include(s => s.Lines).SingleAsync();
            // One sale only: 25000 in cents, tied to the barber's profile, the chair and the
            // appointment, with a single line for the service's product.
            Assert.Equal((2_500_000L, barber, chair, appointment.Id), (sale.TotalCents, sale.ProfessionalId, sale.ChairId, sale.AppointmentId));
            Assert.Equal($"SERVICIO-{service}", sale.Lines.Single().ProductCode);
        });
    }

    [Fact]
    public async Task The_days_barber_settlement_writes_a_payroll_expense_once()
    {
        using var web = new WebStart();
        var (store, service, _, chair, customer) = await SalonAsync(web, "salon-liquidar");
        // A user with no staff profile comes first, so the barber's user and profile ids differ.
        await web.RunAsync(async db =>
        {
            // This user, added with no staff profile, makes the barber's user id and profile id
            // differ, so the assertions below can tell which of the two each page stores.
            db.Operators.Add(new Operator { TenantId = (await db.Tenants.SingleAsync(t => t.Slug == "salon-liquidar")).Id, Username = "caja", NormalizedUsername = "CAJA" });
            await db.SaveChangesAsync();
        });
        var (barberUser, barber) = await StaffTests.AddEmployeeAsync(web, "salon-liquidar", "juan", "Barbero");
        await ChargeAppointmentAsync(web, store, service, barber, chair, customer);
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The billed appointment counts through its sale only: 40 % of 25.000.
        Assert.Contains("$ 10.000", await (await store.GetAsync($"/Operacion/LiquidarBarberos?dia={day}")).TextAsync());
        // The form sends the profile id, while the stored settlement below carries the user id.
        // AjusteManual adds 500, so the expense is 10.000 plus 500, which is 10.500, or 1_050_000
        // cents.
        var fields = new Dictionary<string, string> { ["Dia"] = day, ["OperatorId"] = barber.ToString(), ["AjusteManual"] = "500", ["MedioPago"] = "Efectivo" };
        Assert.Equal($"/Operacion/LiquidarBarberos?dia={day}", (await store.PostFormAsync($"/Operacion/LiquidarBarberos?dia={day}", fields)).Location());
        // The second identical post for the same barber and day is refused, and the single expense
        // below shows that nothing was written twice.
        Assert.Contains("Este barbero ya fue liquidado para ese día.", await (await store.PostFormAsync($"/Operacion/LiquidarBarberos?dia={day}", fields)).TextAsync());
        await web.RunAsync(async db =>
        {
            var expense = await db.Expenses.IgnoreQueryFilters().SingleAsync();
            Assert.Equal(("Nómina", 1_050_000L, "Liquidación barbero · juan"), (expense.Category, expense.AmountCents, expense.Description));
            Assert.Equal(barberUser, (await db.PayrollSettlements.IgnoreQueryFilters().SingleAsync()).OperatorId);
        });
        Assert.Contains("$ 10.500", await (await store.GetAsync($"/Reportes/Barberia/Liquidaciones?barberoId={barberUser}")).TextAsync());
        // Closing the shift books the shift's commission under the barber's user too.
        Guid shift = default;
        await web.RunAsync(async db => shift = (await db.CashShifts.IgnoreQueryFilters().SingleAsync()).Id);
        // Closing the shift with a count of 0 writes a second settlement whose note begins
        // "BARBERIA|CAJA|", and it too is filed under the barber's user id.
        Assert.Equal("/Turnos", (await store.PostFormAsync("/Turnos", new() { ["ShiftId"] = shift.ToString(), ["ClosingAmount"] = "0", ["Note"] = "Conteo" }, "/Turnos?handler=Close")).Location());
        await web.RunAsync(async db => Assert.Equal(barberUser, (await db.PayrollSettlements.IgnoreQueryFilters().SingleAsync(p => p.Note.StartsWith("BARBERIA|CAJA|"))).OperatorId));
    }

    [Fact]
    public async Task The_barber_reports_show_the_service_the_chair_and_the_professional()
    {
        using var web = new WebStart();
        var (store, service, barber, chair, customer) = await SalonAsync(web, "salon-reportes");
        await ChargeAppointmentAsync(web, store, service, barber, chair, customer);

        var summary = await (await store.GetAsync("/Reportes/Barberia")).TextAsync();
        Assert.Contains("Reportes de barbería", summary);
        foreach (var text in new[] { "Corte clásico", "pedro", "Silla 1" }) Assert.Contains(text, summary);
        // The pattern ties one row together: barber, service, the sale source, one unit, 25.000
        // sold and 10.000 commission.
        Assert.Matches("pedro</strong></td><td[^>]*>Corte clásico</td><td>Venta registrada</td><td[^>]*>1</td><td[^>]*>\\$ 25.000</td><td[^>]*>\\$ 10.000", await (await store.GetAsync("/Reportes/Barberia/Barberos")).TextAsync());
        // Per service, 25.000 splits into 10.000 for the barber (40 %) and 15.000 for the business
        // (60 %).
        Assert.Matches("Corte clásico</strong></td><td[^>]*>1</td><td[^>]*>\\$ 25.000</td><td[^>]*>\\$ 10.000</td><td[^>]*>\\$ 15.000", await (await store.GetAsync("/Reportes/Barberia/Servicios")).TextAsync());
        Assert.Matches("Silla 1</strong></td><td[^>]*>1</td><td[^>]*>\\$ 25.000", await (await store.GetAsync("/Reportes/Barberia/Sillas")).TextAsync());
    }

    [Fact]
    public async Task Another_kind_of_business_gets_404_on_the_salon_pages()
    {
        using var web = new WebStart();
        // Registered without a business type, so this tenant is not a services business.
        await AccountTests.RegisterAsync(web, "tienda-sin-salon");
        var store = web.Browser("tienda-sin-salon");
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        // Every salon page, including the settlement and barber report pages, must answer 404 for
        // it.
        foreach (var page in new[] { "/Servicios", "/Servicios/Servicios", "/Servicios/Complementos", "/Servicios/Espacios", "/Servicios/Agenda", "/Servicios/Reservas", "/Servicios/Venta",
                     "/Operacion/LiquidarBarberos", "/Reportes/Barberia", "/Reportes/Barberia/Barberos", "/Reportes/Barberia/Servicios", "/Reportes/Barberia/Sillas", "/Reportes/Barberia/Liquidaciones" })
            Assert.Equal(HttpStatusCode.NotFound, (await store.GetAsync(page)).StatusCode);
    }
}
