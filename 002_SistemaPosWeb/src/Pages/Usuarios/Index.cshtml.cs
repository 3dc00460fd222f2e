/*
 * Lists every operator sorted by username, joining employee profiles in memory by operator id.
 * Operators without a profile are shown as active administrators named by their username, with
 * zero rate.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Pages.Usuarios;

public class IndexModel : PageModel
{
    private readonly PosDbContext db;

    public IndexModel(PosDbContext db)
    {
        this.db = db;
    }

    public List<UserRow> Users { get; private set; } = new();

    public async Task OnGetAsync()
    {
        // Keyed by OperatorId; two profiles for one operator make ToDictionaryAsync throw.
        var profiles = await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x => x.OperatorId);
        var users = await db.Operators.AsNoTracking().OrderBy(x => x.Username).ToListAsync();
        Users = users.Select(x => profiles.TryGetValue(x.Id, out var p)
            ? new UserRow(x.Id, p.FullName, x.Username, p.Role, p.Document, p.Phone, p.Active, p.HourlyRateCents)
            : new UserRow(x.Id, x.Username, x.Username, "Administrador", "", "", true, 0)).ToList();
    }

    public sealed record UserRow(int Id, string FullName, string Username, string Role, string Document,
        string Phone, bool Active, long HourlyRateCents);
}
