/*
 * Lists active customers for mobile users, filtered by name or document and paged thirty at a
 * time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    async Task<object> CustomersIndex(MobileUser user, IQueryCollection query)
    {
        // The permission check runs before any parsing or query.
        user.Require(new[] { "ventas", "clientes" });
        string search = ((string?)query["search"] ?? "").Trim();
        if (search.Length > 100) throw new MobileError(422, "invalid_input", "La búsqueda es demasiado larga.");
        // A missing or non-numeric page falls back to 1, and the 100000 cap keeps the skip offset
        // within int range.
        int page = int.TryParse((string?)query["page"], out int parsed) ? parsed : 1;
        if (page is < 1 or > 100000) throw new MobileError(422, "invalid_input", "Página no válida.");

        var q = db.Customers.AsNoTracking().Where(x => x.Active
            && (search == "" || x.Name.Contains(search) || x.Document.Contains(search)));
        int total = await q.CountAsync();
        var rows = await q
            .OrderBy(x => x.Document == "222222" ? 0 : 1).ThenBy(x => x.Name).ThenBy(x => x.Id)
            .Skip((page - 1) * 30).Take(30)
            .Select(x => new { id = x.Id, name = x.Name, document = x.Document, phone = x.Phone })
            .ToListAsync();
        // hasMore compares rows covered so far with the total, so page 2 of 65 gives 60 < 65,
        // which is true.
        return new { customers = rows, pagination = new { page, total, hasMore = page * 30 < total } };
    }
}
