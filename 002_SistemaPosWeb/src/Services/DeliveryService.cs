/*
 * Manages home deliveries tied to sales: building a job from a checkout request, moving it through
 * its states, recording incidents and cash-on-delivery collection, assigning couriers and settling
 * courier pay. The job-changing methods compare the caller's Version guid with the stored one,
 * reject a mismatch with a CheckoutException and set a new guid, so a stale screen cannot
 * overwrite newer data. Each change adds a DeliveryEvent through Event and may queue notifications
 * through Notify; all of these are written by the one SaveChangesAsync at the end of the method.
 * PrepareAsync does not save; it returns a job linked to the sale for the caller to persist.
 * Courier pay comes from delivered jobs (pay kind "Entrega") and from registered CourierDay rows
 * ("Día"); BalancesAsync and PayAsync total both over the same local-date period.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

public static class DeliveryService
{
    /// <summary>
    /// Job status names. Event rows can also carry "Cobrado" and "Novedad", which are never set as
    /// a job's Status.
    /// </summary>
    public static readonly string[] States = ["Pendiente", "Preparando", "Listo", "En camino", "Retraso", "Entregado", "No entregado", "Cancelado"];

    /// <summary>
    /// SpecifyKind marks the stored value as UTC so ConvertTimeFromUtc accepts it whatever Kind it
    /// was read with; for example 15:00 UTC becomes 10:00 in Bogotá.
    /// </summary>
    public static DateTime LocalTime(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById("America/Bogota"));
    /// <summary>
    /// Today's calendar date in Bogotá, not on the server clock; DayAsync and ValidatePeriod use it
    /// as the latest allowed date.
    /// </summary>
    public static DateTime LocalToday => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "America/Bogota").Date;
    /// <summary>
    /// Reads the value as Bogotá wall-clock time; marking it Unspecified lets ConvertTimeToUtc
    /// apply the given zone instead of rejecting a Utc or Local kind. Local midnight becomes 05:00
    /// UTC.
    /// </summary>
    public static DateTime ToUtc(DateTime local) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById("America/Bogota"));
    /// <summary>
    /// Turns a peso amount into cents: 3500.25 gives 350025. Values below 0, above 10,000,000, or
    /// with a third decimal (3500.255 changes under Round) are rejected, so the cast never drops a
    /// fraction.
    /// </summary>
    public static long Money(decimal amount)
    {
        if (amount < 0 || amount > 10_000_000 || decimal.Round(amount, 2) != amount) throw new CheckoutException("El valor debe estar entre 0 y 10.000.000 COP, con hasta dos decimales.");
        return (long)(amount * 100);
    }
    /// <summary>
    /// Returns the alphabetically first active zone. When none exists, creates and saves "General"
    /// with the settings' base fee, or 350000 cents when settings are missing or the fee is not
    /// positive. The lifted comparison is false for a null settings row.
    /// </summary>
    public static async Task<DeliveryZone> EnsureGeneralZoneAsync(PosDbContext db)
    {
        var zone = await db.DeliveryZones.OrderBy(x => x.Name).FirstOrDefaultAsync(x => x.Active);
        if (zone != null) return zone;
        var settings = await db.SaleSettings.AsNoTracking().SingleOrDefaultAsync();
        zone = new DeliveryZone { TenantId = db.CurrentTenantId, Name = "General", FeeCents = settings?.DeliveryBaseCents > 0 ? settings.DeliveryBaseCents : 350000, Active = true, Version = Guid.NewGuid() };
        db.DeliveryZones.Add(zone);
        await db.SaveChangesAsync();
        return zone;
    }
    /// <summary>
    /// Validates the request, then builds an unsaved job that copies the zone's fee, courier fee
    /// and name. Later zone edits therefore do not change this job. The pending event goes into the
    /// job's own Events collection, so it is saved with the job.
    /// </summary>
    public static async Task<DeliveryJob> PrepareAsync(PosDbContext db, Sale sale, DeliveryRequest request, string actor)
    {
        // Name, phone and address are checked after trimming (120, 30 and 250 characters).
        // Instructions are checked before trimming.
        if (request == null || string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 120 || string.IsNullOrWhiteSpace(request.Phone) || request.Phone.Trim().Length > 30 || string.IsNullOrWhiteSpace(request.Address) || request.Address.Trim().Length > 250 || (request.Instructions ?? "").Length > 250) throw new CheckoutException("Completa nombre, teléfono, dirección y zona del domicilio.");
        var zone = await db.DeliveryZones.AsNoTracking().SingleOrDefaultAsync(z => z.Id == request.ZoneId && z.Active) ?? throw new CheckoutException("La zona del domicilio no está disponible.");
        // A version mismatch means the zone row changed after the caller showed its fee, so the
        // sale must be reconfirmed.
        if (zone.Version != request.ZoneVersion) throw new CheckoutException("La tarifa de la zona cambió. Recarga y confirma el domicilio antes de cobrar.");
        var mode = request.CollectionMode.Trim();
        if (mode is not ("Online" or "ContraEntrega")) throw new CheckoutException("Selecciona si el domicilio se paga en línea o contra entrega.");
        Courier? courier = null;
        // A courier is optional; when an id is given, it must belong to an active courier.
        if (request.CourierId is not null) courier = await db.Couriers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == request.CourierId.Value && c.Active) ?? throw new CheckoutException("Selecciona un repartidor activo.");
        // A per-delivery courier earns the zone's courier fee, or the courier's own rate when the
        // zone has none. A zone fee of 200000 gives 200000, and a null zone fee falls back to
        // RateCents. Other pay kinds earn 0 per job.
        var job = new DeliveryJob { TenantId = db.CurrentTenantId, Sale = sale, ZoneId = zone.Id, ZoneName = zone.Name, FeeCents = zone.FeeCents, ZoneCourierFeeCents = zone.CourierFeeCents, CollectionMode = mode, CustomerName = request.Name.Trim(), Phone = request.Phone.Trim(), Address = request.Address.Trim(), Instructions = (request.Instructions ?? "").Trim(), CourierId = courier?.Id, CourierName = courier?.Name ?? "", PayKind = courier?.PayKind ?? "", CourierPayCents = courier is null ? 0 : (courier.PayKind == "Entrega" ? zone.CourierFeeCents ?? courier.RateCents : 0) };
        job.Events.Add(Event(db, job.Id, "Pendiente", "Domicilio creado con la venta", actor));
        return job;
    }
    /// <summary>
    /// The board: jobs in the given status, or with none the open ones (not cancelled, and not
    /// delivered unless cash on delivery is still to collect), newest change first, at most 100.
    /// </summary>
    public static Task<List<DeliveryJob>> ListAsync(PosDbContext db, string? status, int? saleId) =>
        db.DeliveryJobs.AsNoTracking().Include(x => x.Sale).Include(x => x.Events)
            .Where(x => status == null ? x.Status != "Cancelado" && (x.Status != "Entregado" || x.CollectionMode == "ContraEntrega" && x.CollectedCents == 0) : x.Status == status)
            .Where(x => saleId == null || x.SaleId == saleId)
            .OrderByDescending(x => x.UpdatedUtc).Take(100).ToListAsync();
    /// <summary>
    /// Records the one payment of a cash-on-delivery job after delivery. The amount must equal the
    /// sale total exactly. It fills the sale's payment fields, adds a SalePayment and logs a
    /// "Cobrado" event.
    /// </summary>
    public static async Task CollectAsync(PosDbContext db, Guid id, Guid version, long amountCents, string method, string note, string actor)
    {
        if (amountCents <= 0 || amountCents > 100_000_000_000 || method is not ("Efectivo" or "Tarjeta" or "Transferencia")) throw new CheckoutException("Revisa el valor y el medio del cobro.");
        var job = await db.DeliveryJobs.Include(x => x.Sale).SingleOrDefaultAsync(x => x.Id == id) ?? throw new CheckoutException("El domicilio no está disponible.");
        if (job.Version != version) throw new CheckoutException("El domicilio cambió. Actualiza antes de registrar el cobro.");
        if (job.CollectionMode != "ContraEntrega") throw new CheckoutException("Este domicilio ya está configurado como pago en línea.");
        if (job.Status != "Entregado") throw new CheckoutException("Solo puedes registrar el cobro cuando el domicilio esté entregado.");
        // A positive CollectedCents marks the job as collected, which also removes it from the
        // default ListAsync board.
        if (job.CollectedCents > 0) throw new CheckoutException("El cobro de este domicilio ya fue registrado.");
        if (amountCents != job.Sale.TotalCents) throw new CheckoutException("El valor recibido debe ser igual al total de la venta.");
        note = (note ?? "").Trim(); if (note.Length > 250) throw new CheckoutException("La nota no puede superar 250 caracteres.");
        // The default arm is reached only by "Transferencia", because the check above admits just
        // three methods.
        var code = method switch { "Efectivo" => "cash", "Tarjeta" => "card", _ => "transfer" };
        job.CollectedCents = amountCents; job.CollectionMethod = method; job.CollectedUtc = DateTime.UtcNow; job.UpdatedUtc = DateTime.UtcNow; job.Version = Guid.NewGuid();
        job.Sale.PaymentMethod = method; job.Sale.PaymentMethodCode = code; job.Sale.PaymentKind = method; job.Sale.ReceivedCents = amountCents;
        db.SalePayments.Add(new SalePayment { TenantId = db.CurrentTenantId, Sale = job.Sale, MethodCode = code, MethodName = method, Kind = method, AmountCents = amountCents });
        db.DeliveryEvents.Add(Event(db, job.Id, "Cobrado", $"Cobro contra entrega · {method} · {Display.Money(amountCents)}" + (note.Length > 0 ? " · " + note : ""), actor));
        // Every open cash shift gets a new Version, so an operation that checks a shift version
        // read before this collection is rejected.
        var shifts = await db.CashShifts.Where(x => x.Status == "Abierto").ToListAsync();
        foreach (var shift in shifts) shift.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
    }
    /// <summary>
    /// Confirms delivery only from "En camino". StatusAsync also allows "Entregado" from "Retraso".
    /// Setting DeliveredUtc here makes the job count in courier balances.
    /// </summary>
    public static async Task ConfirmDeliveryAsync(PosDbContext db, Guid id, Guid version, string receivedBy, string observation, string evidenceUrl, string actor)
    {
        var job = await db.DeliveryJobs.SingleOrDefaultAsync(x => x.Id == id) ?? throw new CheckoutException("El domicilio no está disponible.");
        if (job.Version != version || job.Status != "En camino") throw new CheckoutException("El domicilio cambió o todavía no está en camino.");
        receivedBy = (receivedBy ?? "").Trim(); observation = (observation ?? "").Trim(); evidenceUrl = (evidenceUrl ?? "").Trim();
        if (receivedBy.Length > 120 || observation.Length > 250 || evidenceUrl.Length > 500) throw new CheckoutException("Revisa los datos de entrega.");
        job.Status = "Entregado"; job.DeliveredUtc = DateTime.UtcNow; job.ReceivedBy = receivedBy; job.DeliveryObservation = observation; job.EvidenceUrl = evidenceUrl; job.UpdatedUtc = DateTime.UtcNow; job.Version = Guid.NewGuid();
        // An empty receiver is logged as "No indicado".
        db.DeliveryEvents.Add(Event(db, job.Id, "Entregado", "Recibió: " + (receivedBy.Length == 0 ? "No indicado" : receivedBy) + (observation.Length > 0 ? " · " + observation : ""), actor));
        Notify(db, job, "Entrega confirmada", $"El domicilio #{job.SaleId} fue entregado por {actor}.", "entregado", "Administrador", "admin");
        await db.SaveChangesAsync();
    }
    /// <summary>
    /// Closes an open job with an incident. A reschedule sends it back to "Listo" with a future
    /// ScheduledUtc; any other issue sets "No entregado". CanChange is not consulted here, so
    /// "Pendiente" can also become "No entregado".
    /// </summary>
    public static async Task RegisterIncidentAsync(PosDbContext db, Guid id, Guid version, string issueType, string note, DateTime? scheduledUtc, string actor)
    {
        var job = await db.DeliveryJobs.SingleOrDefaultAsync(x => x.Id == id) ?? throw new CheckoutException("El domicilio no está disponible.");
        if (job.Version != version || job.Status is "Entregado" or "Cancelado") throw new CheckoutException("El domicilio cambió o ya está cerrado.");
        issueType = (issueType ?? "").Trim(); note = (note ?? "").Trim();
        if (issueType is not ("Cliente ausente" or "Dirección incorrecta" or "Producto faltante" or "Reprogramación" or "Otro") || note.Length > 250) throw new CheckoutException("Selecciona una novedad válida y una nota de hasta 250 caracteres.");
        // ToUniversalTime treats an Unspecified or Local value as server-local time, so callers
        // control the result through the value's Kind.
        if (issueType == "Reprogramación" && (!scheduledUtc.HasValue || scheduledUtc.Value.ToUniversalTime() <= DateTime.UtcNow)) throw new CheckoutException("Selecciona una fecha futura para reprogramar.");
        // ScheduledUtc is cleared for every issue type except a reschedule.
        job.IssueType = issueType; job.IssueNote = note; job.ScheduledUtc = issueType == "Reprogramación" ? scheduledUtc!.Value.ToUniversalTime() : null;
        job.Status = issueType == "Reprogramación" ? "Listo" : "No entregado"; job.UpdatedUtc = DateTime.UtcNow; job.Version = Guid.NewGuid();
        db.DeliveryEvents.Add(Event(db, job.Id, "Novedad", issueType + (note.Length > 0 ? " · " + note : ""), actor));
        await db.SaveChangesAsync();
    }
    /// <summary>
    /// Builds an event row for the job id given; actors longer than 120 characters are cut to their
    /// first 120.
    /// </summary>
    private static DeliveryEvent Event(PosDbContext db, Guid id, string status, string note, string actor) => new() { TenantId = db.CurrentTenantId, DeliveryId = id, Status = status, Note = note, Actor = actor.Length > 120 ? actor[..120] : actor };


    /// <summary>
    /// Courier changes are allowed only before dispatch. Pay is recomputed from the zone courier
    /// fee stored on the job, not the zone's current value. The event keeps the job's current
    /// status.
    /// </summary>
    public static async Task AssignAsync(PosDbContext db, Guid id, Guid version, Guid courierId, string actor)
    {
        var job = await db.DeliveryJobs.SingleOrDefaultAsync(j => j.Id == id) ?? throw new CheckoutException("El domicilio no está disponible.");
        if (job.Version != version || job.Status is not ("Pendiente" or "Preparando" or "Listo")) throw new CheckoutException("El domicilio ya está en gestión y no admite cambio de repartidor.");
        var courier = await db.Couriers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == courierId && c.Active) ?? throw new CheckoutException("Selecciona un repartidor activo de tu negocio.");
        job.CourierId = courier.Id; job.CourierName = courier.Name; job.PayKind = courier.PayKind; job.CourierPayCents = courier.PayKind == "Entrega" ? job.ZoneCourierFeeCents ?? courier.RateCents : 0; job.Version = Guid.NewGuid(); job.UpdatedUtc = DateTime.UtcNow;
        db.DeliveryEvents.Add(Event(db, job.Id, job.Status, "Asignado a " + courier.Name + " · pago por " + courier.PayKind.ToLowerInvariant(), actor));
        await db.SaveChangesAsync();
    }
    /// <summary>
    /// Transition table: "Entregado" and "Cancelado" allow no moves out, and an unknown current
    /// state yields false. For example, "Listo" to "Entregado" is refused because the job must pass
    /// "En camino" first, while "No entregado" can return to "Listo".
    /// </summary>
    public static bool CanChange(string from, string to) => from switch
    {
        "Pendiente" => to is "Preparando" or "Listo" or "En camino" or "Cancelado", "Preparando" => to is "Listo" or "En camino" or "Cancelado",
        "Listo" => to is "En camino" or "Cancelado", "En camino" => to is "Retraso" or "Entregado" or "No entregado",
        "Retraso" => to is "En camino" or "Entregado" or "No entregado", "No entregado" => to is "Listo" or "Cancelado", _ => false
    };
    /// <summary>
    /// Applies a CanChange transition. Cancelling or failing needs a reason, and dispatching needs
    /// a courier who is active at that moment. "Entregado" stamps DeliveredUtc so the job enters
    /// courier balances. Dispatch, delay and delivery queue notifications.
    /// </summary>
    public static async Task StatusAsync(PosDbContext db, Guid id, Guid version, string status, string note, string actor)
    {
        var job = await db.DeliveryJobs.SingleOrDefaultAsync(j => j.Id == id) ?? throw new CheckoutException("El domicilio no está disponible.");
        if (job.Version != version || !CanChange(job.Status, status)) throw new CheckoutException("El estado cambió o la transición no es válida. Recarga el domicilio.");
        note = (note ?? "").Trim();
        if (note.Length > 250 || (status is "Cancelado" or "No entregado") && note.Length == 0) throw new CheckoutException("Indica un motivo de hasta 250 caracteres para cancelaciones o entregas fallidas.");
        if (status == "En camino" && (job.CourierId is null || !await db.Couriers.AnyAsync(c => c.Id == job.CourierId && c.Active))) throw new CheckoutException("Asigna un repartidor activo antes de despachar.");
        job.Status = status; job.UpdatedUtc = DateTime.UtcNow; job.Version = Guid.NewGuid();
        if (status == "Entregado") job.DeliveredUtc = DateTime.UtcNow;
        db.DeliveryEvents.Add(Event(db, job.Id, status, note, actor));
        // Customer notices are keyed by the job's phone. Notify skips them when the phone is blank
        // after trimming.
        if (status == "En camino") Notify(db, job, "Tu pedido fue despachado", $"Tu pedido #{job.SaleId} ya está en camino.", "despachado", "Cliente", job.Phone);
        else if (status == "Retraso")
        {
            // A delay notifies both the administrator and the customer, using two distinct types
            // so the duplicate check does not suppress either one.
            Notify(db, job, "Domicilio retrasado", $"El domicilio #{job.SaleId} presenta un retraso. Revisa su seguimiento.", "retraso", "Administrador", "admin");
            Notify(db, job, "Tu pedido presenta un retraso", $"Tu pedido #{job.SaleId} está tardando más de lo previsto. Te avisaremos cuando continúe.", "retraso_cliente", "Cliente", job.Phone);
        }
        else if (status == "Entregado") Notify(db, job, "Entrega confirmada", $"El domicilio #{job.SaleId} fue marcado como entregado.", "entregado", "Administrador", "admin");
        await db.SaveChangesAsync();
    }
    /// <summary>
    /// Deduplication looks only at notifications already tracked in this context's Local view for
    /// the same job and type. It therefore prevents two of the same kind within one save, such as
    /// "entregado" from ConfirmDeliveryAsync if it were combined with another call. The recipient
    /// key is cut to 190 characters.
    /// </summary>
    private static void Notify(PosDbContext db, DeliveryJob job, string title, string message, string type, string recipientKind, string recipientKey)
    {
        recipientKey = recipientKey.Trim();
        if (recipientKey.Length == 0 || db.DeliveryNotifications.Local.Any(x => x.DeliveryId == job.Id && x.Type == type)) return;
        db.DeliveryNotifications.Add(new DeliveryNotification { TenantId = db.CurrentTenantId, DeliveryId = job.Id, RecipientKind = recipientKind, RecipientKey = recipientKey.Length > 190 ? recipientKey[..190] : recipientKey, Type = type, Title = title, Message = message });
    }
    /// <summary>
    /// Registers one worked day for a courier paid per day, storing the courier's current rate.
    /// requestId makes the call repeatable: a second request with the same id returns without error
    /// or change.
    /// </summary>
    public static async Task DayAsync(PosDbContext db, Guid requestId, Guid courierId, DateTime date, string note)
    {
        date = date.Date;
        // The date must fall between one year ago and today, both as Bogotá dates; time of day was
        // dropped above.
        if (requestId == Guid.Empty || date > LocalToday || date < LocalToday.AddYears(-1) || (note ?? "").Length > 250) throw new CheckoutException("Selecciona una jornada de hoy o del último año y una nota válida.");
        if (await db.CourierDays.AnyAsync(d => d.Id == requestId)) return;
        var courier = await db.Couriers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == courierId && c.Active && c.PayKind == "Día") ?? throw new CheckoutException("El repartidor debe estar activo y configurado con pago por día.");
        // A second registration for the same courier and date, under a different request id, is
        // rejected.
        if (await db.CourierDays.AnyAsync(d => d.CourierId == courierId && d.WorkDate == date)) throw new CheckoutException("La jornada de este repartidor ya está registrada.");
        db.CourierDays.Add(new CourierDay { Id = requestId, TenantId = db.CurrentTenantId, CourierId = courierId, WorkDate = date, RateCents = courier.RateCents, Note = (note ?? "").Trim() });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Bounds are inclusive local dates. An end 366 days after the start still passes and covers
    /// 367 calendar days. An end after today or before the start is rejected.
    /// </summary>
    public static void ValidatePeriod(DateTime from, DateTime to)
    {
        if (from.Date > to.Date || (to.Date - from.Date).TotalDays > 366 || to.Date > LocalToday) throw new CheckoutException("Selecciona un período de hasta un año, sin fechas futuras.");
    }
    public static async Task<List<CourierBalance>> BalancesAsync(PosDbContext db, DateTime from, DateTime to)
    {
        ValidatePeriod(from, to);
        // The period runs from local midnight of from up to, but not including, local midnight
        // after to, both converted to UTC. CourierDay dates are compared as plain local dates
        // instead.
        var start = ToUtc(from.Date); var end = ToUtc(to.Date.AddDays(1));
        var jobs = await db.DeliveryJobs.AsNoTracking().Where(j => j.CourierId != null && j.PayKind == "Entrega" && j.Status == "Entregado" && j.PaymentId == null && j.DeliveredUtc >= start && j.DeliveredUtc < end).ToListAsync();
        var days = await db.CourierDays.AsNoTracking().Where(d => d.PaymentId == null && d.WorkDate >= from.Date && d.WorkDate <= to.Date).ToListAsync();
        // One row per courier with unpaid jobs or days: the job count, the day count and the
        // combined pay. The checked sum throws on long overflow instead of wrapping.
        return jobs.Select(j => j.CourierId!.Value).Concat(days.Select(d => d.CourierId)).Distinct().Select(id => new CourierBalance(id, jobs.Count(j => j.CourierId == id), days.Count(d => d.CourierId == id), checked(jobs.Where(j => j.CourierId == id).Sum(j => j.CourierPayCents) + days.Where(d => d.CourierId == id).Sum(d => d.RateCents)))).ToList();
    }
    /// <summary>
    /// Settles a courier's unpaid jobs and days in the period. requestId makes a retried call a
    /// no-op, and expectedCents must equal the freshly computed total, so the payment matches the
    /// balance the user saw. The courier need not be active.
    /// </summary>
    public static async Task PayAsync(PosDbContext db, Guid requestId, Guid courierId, DateTime from, DateTime to, long expectedCents, string method, string note, string actor)
    {
        ValidatePeriod(from, to);
        if (requestId == Guid.Empty || method is not ("Efectivo" or "Transferencia") || (note ?? "").Length > 250) throw new CheckoutException("Revisa el medio de pago y la nota.");
        if (await db.CourierPayments.AnyAsync(p => p.Id == requestId)) return;
        if (!await db.Couriers.AnyAsync(c => c.Id == courierId)) throw new CheckoutException("El repartidor no pertenece a tu negocio.");
        await using var tx = await db.Database.BeginTransactionAsync();
        var start = ToUtc(from.Date); var end = ToUtc(to.Date.AddDays(1));
        var jobs = await db.DeliveryJobs.Where(j => j.CourierId == courierId && j.PayKind == "Entrega" && j.Status == "Entregado" && j.PaymentId == null && j.DeliveredUtc >= start && j.DeliveredUtc < end).ToListAsync();
        var days = await db.CourierDays.Where(d => d.CourierId == courierId && d.PaymentId == null && d.WorkDate >= from.Date && d.WorkDate <= to.Date).ToListAsync();
        var pay = checked(jobs.Sum(j => j.CourierPayCents) + days.Sum(d => d.RateCents));
        // Nothing to pay, or a total that moved since the balance was read (a new delivery, or a
        // concurrent payment), rejects the request.
        if (jobs.Count + days.Count == 0 || pay != expectedCents) throw new CheckoutException("El saldo cambió o ya se pagó. Actualiza el período antes de registrar el pago.");
        db.CourierPayments.Add(new CourierPayment { Id = requestId, TenantId = db.CurrentTenantId, CourierId = courierId, FromDate = from.Date, ToDate = to.Date, TotalCents = pay, DeliveryCount = jobs.Count, DayCount = days.Count, Method = method, Note = (note ?? "").Trim(), Actor = actor.Length > 120 ? actor[..120] : actor });
        // Setting PaymentId on each counted row removes it from later balances and payments.
        foreach (var job in jobs) { job.PaymentId = requestId; job.Version = Guid.NewGuid(); }
        foreach (var day in days) { day.PaymentId = requestId; day.Version = Guid.NewGuid(); }
        await db.SaveChangesAsync();
        // Commit comes after the save. An exception before it leaves the transaction uncommitted,
        // and disposal rolls it back, so no payment is recorded without its marked rows.
        await tx.CommitAsync();
    }
}
