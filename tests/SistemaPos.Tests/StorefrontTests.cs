/*
 * Places storefront orders by calling the page model's create-order handler directly, with no HTTP
 * request in between. Each call opens a service scope, resolves one store by slug, fills in the
 * cart and customer name, and returns both the action result and the page so its error message can
 * be read. Saved orders are then counted through a separate scope.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;
using Xunit;
using StorefrontModel = SistemaPos.Web.Pages.Tienda.IndexModel;

namespace SistemaPos.Tests;

/// <summary>
/// No address serves the storefront (TenantMiddleware sends /Tienda on a store to the POS or the
/// sign-in), so its order rules run through the page model built from the program's services.
/// </summary>
public sealed class StorefrontTests
{
    /// <summary>
    /// Resolves the store in the scope before the page model is built from that same scope, so the
    /// handler runs as that store. The cart is a JSON array of productId and quantity pairs.
    /// </summary>
    private static async Task<(IActionResult Result, StorefrontModel Page)> OrderAsync(WebStart web, string slug, string cart)
    {
        await using var scope = web.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var tenant = scope.ServiceProvider.GetRequiredService<TenantContext>();
        tenant.Resolve(await db.Tenants.AsNoTracking().SingleAsync(t => t.Slug == slug));
        var page = ActivatorUtilities.CreateInstance<StorefrontModel>(scope.ServiceProvider);
        page.CartJson = cart;
        // The padded name checks trimming, since the saved order must read "Luisa".
        page.CustomerName = "  Luisa  ";
        return (await page.OnPostCreateOrderAsync(), page);
    }

    [Fact]
    public async Task An_order_takes_this_stores_products_only_and_needs_a_cart()
    {
        using var web = new WebStart();
        var (_, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, "tienda-online");
        var (_, otherCoffee, _) = await PointOfSaleTests.StoreWithProductsAsync(web, "tienda-vecina");

        var (placed, _) = await OrderAsync(web, "tienda-online", $"[{{\"productId\":{coffee},\"quantity\":2}},{{\"productId\":{bread},\"quantity\":1}}]");
        var token = Assert.IsType<RedirectToPageResult>(placed).RouteValues!["token"]!.ToString();
        await web.RunAsync(async db =>
        {
            // RunAsync resolves no store in its scope, so query filters are bypassed to find the
            // order.
            var order = await db.OnlineOrders.IgnoreQueryFilters().Include(o => o.Lines).SingleAsync();
            Assert.Equal((token, "Luisa", 2_200_000L, 2), (order.PublicToken, order.CustomerName, order.TotalCents, order.Lines.Count));
        });

        // The coffee here belongs to the neighbouring store, so it must be rejected as
        // unavailable.
        var (foreign, foreignPage) = await OrderAsync(web, "tienda-online", $"[{{\"productId\":{otherCoffee},\"quantity\":1}}]");
        Assert.IsType<PageResult>(foreign);
        Assert.Equal("Los productos seleccionados ya no están disponibles.", foreignPage.ErrorMessage);
        var (empty, emptyPage) = await OrderAsync(web, "tienda-online", "[]");
        Assert.IsType<PageResult>(empty);
        Assert.Equal("Agrega productos a tu pedido antes de enviarlo.", emptyPage.ErrorMessage);
        // Only the first order was saved; the foreign and empty carts stored nothing.
        await web.RunAsync(async db => Assert.Equal(1, await db.OnlineOrders.IgnoreQueryFilters().CountAsync()));
    }
}
