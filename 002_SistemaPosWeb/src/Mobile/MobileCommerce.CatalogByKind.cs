/*
 * Builds one page of the mobile catalog. It starts from active products whose category is active
 * or absent, then narrows them by kind, search text, category id and stock state. Results come 24
 * per page, ordered by name then id, and are priced through PromotionPricing. The response also
 * carries active categories, stock counts taken before the stock filter, and active modifier
 * groups for restaurant stores.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    public async Task<object> Catalog(MobileUser user, IQueryCollection query)
    {
        user.Require("productos", "ventas");
        var search = query["search"].ToString().Trim(); var stock = query["stock"].ToString().Trim().ToLowerInvariant();
        if (search.Length > 100) throw new MobileError(422, "invalid_input", "La búsqueda es demasiado larga.");
        // A missing or non-numeric page falls back to 1. Values outside 1..100000 are rejected
        // with 422, which keeps the Skip offset bounded.
        int page = int.TryParse(query["page"], out var p) ? p : 1; if (page < 1 || page > 100000) throw new MobileError(422, "invalid_input", "Página no válida.");
        var q=db.Products.AsNoTracking().Include(x=>x.CategoryRecord).Where(x=>x.Active && (x.CategoryRecord==null || x.CategoryRecord.Active));
        var productsOnly=string.Equals(query["products_only"].ToString(),"true",StringComparison.OrdinalIgnoreCase);
        var kind=query["kind"].ToString().Trim().ToLowerInvariant();
        // products_only=true wins over kind. Kind filters only narrow results for Servicios,
        // Lavadero and Veterinaria stores. Other store types, and unknown kinds, keep every
        // product.
        if(productsOnly || kind=="products")
        {
            if(user.Store.BusinessType is "Servicios" or "Lavadero" or "Veterinaria") q=q.Where(x=>x.Category!="Servicios" && x.Category!="Complementos" && x.Category!="Corte y barbería" && x.Category!="Cabello" && x.Category!="Uñas y estética" && !x.Code.StartsWith("SERV-") && !x.Code.StartsWith("SERVICIO-") && !x.Code.StartsWith("COMPLEMENTO-"));
        } else if(kind=="services")
        {
            if(user.Store.BusinessType is "Servicios" or "Lavadero" or "Veterinaria") q=q.Where(x=>x.Category=="Servicios" || x.Category=="Corte y barbería" || x.Category=="Cabello" || x.Category=="Uñas y estética" || x.Code.StartsWith("SERV-") || x.Code.StartsWith("SERVICIO-"));
        } else if(kind=="complements" && user.Store.BusinessType is "Servicios" or "Lavadero" or "Veterinaria")
            q=q.Where(x=>x.Category=="Complementos" || x.Code.StartsWith("COMPLEMENTO-"));
        if(search.Length>0) q=q.Where(x=>x.Name.Contains(search)||x.Code.Contains(search));
        if(int.TryParse(query["category"],out var category)) q=q.Where(x=>x.CategoryId==category);
        // These counts include search, category and kind but not the stock choice, so the summary
        // stays the same whichever stock tab is selected. For example, 30 matches with 5 out of
        // stock gives available 25.
        var filtered=await q.CountAsync(); var outCount=await q.CountAsync(x=>x.TrackStock && x.Stock<=0);
        // Products that don't track stock always count as available.
        if(stock=="out") q=q.Where(x=>x.TrackStock && x.Stock<=0); else if(stock=="available") q=q.Where(x=>!x.TrackStock || x.Stock>0);
        var total=await q.CountAsync();
        // Ordering by Id after Name keeps pages stable when names repeat.
        var products=await q.OrderBy(x=>x.Name)
            .ThenBy(x=>x.Id).Skip((page-1)*24).Take(24).ToListAsync();
        var promotions = await PromotionPricing.CurrentAsync(db, products.Select(x => x.Id));
        // A final price of zero is shown as "A confirmar" instead of a formatted amount.
        var result=products.Select(x=>new{id=x.Id,code=x.Code,name=x.Name,category=x.Category,price_cents=PromotionPricing.FinalCents(x, promotions),base_price_cents=PromotionPricing.BaseCents(x),stock=x.Stock,available=!x.TrackStock||x.Stock>0,price=PromotionPricing.FinalCents(x, promotions) == 0 ? "A confirmar" : PromotionPricing.Format(PromotionPricing.FinalCents(x, promotions))}).ToArray();
        var categories=await db.Categories.AsNoTracking().Where(x=>x.Active).OrderBy(x=>x.Name).Select(x=>new{id=x.Id,name=x.Name}).ToListAsync();
        // Page 2 with total 50 gives 48 < 50, so hasNext is true.
        var pagination=new{page=page,total,hasNext=page*24<total};
        var stockSummary=new{total=filtered,available=filtered-outCount,unavailable=outCount};
        // Non-restaurant stores get an empty list. Groups with no active option are left out.
        var restaurantOptions = user.Store.BusinessType=="Restaurante"
            ? await db.RestaurantModifierGroups.AsNoTracking().Include(x=>x.Options).Where(x=>x.Active && x.Options.Any(o=>o.Active)).OrderBy(x=>x.Name).Select(x=>new{id=x.Id,name=x.Name,required=x.Required,minimum=x.MinimumSelections,maximum=x.MaximumSelections,options=x.Options.Where(o=>o.Active).OrderBy(o=>o.Name).Select(o=>new{id=o.Id,name=o.Name,additional_price_cents=o.AdditionalPriceCents})}).ToListAsync()
            : [];
        return new{products=result, categories, page=pagination, stock=stockSummary, restOptions=restaurantOptions};
    }
}
