/*
 * Shows a customer alert badge for the current tenant. It counts birthdays today, birthdays in the
 * next seven days, and active customers whose points reach the loyalty reward threshold. Nothing
 * is rendered when no tenant is set or every count is zero.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;using SistemaPos.Web;using SistemaPos.Web.Domain;
using SistemaPos.Web.Data;using SistemaPos.Web.Services;
namespace SistemaPos.Web.ViewComponents;
public sealed record CustomerAlerts(int Today, int Upcoming, int Ready);
public class CustomerAlertsViewComponent : ViewComponent
{
    private readonly PosDbContext _db; public CustomerAlertsViewComponent(PosDbContext db) => _db = db;
    public async Task<IViewComponentResult> InvokeAsync()
    {
        // With no tenant selected, an empty result is returned and no queries run.
        if (_db.CurrentTenantId == Guid.Empty) return Content("");
        var today = DeliveryService.LocalToday;
        var dates = await CustomerBirthdays.Near(_db, today, 0, 7).Select(c => c.BirthDate!.Value).ToListAsync();
        var s = dates.Count(d => CustomerBirthdays.Next(d,today) == today);
        // A value above zero leaves out today's birthdays, so they are counted only once.
        var u = dates.Count(d => (CustomerBirthdays.Next(d,today) - today).TotalDays is > 0 and <= 7);
        var program = await _db.LoyaltyPrograms.AsNoTracking().SingleOrDefaultAsync();
        // The reward count runs only when a loyalty program exists and is enabled.
        // SingleOrDefaultAsync throws if the tenant has more than one program row. Customers whose
        // document is "222222" are left out.
        var r = program?.Enabled==true ? await _db.CustomerProfiles.AsNoTracking()
            .Join(_db.Customers.AsNoTracking(),p=>p.CustomerId,c=>c.Id,(p,c)=>new{p,c})
            .Where(x=>x.c.Active && x.c.Document!="222222" && x.p.Points>=program.RewardPoints).Select(x=>x.p).CountAsync() : 0;
        return s+u+r==0 ? Content("") : View(new CustomerAlerts(s,u,r));
    }
}
