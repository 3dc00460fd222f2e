/*
 * Date helpers and data operations for birthday offers. Next and On work out a customer's birthday
 * in a given year. Near filters customers by a month-day key, so the year never matters.
 * SaveOfferAsync creates or updates an offer, using a version check. RedeemAsync can be called
 * again with the same request id without effect. It accepts a redemption only inside the offer's
 * window, and only once per customer, offer and birthday year.
 */
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>Birthday offers of the business and their redemptions, one per customer, offer and year.</summary>
public static class CustomerBirthdays
{
    /// <summary>The birthday in the year of <paramref name="today"/>, or the next year once it passed (29 February is 28 February in other years).</summary>
    public static DateTime Next(DateTime birthDate, DateTime today)
    {
        // On clamps the day to the month's length. A 29 February birth in a non-leap year gives 28
        // February.
        var thisYear = On(birthDate, today.Year);
        // The comparison uses today's date, so a birthday falling today still counts for this
        // year. A birthday of 10 March checked on 11 March moves to next year.
        return thisYear >= today.Date ? thisYear : On(birthDate, today.Year + 1);
    }

    /// <summary>
    /// DaysInMonth depends on the year, so February is 28 or 29 days long.
    /// </summary>
    private static DateTime On(DateTime birthDate, int year) => new(year, birthDate.Month, Math.Min(birthDate.Day, DateTime.DaysInMonth(year, birthDate.Month)));

    /// <summary>Active customers whose birthday falls from <paramref name="daysBack"/> days ago to <paramref name="daysAhead"/> days ahead.</summary>
    public static IQueryable<Customer> Near(PosDbContext db, DateTime today, int daysBack, int daysAhead)
    {
        // Each day becomes month*100+day, so 3 February is 203. With daysBack 2 and daysAhead 3,
        // the range runs from -2 to +3 and gives 6 keys. A window that crosses New Year still
        // matches, because the year is dropped.
        var days = Enumerable.Range(-daysBack, daysBack + daysAhead + 1).Select(d => today.AddDays(d)).Select(d => d.Month * 100 + d.Day).ToList();
        return db.Customers.AsNoTracking().Where(c => c.Active && c.Document != "222222" && c.BirthDate != null && days.Contains(c.BirthDate.Value.Month * 100 + c.BirthDate.Value.Day));
    }

    /// <summary>
    /// An id that matches no offer creates a new one. For an existing offer, the posted version
    /// must equal the stored one.
    /// </summary>
    public static async Task SaveOfferAsync(PosDbContext db, Guid id, Guid version, string name, string benefit, string message, int daysBefore, int daysAfter, bool active)
    {
        name = (name ?? "").Trim(); benefit = (benefit ?? "").Trim(); message = (message ?? "").Trim();
        // Trimming happens first, so names made only of spaces count as empty.
        if (name.Length is 0 or > 100 || benefit.Length is 0 or > 250 || message.Length > 1000 || daysBefore is < 0 or > 30 || daysAfter is < 0 or > 30)
            throw new CheckoutException("Revisa el nombre, el beneficio, el mensaje y los días antes y después (0 a 30).");
        var offer = await db.BirthdayOffers.SingleOrDefaultAsync(o => o.Id == id);
        // An empty id gets a new Guid. Any other unknown id is kept as the new offer's id.
        if (offer is null) db.BirthdayOffers.Add(offer = new BirthdayOffer { Id = id == Guid.Empty ? Guid.NewGuid() : id, TenantId = db.CurrentTenantId });
        else if (offer.Version != version) throw new CheckoutException("La oferta cambió. Recarga antes de guardar.");
        offer.Name = name; offer.Benefit = benefit; offer.Message = message; offer.DaysBefore = daysBefore; offer.DaysAfter = daysAfter; offer.Active = active;
        // A fresh version after every save makes forms loaded before it fail the next check.
        offer.Version = Guid.NewGuid();
        await db.SaveChangesAsync();
    }

    /// <summary>Records that the customer received the offer for the birthday of <paramref name="year"/>, inside the offer's window.</summary>
    public static async Task RedeemAsync(PosDbContext db, int customerId, Guid offerId, Guid offerVersion, Guid requestId, int year, string actor)
    {
        // The request id becomes the redemption's id, so it cannot be empty.
        if (requestId == Guid.Empty) throw new CheckoutException("Solicitud de beneficio inválida.");
        // A repeated request that was already stored returns quietly instead of failing.
        if (await db.BirthdayRedemptions.AnyAsync(r => r.Id == requestId)) return;
        var offer = await db.BirthdayOffers.AsNoTracking().SingleOrDefaultAsync(o => o.Id == offerId && o.Active);
        // The offer must be active and still at the version the caller loaded.
        if (offer is null || offer.Version != offerVersion) throw new CheckoutException("La oferta cambió o está inactiva. Recarga antes de entregarla.");
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId && c.Active && c.Document != "222222");
        if (customer?.BirthDate is not { } birthDate) throw new CheckoutException("El cliente no tiene fecha de cumpleaños registrada.");
        // The window is checked against the local day, not UTC.
        var today = DeliveryService.LocalToday;
        var birthday = On(birthDate, year);
        // Both ends are inclusive. With a birthday of 10 March, DaysBefore 3 and DaysAfter 2,
        // redemption is allowed from 7 to 12 March.
        if (today < birthday.AddDays(-offer.DaysBefore) || today > birthday.AddDays(offer.DaysAfter))
            throw new CheckoutException("El beneficio solo se entrega en los días de la oferta alrededor del cumpleaños.");
        // This enforces one redemption per customer, offer and birthday year, whatever the request
        // id.
        if (await db.BirthdayRedemptions.AnyAsync(r => r.CustomerId == customerId && r.OfferId == offerId && r.BirthdayYear == year))
            throw new CheckoutException("Este beneficio ya fue entregado para este cumpleaños.");
        // The benefit text is copied from the offer, so later edits to the offer do not change it.
        // Actor is truncated to 120 characters.
        db.BirthdayRedemptions.Add(new BirthdayRedemption { Id = requestId, TenantId = db.CurrentTenantId, CustomerId = customerId, OfferId = offerId, BirthdayYear = year, Benefit = offer.Benefit, Actor = PosDbContext.Truncate(actor, 120) });
        await db.SaveChangesAsync();
    }
}
