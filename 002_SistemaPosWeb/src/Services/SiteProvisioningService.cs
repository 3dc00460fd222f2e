/*
 * Creates branch sites (tenants) under the organization of the current tenant, lists those sites
 * with their login names, and totals their sales. Every query calls IgnoreQueryFilters and then
 * filters by organization or by site id in its own Where clause, so reads can span the
 * organization's sites. When the tenant context has no current tenant, the read methods return
 * empty results and CreateAsync throws. CreateAsync validates its input, builds the site and its
 * first operator, adds default settings plus a starter catalogue chosen by business type, and
 * saves twice inside one BeginSiteProvisioning scope. All entities go through the single injected
 * context, so the seed helpers only add rows and rely on CreateAsync's first save to persist them.
 */
using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Services;

/// <summary>
/// Each primary-constructor parameter is copied into a private field of the same name, and the
/// methods read those fields. One instance therefore works with one context and one change tracker,
/// which is what lets the seed helpers stage rows for CreateAsync to save.
/// </summary>
public sealed class SiteProvisioningService(
    Data.PosDbContext db,
    Tenancy.TenantContext current,
    Microsoft.AspNetCore.Identity.IPasswordHasher<Domain.Operator> hasher)
{
    private Data.PosDbContext db = db;
    private Tenancy.TenantContext current = current;
    private Microsoft.AspNetCore.Identity.IPasswordHasher<Domain.Operator> hasher = hasher;

    /// <summary>
    /// Runs two queries: the organization's sites through ListAsync, then every operator whose
    /// TenantId is one of those site ids. The operators are matched to their sites in memory. The
    /// operator query is sorted by Username and Where keeps that order, so each row lists its names
    /// alphabetically. With no current tenant the id list is empty, the operator query returns
    /// nothing, and the result is empty.
    /// </summary>
    public async Task<IReadOnlyList<SiteRow>> ListWithUsersAsync()
    {
        var sites = await ListAsync();
        var ids = sites.Select(x => x.Id).ToList();
        // With the global filters off, this query keeps only operators of the sites just listed,
        // as chosen by the ids list.
        var users = await db.Operators.IgnoreQueryFilters().AsNoTracking()
            .Where(x => ids.Contains(x.TenantId))
            .OrderBy(x => x.Username)
            .ToListAsync();
        // Sites keep the order ListAsync gave them. A site with no operators gets an empty
        // username list rather than being dropped.
        return sites
            .Select(site => new SiteRow(
                site,
                users.Where(x => x.TenantId == site.Id).Select(x => x.Username).ToList()))
            .ToList();
    }

    /// <summary>
    /// Returns every tenant whose OrganizationId matches the current tenant's, including the
    /// current tenant itself. Returns an empty list when there is no current tenant.
    /// </summary>
    public async Task<IReadOnlyList<Domain.Tenant>> ListAsync()
    {
        if (current.Current is not { } organization)
            return [];

        // OrderByDescending on a bool puts true first, so the headquarters rows come before
        // branches, and names order the rest. Example: branches "Norte" and "Centro" plus a
        // headquarters "Zeta" come back as Zeta, Centro, Norte.
        return await db.Tenants
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(x => x.OrganizationId == organization.OrganizationId)
            .OrderByDescending(x => x.IsHeadquarters)
            .ThenBy(x => x.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Counts the organization's sites and totals their sales. All zeros when there is no current
    /// tenant.
    /// </summary>
    public async Task<OrganizationSummary> SummaryAsync()
    {
        if (current.Current is not { } organization)
            return new OrganizationSummary(0, 0, 0, 0);

        // Site ids are read first and then used to pick sales. SiteCount is ids.Count, so a site
        // with no sales still counts.
        var ids = await db.Tenants
            .IgnoreQueryFilters()
            .Where(x => x.OrganizationId == organization.OrganizationId)
            .Select(x => x.Id)
            .ToListAsync();

        // Only three columns of each sale are loaded, and the sums are computed in memory as long
        // values. Example: sales (10_000, credit, balance 4_000) and (25_000, not credit, balance
        // 0) give SalesCents 35_000, CreditCents 4_000 and SaleCount 2.
        var sales = await db.Sales
            .IgnoreQueryFilters()
            .Where(x => ids.Contains(x.TenantId))
            .Select(x => new { x.TotalCents, x.IsCredit, x.CreditBalanceCents })
            .ToListAsync();

        return new OrganizationSummary(
            ids.Count,
            sales.Sum(x => x.TotalCents),
            sales.Where(x => x.IsCredit).Sum(x => x.CreditBalanceCents),
            sales.Count);
    }

    /// <summary>
    /// Result of SummaryAsync: number of sites, sum of sale totals, sum of credit balances on
    /// credit sales, and number of sales.
    /// </summary>
    public sealed record OrganizationSummary(int SiteCount, long SalesCents, long CreditCents, int SaleCount);

    /// <summary>
    /// One entry of ListWithUsersAsync: the site and its operators' usernames, sorted
    /// alphabetically.
    /// </summary>
    public sealed record SiteRow(Domain.Tenant Site, IReadOnlyList<string> Usernames);

    /// <summary>
    /// The input checks run in this order, and each one throws SiteProvisioningException with a
    /// message shown to the user: active organization, name and slug, business type, credential
    /// lengths, full slug length, and slug uniqueness. Nothing is added to the context until all of
    /// them pass, so a rejected request leaves the context untouched.
    /// </summary>
    public async Task<Domain.Tenant> CreateAsync(
        string name,
        string businessType,
        string username,
        string password)
    {
        if (current.Current is null)
            throw new SiteProvisioningException("No hay una organización activa.");

        // Values are trimmed before any length check, so surrounding spaces neither count toward
        // the limits nor get stored. The password is not trimmed.
        name = name.Trim();
        username = username.Trim();
        businessType = businessType.Trim();
        // The slug core comes from the trimmed name. The name must be 2 to 100 characters long and
        // its core must also pass IsValidSlug.
        var slugCore = Tenancy.StoreAddress.Suggest(name);
        if (name.Length is < 2 or > 100 || !Tenancy.StoreAddress.IsValidSlug(slugCore))
            throw new SiteProvisioningException("El nombre de la sede no permite generar un subdominio válido.");
        // The match is exact and case-sensitive after trimming, so only these nine spellings pass.
        // Tienda, Restaurante and Papeleria pass validation but get no starter catalogue below.
        if (businessType is not ("Tienda"
            or "Restaurante"
            or "Veterinaria"
            or "Servicios"
            or "Papeleria"
            or "Ferreteria"
            or "Ropa"
            or "Lavadero"
            or "Bebidas"))
            throw new SiteProvisioningException("Selecciona un tipo de negocio válido.");
        // Username must be 3 to 80 characters and password 6 to 128. Both limits are inclusive.
        if (username.Length is < 3 or > 80 || password.Length is < 6 or > 128)
            throw new SiteProvisioningException("El usuario debe tener contraseña de mínimo 6 caracteres.");

        // The parent slug is trimmed and lowercased, then joined to the core with a hyphen.
        // Example: a parent slug "Centro" and a core "norte" give "centro-norte". The combined
        // slug must be 63 characters or fewer and valid as a whole.
        var parentSlug = current.Current.Slug.Trim().ToLowerInvariant();
        var fullSlug = $"{parentSlug}-{slugCore}";
        if (fullSlug.Length > 63 || !Tenancy.StoreAddress.IsValidSlug(fullSlug))
            throw new SiteProvisioningException(
                "El subdominio generado es demasiado largo. Usa un identificador de sede más corto.");

        // Query filters are ignored here, so the slug must be unused across all tenants, not only
        // within this organization.
        if (await db.Tenants.IgnoreQueryFilters().AnyAsync(x => x.Slug == fullSlug))
            throw new SiteProvisioningException("Ese subdominio ya está ocupado.");

        // Child rows copy tenant.Id before anything is saved, so it must already be set when the
        // objects are built; rows that need user.Id are added after the first save.
        var tenant = new Domain.Tenant
        {
            Name = name,
            Slug = fullSlug,
            BusinessType = businessType,
            OrganizationId = current.Current.OrganizationId,
            IsHeadquarters = false
        };
        // NormalizedUsername is the trimmed username in invariant upper case. Example: "ana" is
        // stored as "ANA".
        var user = new Domain.Operator
        {
            TenantId = tenant.Id,
            Username = username,
            NormalizedUsername = username.ToUpperInvariant()
        };
        // The hash is computed after the user object exists, because the hasher receives that
        // instance along with the password.
        user.PasswordHash = hasher.HashPassword(user, password);

        // The scope returned by BeginSiteProvisioning covers both saves and is disposed when the
        // block exits, including when a save throws.
        using (current.BeginSiteProvisioning())
        {
            db.Tenants.Add(tenant);
            db.Operators.Add(user);
            // Every new site gets one active customer named "Sistema" with a fixed document value.
            db.Customers.Add(new Domain.Customer
            {
                TenantId = tenant.Id,
                Name = "Sistema",
                Document = "222222",
                Active = true
            });
            // Delivery is turned off only for Servicios and Lavadero. When it is on, the base fee
            // and the "General" zone fee are both 350_000. When it is off, the base fee is 0 and
            // no zone is added.
            var deliveryEnabled = businessType is not ("Servicios" or "Lavadero");
            db.SaleSettings.Add(new Domain.SaleSettings
            {
                TenantId = tenant.Id,
                DeliveryEnabled = deliveryEnabled,
                DeliveryBaseCents = deliveryEnabled ? 350_000 : 0,
                Version = Guid.NewGuid()
            });
            if (deliveryEnabled)
            {
                db.DeliveryZones.Add(new Domain.DeliveryZone
                {
                    TenantId = tenant.Id,
                    Name = "General",
                    FeeCents = 350_000L,
                    Active = true,
                    Version = Guid.NewGuid()
                });
            }
            // Tables link to their space by name only (SpaceName), so the tables below must reuse
            // this exact string.
            var initialSpaceName = businessType == "Lavadero" ? "Patio principal" : "Sala";
            db.RestaurantSpaces.Add(new Domain.RestaurantSpace
            {
                TenantId = tenant.Id,
                Name = initialSpaceName,
                Active = true
            });
            // Only Lavadero gets seated places: three stations of capacity 1 in "Patio principal".
            // Other types get the space and no tables.
            if (businessType == "Lavadero")
            {
                db.RestaurantTables.AddRange(
                    new Domain.RestaurantTable
                    {
                        TenantId = tenant.Id,
                        Name = "Puesto 1",
                        SpaceName = initialSpaceName,
                        Capacity = 1,
                        Active = true
                    },
                    new Domain.RestaurantTable
                    {
                        TenantId = tenant.Id,
                        Name = "Puesto 2",
                        SpaceName = initialSpaceName,
                        Capacity = 1,
                        Active = true
                    },
                    new Domain.RestaurantTable
                    {
                        TenantId = tenant.Id,
                        Name = "Puesto 3",
                        SpaceName = initialSpaceName,
                        Capacity = 1,
                        Active = true
                    });
            }
            // The type is one fixed value, so at most one of these seed helpers runs. Each one
            // only stages rows in the context for the save that follows.
            if (businessType == "Servicios")
                SeedServicesStarterCatalog(tenant.Id);
            if (businessType == "Ferreteria")
                SeedHardwareStarterCatalog(tenant.Id);
            if (businessType == "Ropa")
                SeedClothingStarterCatalog(tenant.Id);
            if (businessType == "Lavadero")
                SeedCarWashStarterCatalog(tenant.Id);
            if (businessType == "Bebidas")
                SeedBeverageStarterCatalog(tenant.Id);
            if (businessType == "Veterinaria")
                SeedVeterinaryStarterCatalog(tenant.Id);
            // The first save stores the site, its login, settings and catalogue. The administrator's
            // profile and register are added in a second save, so if that save fails the site
            // stays without them.
            await db.SaveChangesAsync();

            // The first login becomes the site's active administrator, with its username as the
            // display name. The operator's id exists only after the first save.
            db.EmployeeProfiles.Add(new Domain.EmployeeProfile
            {
                TenantId = tenant.Id,
                OperatorId = user.Id,
                FullName = username,
                Role = "Administrador",
                Active = true
            });
            // An open register starts at 0 for the new administrator, stamped with the current UTC
            // time.
            db.CashShifts.Add(new Domain.CashShift
            {
                TenantId = tenant.Id,
                OperatorId = user.Id,
                OperatorName = username,
                OpeningAmountCents = 0,
                Status = "Abierto",
                OpenedUtc = DateTime.UtcNow,
                Note = "Caja inicial abierta automáticamente al crear la sede"
            });
            // Saves the administrator profile and the open register. If this save throws, the site
            // and its seeded data from the first save remain.
            await db.SaveChangesAsync();
        }
        // The returned tenant carries the same Id that all child rows were given.
        return tenant;
    }

    /// <summary>
    /// Seeds the Servicios catalogue: three categories, three stocked drink products, and six
    /// services with commission splits.
    /// </summary>
    private void SeedServicesStarterCatalog(Guid tenantId)
    {
        var categories = new[]
        {
            new Domain.Category
            {
                TenantId = tenantId, Name = "General", NormalizedName = "GENERAL",
                Description = "Servicios generales de barbería", Active = true,
                Version = Guid.NewGuid()
            },
            new Domain.Category
            {
                TenantId = tenantId, Name = "Manicure", NormalizedName = "MANICURE",
                Description = "Manicure y pedicure", Active = true,
                Version = Guid.NewGuid()
            },
            new Domain.Category
            {
                TenantId = tenantId, Name = "Bebidas", NormalizedName = "BEBIDAS",
                Description = "Bebidas para clientes", Active = true,
                Version = Guid.NewGuid()
            }
        };
        // Array order matters: products below take categories[2] by index, so moving the "Bebidas"
        // entry would attach them to another category.
        db.Categories.AddRange(categories);

        // Each tuple holds code, name, price in cents, and starting stock.
        var products = new[]
        {
            ("BAR-BEB-001", "Agua mineral", 400_000L, 24),
            ("BAR-BEB-002", "Café", 500_000L, 30),
            ("BAR-BEB-003", "Gaseosa personal", 600_000L, 18)
        };
        foreach (var item in products)
        {
            // The Category text and CategoryRecord are set to match the same entry, categories[2].
            var product = new Domain.Product
            {
                TenantId = tenantId,
                Code = item.Item1,
                Name = item.Item2,
                Category = "Bebidas",
                CategoryRecord = categories[2],
                PriceCents = item.Item3,
                Stock = item.Item4,
                TrackStock = true,
                Active = true,
                Version = Guid.NewGuid()
            };
            db.Products.Add(product);
            // Each starting stock is recorded as an "Inventario inicial" movement. Because stock
            // starts from nothing, QuantityDelta and StockAfter both equal the seeded quantity.
            // The movement references the product object, so the context can set its key on save.
            db.InventoryMovements.Add(new Domain.InventoryMovement
            {
                TenantId = tenantId,
                Product = product,
                ProductName = item.Item2,
                ProductCode = item.Item1,
                Kind = "Inventario inicial",
                QuantityDelta = item.Item4,
                StockAfter = item.Item4,
                Note = "Bebida inicial para barbería",
                Actor = "Sistema"
            });
        }

        // Each tuple holds service name, category name, price in cents, and the barber commission
        // value.
        var services = new[]
        {
            ("Corte clásico", "General", 1_800_000L, 4_000L),
            ("Corte + barba", "General", 2_800_000L, 4_000L),
            ("Afeitado tradicional", "General", 1_500_000L, 4_000L),
            ("Lavado y peinado", "General", 1_200_000L, 3_500L),
            ("Manicure básica", "Manicure", 2_200_000L, 4_000L),
            ("Pedicure básica", "Manicure", 2_800_000L, 4_000L)
        };
        // A service stores its category as text only. "General" and "Manicure" match the category
        // names above by spelling, not by reference.
        foreach (var (name, category, price, barberValue) in services)
        {
            // Both commission modes are "percentage", and the two values always add up to 10_000.
            // Example: a barber value of 4_000 gives the business 6_000; "Lavado y peinado" with
            // 3_500 gives 6_500.
            db.ServiceOfferings.Add(new Domain.ServiceOffering
            {
                TenantId = tenantId,
                Name = name,
                Category = category,
                PriceCents = price,
                BarberCommissionMode = "percentage",
                BarberCommissionValue = barberValue,
                BusinessCommissionMode = "percentage",
                BusinessCommissionValue = 10_000L - barberValue,
                Active = true,
                Version = Guid.NewGuid()
            });
        }
    }

    /// <summary>
    /// Seeds the Ferreteria catalogue: six categories and ten stocked products, each with a
    /// starting inventory movement.
    /// </summary>
    private void SeedHardwareStarterCatalog(Guid tenantId)
    {
        var categories = new[]
        {
            new Domain.Category { TenantId = tenantId, Name = "Herramientas", NormalizedName = "HERRAMIENTAS", Description = "Herramientas manuales y eléctricas", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Tornillería", NormalizedName = "TORNILLERIA", Description = "Tornillos, tuercas y fijaciones", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Eléctricos", NormalizedName = "ELECTRICOS", Description = "Cables, tomas, bombillos y accesorios", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Plomería", NormalizedName = "PLOMERIA", Description = "Tuberías, llaves y conexiones", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Pinturas", NormalizedName = "PINTURAS", Description = "Pinturas, brochas y complementos", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Construcción", NormalizedName = "CONSTRUCCION", Description = "Materiales y consumibles de obra", Active = true, Version = Guid.NewGuid() }
        };
        db.Categories.AddRange(categories);

        // Each tuple holds code, name, category name, price in cents, and starting stock.
        var products = new[]
        {
            ("FER-001", "Martillo de uña 16 oz", "Herramientas", 2_800_000L, 12),
            ("FER-002", "Destornillador multiusos", "Herramientas", 1_250_000L, 18),
            ("FER-003", "Tornillo para madera x20", "Tornillería", 650_000L, 35),
            ("FER-004", "Cable dúplex calibre 12 · metro", "Eléctricos", 420_000L, 80),
            ("FER-005", "Bombillo LED 9 W", "Eléctricos", 850_000L, 24),
            ("FER-006", "Cinta teflón", "Plomería", 280_000L, 40),
            ("FER-007", "Pintura blanca 1 galón", "Pinturas", 3_850_000L, 10),
            ("FER-008", "Brocha 3 pulgadas", "Pinturas", 760_000L, 20),
            ("FER-009", "Cemento gris 50 kg", "Construcción", 3_650_000L, 15),
            ("FER-010", "Guantes de protección", "Herramientas", 950_000L, 28)
        };
        foreach (var item in products)
        {
            // Single throws unless exactly one category has this Name. The tuple's category text
            // must therefore match a Name character for character, accents included (for example
            // "Tornillería"); matching the unaccented NormalizedName is not enough.
            var category = categories.Single(x => x.Name == item.Item3);
            var product = new Domain.Product
            {
                TenantId = tenantId,
                Code = item.Item1,
                Name = item.Item2,
                Category = category.Name,
                CategoryRecord = category,
                PriceCents = item.Item4,
                Stock = item.Item5,
                TrackStock = true,
                Active = true,
                Version = Guid.NewGuid()
            };
            db.Products.Add(product);
            db.InventoryMovements.Add(new Domain.InventoryMovement
            {
                TenantId = tenantId,
                Product = product,
                ProductName = item.Item2,
                ProductCode = item.Item1,
                Kind = "Inventario inicial",
                QuantityDelta = item.Item5,
                StockAfter = item.Item5,
                Note = "Producto inicial para ferretería",
                Actor = "Sistema"
            });
        }
    }

    /// <summary>
    /// Seeds the Ropa catalogue: five categories and ten stocked products, using the same product
    /// and movement pattern as the hardware seed.
    /// </summary>
    private void SeedClothingStarterCatalog(Guid tenantId)
    {
        var categories = new[]
        {
            new Domain.Category { TenantId = tenantId, Name = "Camisetas", NormalizedName = "CAMISETAS", Description = "Camisetas y tops para toda ocasión", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Pantalones", NormalizedName = "PANTALONES", Description = "Pantalones, jeans y shorts", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Vestidos", NormalizedName = "VESTIDOS", Description = "Vestidos y prendas especiales", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Calzado", NormalizedName = "CALZADO", Description = "Zapatos, tenis y sandalias", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Accesorios", NormalizedName = "ACCESORIOS", Description = "Bolsos, cinturones y accesorios", Active = true, Version = Guid.NewGuid() }
        };
        db.Categories.AddRange(categories);

        var products = new[]
        {
            ("ROP-001", "Camiseta básica", "Camisetas", 3_200_000L, 20),
            ("ROP-002", "Camiseta estampada", "Camisetas", 4_500_000L, 15),
            ("ROP-003", "Jean clásico", "Pantalones", 9_800_000L, 12),
            ("ROP-004", "Short de mezclilla", "Pantalones", 6_500_000L, 14),
            ("ROP-005", "Vestido casual", "Vestidos", 11_500_000L, 8),
            ("ROP-006", "Tenis urbanos", "Calzado", 14_500_000L, 10),
            ("ROP-007", "Sandalias básicas", "Calzado", 5_800_000L, 16),
            ("ROP-008", "Bolso pequeño", "Accesorios", 7_200_000L, 11),
            ("ROP-009", "Cinturón de cuero", "Accesorios", 4_200_000L, 18),
            ("ROP-010", "Gorra unisex", "Accesorios", 2_800_000L, 22)
        };
        foreach (var item in products)
        {
            // Each product's category text must match exactly one Name in the array, or Single
            // throws and the site is not created.
            var category = categories.Single(x => x.Name == item.Item3);
            var product = new Domain.Product
            {
                TenantId = tenantId,
                Code = item.Item1,
                Name = item.Item2,
                Category = category.Name,
                CategoryRecord = category,
                PriceCents = item.Item4,
                Stock = item.Item5,
                TrackStock = true,
                Active = true,
                Version = Guid.NewGuid()
            };
            db.Products.Add(product);
            db.InventoryMovements.Add(new Domain.InventoryMovement
            {
                TenantId = tenantId,
                Product = product,
                ProductName = item.Item2,
                ProductCode = item.Item1,
                Kind = "Inventario inicial",
                QuantityDelta = item.Item5,
                StockAfter = item.Item5,
                Note = "Producto inicial para tienda de ropa",
                Actor = "Sistema"
            });
        }
    }

    /// <summary>
    /// Seeds the Lavadero catalogue. Wash and add-on items are untracked services; only the
    /// "Productos" item tracks stock.
    /// </summary>
    private void SeedCarWashStarterCatalog(Guid tenantId)
    {
        var categories = new[]
        {
            new Domain.Category { TenantId = tenantId, Name = "Lavados", NormalizedName = "LAVADOS", Description = "Servicios principales para limpiar el vehículo", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Adicionales", NormalizedName = "ADICIONALES", Description = "Servicios adicionales para el vehículo", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Productos", NormalizedName = "PRODUCTOS", Description = "Productos para cuidado automotor", Active = true, Version = Guid.NewGuid() }
        };
        db.Categories.AddRange(categories);

        // The washes and add-ons are given a stock of 999 but are saved with TrackStock false.
        // Only LAV-007 starts with a tracked stock, of 30.
        var products = new[]
        {
            ("LAV-001", "Lavado básico", "Lavados", 1_800_000L, 999),
            ("LAV-002", "Lavado completo", "Lavados", 3_200_000L, 999),
            ("LAV-003", "Lavado de motor", "Lavados", 2_800_000L, 999),
            ("LAV-004", "Encerado", "Adicionales", 2_200_000L, 999),
            ("LAV-005", "Aspirado profundo", "Adicionales", 1_500_000L, 999),
            ("LAV-006", "Desinfección interior", "Adicionales", 1_800_000L, 999),
            ("LAV-007", "Ambientador premium", "Productos", 800_000L, 30)
        };
        foreach (var item in products)
        {
            var category = categories.Single(x => x.Name == item.Item3);
            // Stock tracking depends on the category name. Example: "Encerado" in "Adicionales" is
            // untracked, while "Ambientador premium" in "Productos" is tracked.
            var trackStock = item.Item3 == "Productos";
            var product = new Domain.Product
            {
                TenantId = tenantId,
                Code = item.Item1,
                Name = item.Item2,
                Category = category.Name,
                CategoryRecord = category,
                PriceCents = item.Item4,
                Stock = item.Item5,
                TrackStock = trackStock,
                Active = true,
                Version = Guid.NewGuid()
            };
            db.Products.Add(product);
            // Untracked items get no inventory movement, so only LAV-007 has a starting movement.
            if (trackStock)
            {
                db.InventoryMovements.Add(new Domain.InventoryMovement
                {
                    TenantId = tenantId,
                    Product = product,
                    ProductName = item.Item2,
                    ProductCode = item.Item1,
                    Kind = "Inventario inicial",
                    QuantityDelta = item.Item5,
                    StockAfter = item.Item5,
                    Note = "Producto inicial para lavadero",
                    Actor = "Sistema"
                });
            }
        }
    }

    /// <summary>
    /// Seeds the Bebidas catalogue: four categories and seven products, all tracked, each with a
    /// starting movement.
    /// </summary>
    private void SeedBeverageStarterCatalog(Guid tenantId)
    {
        var categories = new[]
        {
            new Domain.Category { TenantId = tenantId, Name = "Micheladas", NormalizedName = "MICHELADAS", Description = "Micheladas y bebidas preparadas", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Bebidas rápidas", NormalizedName = "BEBIDAS RAPIDAS", Description = "Bebidas frías, gaseosas y jugos", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Adicionales", NormalizedName = "ADICIONALES", Description = "Escarchados, salsas y extras", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Snacks", NormalizedName = "SNACKS", Description = "Acompañamientos para compartir", Active = true, Version = Guid.NewGuid() }
        };
        db.Categories.AddRange(categories);

        var products = new[]
        {
            ("BEB-001", "Michelada clásica", "Micheladas", 1_200_000L, 40),
            ("BEB-002", "Michelada de mango", "Micheladas", 1_500_000L, 35),
            ("BEB-003", "Cerveza nacional", "Bebidas rápidas", 600_000L, 60),
            ("BEB-004", "Gaseosa personal", "Bebidas rápidas", 450_000L, 40),
            ("BEB-005", "Jugo natural", "Bebidas rápidas", 700_000L, 25),
            ("BEB-006", "Escarchado especial", "Adicionales", 250_000L, 30),
            ("BEB-007", "Nachos para compartir", "Snacks", 1_200_000L, 20)
        };
        foreach (var item in products)
        {
            // Lookup is by Name, so "Bebidas rápidas" must keep its accent here even though its
            // NormalizedName has none.
            var category = categories.Single(x => x.Name == item.Item3);
            var product = new Domain.Product
            {
                TenantId = tenantId,
                Code = item.Item1,
                Name = item.Item2,
                Category = category.Name,
                CategoryRecord = category,
                PriceCents = item.Item4,
                Stock = item.Item5,
                TrackStock = true,
                Active = true,
                Version = Guid.NewGuid()
            };
            db.Products.Add(product);
            db.InventoryMovements.Add(new Domain.InventoryMovement
            {
                TenantId = tenantId,
                Product = product,
                ProductName = item.Item2,
                ProductCode = item.Item1,
                Kind = "Inventario inicial",
                QuantityDelta = item.Item5,
                StockAfter = item.Item5,
                Note = "Producto inicial para bar y bebidas",
                Actor = "Sistema"
            });
        }
    }

    /// <summary>
    /// Seeds the Veterinaria catalogue. The sixth tuple element decides stock tracking, instead of
    /// a category-name rule.
    /// </summary>
    private void SeedVeterinaryStarterCatalog(Guid tenantId)
    {
        var categories = new[]
        {
            new Domain.Category { TenantId = tenantId, Name = "Consultas y servicios", NormalizedName = "CONSULTAS Y SERVICIOS", Description = "Consulta, vacunación y procedimientos", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Medicamentos", NormalizedName = "MEDICAMENTOS", Description = "Medicamentos y productos veterinarios", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Alimentos", NormalizedName = "ALIMENTOS", Description = "Alimentos para mascotas", Active = true, Version = Guid.NewGuid() },
            new Domain.Category { TenantId = tenantId, Name = "Accesorios", NormalizedName = "ACCESORIOS", Description = "Accesorios, higiene y bienestar animal", Active = true, Version = Guid.NewGuid() }
        };
        db.Categories.AddRange(categories);

        // Each tuple holds code, name, category name, price in cents, stock, and a track-stock
        // flag. The three consultation services use 999 with the flag false.
        var products = new[]
        {
            ("VET-001", "Consulta veterinaria", "Consultas y servicios", 4_500_000L, 999, false),
            ("VET-002", "Vacunación básica", "Consultas y servicios", 3_500_000L, 999, false),
            ("VET-003", "Desparasitación", "Consultas y servicios", 2_800_000L, 999, false),
            ("VET-004", "Antipulgas", "Medicamentos", 3_200_000L, 18, true),
            ("VET-005", "Alimento para perro 1 kg", "Alimentos", 1_800_000L, 20, true),
            ("VET-006", "Arena para gato", "Alimentos", 2_200_000L, 15, true),
            ("VET-007", "Collar ajustable", "Accesorios", 1_600_000L, 12, true),
            ("VET-008", "Shampoo para mascotas", "Accesorios", 2_400_000L, 14, true)
        };
        foreach (var item in products)
        {
            var category = categories.Single(x => x.Name == item.Item3);
            var product = new Domain.Product
            {
                TenantId = tenantId,
                Code = item.Item1,
                Name = item.Item2,
                Category = category.Name,
                CategoryRecord = category,
                PriceCents = item.Item4,
                Stock = item.Item5,
                TrackStock = item.Item6,
                Active = true,
                Version = Guid.NewGuid()
            };
            db.Products.Add(product);
            // A starting movement is written only for tracked items, VET-004 to VET-008, with
            // quantity and resulting stock both equal to the seeded amount.
            if (item.Item6)
            {
                db.InventoryMovements.Add(new Domain.InventoryMovement
                {
                    TenantId = tenantId,
                    Product = product,
                    ProductName = item.Item2,
                    ProductCode = item.Item1,
                    Kind = "Inventario inicial",
                    QuantityDelta = item.Item5,
                    StockAfter = item.Item5,
                    Note = "Producto inicial para veterinaria",
                    Actor = "Sistema"
                });
            }
        }
    }
}

/// <summary>A branch that cannot be created; the message is shown to the user.</summary>
public sealed class SiteProvisioningException(string message) : Exception(message);
