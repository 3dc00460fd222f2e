/*
 * Returns active products whose name or code contains the trimmed search text, sorted by name and
 * capped at 200, as a data list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> Products(MobileUser user, IQueryCollection query)
    {
        user.Require("compras");
        var search = query["search"].ToString().Trim();
        // Length is checked after trimming, so surrounding spaces don't count toward the
        // 100-character limit.
        if (search.Length > 100) throw new MobileError(422, "invalid_input", "La búsqueda es demasiado larga.");
        // An empty search matches every active product; the rows are read without change tracking.
        var products = await db.Products.AsNoTracking().Where(x => x.Active && (search == "" || x.Name.Contains(search) || x.Code.Contains(search))).OrderBy(x => x.Name).Take(200).Select(x => new { id = x.Id, name = x.Name, code = x.Code, price_cents = x.PriceCents, stock = x.Stock }).ToListAsync();
        return new { data = products };
    }
}
