/*
 * Drives the catalog pages of a newly registered store over HTTP, then checks the stored rows
 * through the web host's database. OwnerAsync registers a store and signs its owner in, and the
 * client it returns is used for every form post after that. CategoryAsync and ProductAsync fill
 * the create forms with fixed defaults, so each test varies only the name, code, price and photo.
 * Sheet builds in-memory xlsx files for the import page. Reads ignore query filters so that tenant
 * filtering cannot hide the rows being checked.
 */
using System.Net;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace SistemaPos.Tests;

public sealed class CatalogTests
{
    // The smallest JPEG header that the photo check reads, followed by filler bytes.
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0xFF, 0xD9];

    /// <summary>
    /// Registers a store under the given slug, opens a client bound to it and signs in as the owner
    /// user "dueno", which the price-history entry later names as its actor.
    /// </summary>
    private static async Task<HttpClient> OwnerAsync(WebStart web, string slug)
    {
        await AccountTests.RegisterAsync(web, slug);
        var store = web.Browser(slug);
        await AccountTests.SignInAsync(store, "dueno", "secreto1");
        return store;
    }

    /// <summary>
    /// Posts an active category with an empty description. The caller reads either the redirect or
    /// the re-rendered form's validation text.
    /// </summary>
    private static Task<HttpResponseMessage> CategoryAsync(HttpClient store, string name) =>
        store.PostFormAsync("/Categorias/Editar", new() { ["Input.Name"] = name, ["Input.Description"] = "", ["Input.Active"] = "true" });

    /// <summary>
    /// Posts a multipart product form with 10 units of tracked stock, marked active. Each photo
    /// tuple is (form field, file name, bytes), and passing none sends no file part.
    /// </summary>
    private static Task<HttpResponseMessage> ProductAsync(HttpClient store, string code, string name, int categoryId, string price, params (string, string, byte[])[] photo) =>
        store.PostMultipartAsync("/Productos/Crear", new()
        {
            ["Input.Code"] = code, ["Input.Name"] = name, ["Input.CategoryId"] = categoryId.ToString(), ["Input.Price"] = price,
            ["Input.Stock"] = "10", ["Input.TrackStock"] = "true", ["Input.Active"] = "true"
        }, photo);

    [Fact]
    public async Task Categories_and_products_with_a_photo_are_created_and_a_price_change_is_recorded()
    {
        using var web = new WebStart();
        var store = await OwnerAsync(web, "catalogo");
        // A successful save redirects back to the category list, and Location reads that target.
        Assert.Equal("/Categorias", (await CategoryAsync(store, "Bebidas")).Location());
        await CategoryAsync(store, "Panadería");
        // Two names are rejected, each with its own message: a blank name, and "bebidas", which
        // differs from the existing "Bebidas" only in case.
        Assert.Contains("Ingresa el nombre de la categoría.", await (await CategoryAsync(store, " ")).TextAsync());
        Assert.Contains("Ya existe una categoría con ese nombre en tu tienda.", await (await CategoryAsync(store, "bebidas")).TextAsync());
        int drinks = 0;
        await web.RunAsync(async db => drinks = (await db.Categories.IgnoreQueryFilters().SingleAsync(c => c.Name == "Bebidas")).Id);

        // The juice product uploads the JPEG bytes as its photo, and a successful create redirects
        // to the inventory list.
        Assert.Equal("/Inventario", (await ProductAsync(store, "jug-1", "Jugo", drinks, "4500", ("Photo", "jugo.jpg", Jpeg))).Location());
        await ProductAsync(store, "agu-1", "Agua", drinks, "2500");
        await ProductAsync(store, "caf-1", "Café", drinks, "3000");
        // The code "jug-1" is stored as "JUG-1", since the lookup below finds it under that code.
        // A later "JUG-1" therefore counts as a duplicate.
        Assert.Contains("Ya hay un producto con ese código.", await (await ProductAsync(store, "JUG-1", "Otro jugo", drinks, "100")).TextAsync());
        // The file is named .jpg but holds plain text, so the type check goes by the file's
        // content and not by its extension.
        Assert.Contains("La foto debe ser una imagen JPG, PNG o WebP.", await (await ProductAsync(store, "txt-1", "Texto", drinks, "100", ("Photo", "nota.jpg", "hola"u8.ToArray()))).TextAsync());

        int juice = 0;
        await web.RunAsync(async db => juice = (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Code == "JUG-1")).Id);
        // The stored photo is served back with an image/jpeg content type and exactly the uploaded
        // bytes.
        var photo = await store.GetAsync($"/Productos/Foto?id={juice}");
        Assert.Equal("image/jpeg", photo.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Jpeg, await photo.Content.ReadAsByteArrayAsync());

        var edit = await store.GetStringAsync($"/Productos/Editar?id={juice}");
        // The edit form carries a hidden Input.Version. Its current value is scraped here and
        // posted back with the edit.
        var version = System.Text.RegularExpressions.Regex.Match(edit, "name=\"Input.Version\" value=\"([^\"]+)\"").Groups[1].Value;
        await store.PostMultipartAsync($"/Productos/Editar?id={juice}", new()
        {
            ["Input.Id"] = juice.ToString(), ["Input.Version"] = version, ["Input.Code"] = "JUG-1", ["Input.Name"] = "Jugo", ["Input.CategoryId"] = drinks.ToString(),
            ["Input.Price"] = "5200", ["Input.TrackStock"] = "true", ["Input.Active"] = "true"
        });
        // The price of 5200 is stored in cents: 5200 × 100 = 520,000. The change leaves one
        // "Precio" history entry whose target is "code · name" and whose actor is the signed-in
        // owner.
        await web.RunAsync(async db =>
        {
            Assert.Equal(520_000, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == juice)).PriceCents);
            var entry = await db.ActionHistory.IgnoreQueryFilters().SingleAsync(h => h.Action == "Precio");
            Assert.Equal(("JUG-1 · Jugo", "dueno"), (entry.Target, entry.Actor));
        });
    }

    /// <summary>
    /// Builds an xlsx with a "Productos" sheet in which rows[r][c] lands in the 1-based cell (r +
    /// 1, c + 1). rows[0] is therefore row 1, the header row.
    /// </summary>
    private static byte[] Sheet(params string[][] rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Productos");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                // Plain numbers go in as number cells with Excel's thousands format ("4,200").
                if (long.TryParse(rows[r][c], out var number)) { sheet.Cell(r + 1, c + 1).Value = number; sheet.Cell(r + 1, c + 1).Style.NumberFormat.Format = "#,##0"; }
                else sheet.Cell(r + 1, c + 1).Value = rows[r][c];
        // The workbook is saved to memory and returned as bytes, ready for a multipart upload.
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task An_xlsx_imports_products_only_when_every_row_is_valid_and_the_template_downloads()
    {
        using var web = new WebStart();
        var store = await OwnerAsync(web, "importa");
        string[] header = ["Código", "Nombre", "Categoría", "Precio", "Existencias"];

        // Sheet row 3 (the header is row 1) repeats code A1, leaves the name empty and gives a
        // price of -2. All three faults are reported together on one line for that row.
        var bad = await store.PostMultipartAsync("/Productos/Importar", [], ("File", "malo.xlsx", Sheet(header, ["A1", "Arroz", "Granos", "3500", "4"], ["A1", "", "Granos", "-2", "1"])));
        var text = await bad.TextAsync();
        Assert.Contains("Fila 3: código repetido o ya existente; nombre vacío; precio inválido.", text);
        // Because one row failed, the valid row 2 is not saved either.
        await web.RunAsync(async db => Assert.Empty(await db.Products.IgnoreQueryFilters().ToListAsync()));

        // "3.500,50" does not parse as a long, so it goes in as text and is read as 3,500.50, or
        // 350,050 cents. 4200 goes in as a formatted number cell and yields 420,000 cents.
        var good = await store.PostMultipartAsync("/Productos/Importar", [], ("File", "bueno.xlsx", Sheet(header, ["A1", "Arroz", "Granos", "3.500,50", "4"], ["L1", "Leche", "Lácteos", "4200", "0"])));
        Assert.Equal("/Inventario", good.Location());
        await web.RunAsync(async db =>
        {
            var rice = await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Code == "A1");
            Assert.Equal((350_050L, 4, "Granos"), (rice.PriceCents, rice.Stock, rice.Category));
            Assert.Equal(420_000L, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Code == "L1")).PriceCents);
            // The two category names in the rows, Granos and Lácteos, become two categories.
            Assert.Equal(2, await db.Categories.IgnoreQueryFilters().CountAsync());
        });

        // The template handler returns a workbook whose first cell is the "Código" header.
        var template = await store.GetAsync("/Productos/Importar?handler=Plantilla");
        using var book = new XLWorkbook(await template.Content.ReadAsStreamAsync());
        Assert.Equal("Código", book.Worksheets.First().Cell(1, 1).GetString());
    }

    [Fact]
    public async Task Stock_in_and_out_show_in_the_ledger_and_a_count_sets_the_stock()
    {
        using var web = new WebStart();
        // Coffee in the helper store starts at 10 units. Adding 5 and taking 2 leaves 13, which is
        // the count named when taking 50 is refused.
        var (store, coffee, bread) = await PointOfSaleTests.StoreWithProductsAsync(web, "existencias");

        Assert.Equal("/Inventario", (await store.PostFormAsync("/Inventario/Entrada", new() { ["Input.ProductId"] = coffee.ToString(), ["Input.Quantity"] = "5", ["Input.Note"] = "Pedido semanal", ["Input.RequestId"] = Guid.NewGuid().ToString() })).Location());
        var withdrawn = await store.PostFormAsync("/Inventario/Salida", new() { ["Input.ProductId"] = coffee.ToString(), ["Input.Kind"] = "Daño", ["Input.Quantity"] = "2", ["Input.Note"] = "Bolsa rota", ["Input.RequestId"] = Guid.NewGuid().ToString() });
        Assert.StartsWith($"/Inventario/Movimientos?productId={coffee}", withdrawn.Location());
        var refused = await store.PostFormAsync("/Inventario/Salida", new() { ["Input.ProductId"] = coffee.ToString(), ["Input.Kind"] = "Daño", ["Input.Quantity"] = "50", ["Input.Note"] = "Todo", ["Input.RequestId"] = Guid.NewGuid().ToString() });
        Assert.Contains("Solo hay 13 unidades disponibles de Café.", await refused.TextAsync());
        var ledger = await (await store.GetAsync("/Inventario/Movimientos")).TextAsync();
        Assert.Contains("Pedido semanal", ledger);
        Assert.Contains("Bolsa rota", ledger);

        // Counts are keyed by product id. Counting coffee at 9 against the 13 on hand sets its
        // stock to 9 and records a closing movement with a delta of 9 − 13 = −4.
        var counted = await store.PostFormAsync("/Inventario/Cierres", new() { [$"Counts[{coffee}]"] = "9", [$"Counts[{bread}]"] = "10", ["Note"] = "Conteo de cierre" });
        Assert.Equal("/Inventario/Cierres", counted.Location());
        await web.RunAsync(async db =>
        {
            Assert.Equal(9, (await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == coffee)).Stock);
            var movement = await db.InventoryMovements.IgnoreQueryFilters().SingleAsync(m => m.Kind == "Cierre inventario" && m.ProductId == coffee);
            Assert.Equal((-4, 9), (movement.QuantityDelta, movement.StockAfter));
        });
    }
}
