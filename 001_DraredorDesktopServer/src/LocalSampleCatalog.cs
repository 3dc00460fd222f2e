/*
 * Seeds a small demo catalog for a new tenant and later finds those demo products again. Seed
 * picks a sample list by the tenant's business type and adds one category per distinct category
 * name, one product per sample and an opening inventory movement for each stock-tracked sample.
 * All of this is added to the given context, and Seed never saves it. ReadAsync prefers a manifest
 * stored in the tenant's sync state and otherwise matches products by the markers Seed writes.
 */
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using Draredor.Sync;
using Microsoft.EntityFrameworkCore;

namespace Draredor.Desktop.Server;

public static class LocalSampleCatalog
{
    /// <summary>
    /// Meta key under which ReadAsync expects a JSON list of SeededProduct.
    /// </summary>
    public const string ManifestKey = "desktopSampleProducts";

    /// <summary>
    /// Price is in whole currency units and Seed multiplies it by 100. Samples with Track false are
    /// services: they have Stock 0 and get no inventory movement.
    /// </summary>
    private sealed record Sample(string Name, string Category, long Price, int Stock = 20, bool Track = true);

    public static List<Product> Seed(PosDbContext db, Tenant tenant)
    {
        // The discard arm covers every other value, null included, so those tenants get the
        // grocery list. Veterinaria has five samples and every other list has four.
        var samples = tenant.BusinessType switch
        {
            "Restaurante" => new[] { new Sample("Hamburguesa clásica","Platos fuertes",18000,20), new Sample("Papas a la francesa","Entradas",7000,20), new Sample("Jugo natural","Bebidas",6000,20), new Sample("Brownie","Postres",6500,20) },
            "Servicios"    => new[] { new Sample("Agua mineral","Bebidas",4000,20), new Sample("Café","Bebidas",5000,20), new Sample("Champú","Productos",18000,20), new Sample("Cera para cabello","Productos",22000,20) },
            "Papeleria"    => new[] { new Sample("Cuaderno argollado","Cuadernos",8500,20), new Sample("Esfero negro","Escritura",1800,20), new Sample("Resma carta","Papel",18000,20), new Sample("Colores x12","Arte",9500,20) },
            "Ferreteria"   => new[] { new Sample("Martillo","Herramientas",28000,20), new Sample("Destornillador","Herramientas",12500,20), new Sample("Cinta teflón","Plomería",2800,20), new Sample("Bombillo LED","Eléctricos",8500,20) },
            "Ropa"         => new[] { new Sample("Camiseta básica","Camisetas",32000,20), new Sample("Jean clásico","Pantalones",85000,20), new Sample("Gorra","Accesorios",25000,20), new Sample("Medias","Accesorios",8000,20) },
            "Lavadero"     => new[] { new Sample("Lavado básico","Lavados",25000,0,false), new Sample("Lavado completo","Lavados",40000,0,false), new Sample("Aspirado","Adicionales",12000,0,false), new Sample("Ambientador","Productos",8000,20) },
            "Bebidas"      => new[] { new Sample("Michelada clásica","Micheladas",12000,20), new Sample("Gaseosa personal","Bebidas",4500,20), new Sample("Agua mineral","Bebidas",3000,20), new Sample("Papas de paquete","Snacks",3500,20) },
            "Veterinaria"  => new[] { new Sample("Consulta veterinaria","Consultas y servicios",45000,0,false), new Sample("Vacunación básica","Consultas y servicios",35000,0,false), new Sample("Antipulgas","Medicamentos",32000,20), new Sample("Alimento para perro 1 kg","Alimentos",18000,20), new Sample("Collar ajustable","Accesorios",16000,20) },
            _ => new[] { new Sample("Arroz 500 g","Abarrotes",2800,20), new Sample("Leche 1 litro","Lácteos",4500,20), new Sample("Agua mineral","Bebidas",2500,20), new Sample("Galletas","Snacks",3000,20) }
        };
        // Distinct is needed because ToDictionary throws on duplicate keys. For example, Servicios
        // repeats Bebidas and Productos, so it yields two categories for four samples.
        var categories = samples.Select(x => x.Category).Distinct().ToDictionary(
            name => name, name => new Category
            {
                TenantId = tenant.Id, Name = name, NormalizedName = name.ToUpperInvariant(),
                Description = "Categoría inicial de prueba. Puedes editarla o desactivarla.",
                Active = true
            });
        db.Categories.AddRange(categories.Values);
        var result = new List<Product>();
        for (var i = 0; i < samples.Length; i++)
        {
            var sample = samples[i];
            // The code uses a one-based index padded to three digits, so index 0 becomes
            // PRUEBA-001. Price 18000 becomes 1800000 cents. CategoryRecord is the same tracked
            // Category instance that was added above.
            var product = new Product
            {
                TenantId = tenant.Id,
                Code = $"PRUEBA-{i + 1:000}",
                Name = sample.Name + " · Prueba",
                Category = sample.Category,
                CategoryRecord = categories[sample.Category],
                PriceCents = sample.Price * 100,
                Stock = sample.Stock,
                TrackStock = sample.Track,
                Active = true
            };
            db.Products.Add(product);
            result.Add(product);
            // For tracked samples, both the delta and the resulting stock equal the sample stock,
            // which is 20 for every tracked sample.
            if (sample.Track)
                db.InventoryMovements.Add(new InventoryMovement
                {
                    TenantId = tenant.Id, Product = product, ProductName = product.Name,
                    ProductCode = product.Code, Kind = "Inventario inicial",
                    QuantityDelta = sample.Stock, StockAfter = sample.Stock, Actor = "Sistema",
                    Note = "Existencias de prueba creadas con el negocio"
                });
        }
        // The list holds the same product instances that were added to the context.
        return result;
    }

    public sealed record SeededProduct(int Id, string Code, string Name);

    public static async Task<List<SeededProduct>> ReadAsync(PosDbContext db, Guid tenant)
    {
        var state = await new StateStore(db).ReadAsync(tenant);
        // When the manifest is present it is returned exactly as stored, with no check against
        // current products.
        if (state?.Meta.TryGetValue(ManifestKey, out var raw) == true)
            return SyncJson.Read<List<SeededProduct>>(raw);
        // The fallback needs the PRUEBA- code and the " · Prueba" suffix, plus either the seed
        // category description or a seed inventory movement. A tracked product whose category
        // description was edited still matches through its movement. An untracked service with an
        // edited category does not match.
        return await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenant && p.Code.StartsWith("PRUEBA-")
                && p.Name.EndsWith(" · Prueba")
                && (p.CategoryRecord != null && p.CategoryRecord.Description ==
                    "Categoría inicial de prueba. Puedes editarla o desactivarla." ||
                    db.InventoryMovements.Any(m => m.TenantId == tenant && m.ProductId == p.Id &&
                        m.Actor == "Sistema" && m.Note == "Existencias de prueba creadas con el negocio")))
            .Select(p => new SeededProduct(p.Id, p.Code, p.Name)).ToListAsync();
    }
}
