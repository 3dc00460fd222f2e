using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Services;

/// <summary>A business that cannot be registered; the message is shown to the visitor.</summary>
public sealed class StoreRegistrationException(string message) : Exception(message);

/// <summary>
/// Registers a new business on the root address: its organization, the store, its first
/// administrator with an open cash shift, the walk-in customer and the sale settings.
/// </summary>
public sealed class StoreRegistrationService(PosDbContext db, TenantContext tenant, IPasswordHasher<Operator> hasher)
{
    private static readonly string[] BusinessTypes = ["Tienda", "Restaurante", "Veterinaria", "Servicios", "Papeleria", "Ferreteria", "Ropa", "Lavadero", "Bebidas"];

    /// <summary>The tax id, DANE code and e-mail are not stored: the store has no columns for them.</summary>
    public async Task<Tenant> CreateAsync(string name, string slug, string username, string password, string businessType, string? nit, string? daneCode, string? email)
    {
        name = name.Trim(); slug = slug.Trim().ToLowerInvariant(); username = username.Trim();
        if (name.Length is < 2 or > 100 || !StoreAddress.IsValidSlug(slug) || username.Length is < 3 or > 80 || password.Length is < 6 or > 128 || !BusinessTypes.Contains(businessType))
            throw new StoreRegistrationException("Revisa los datos. La dirección usa de 3 a 63 letras, números o guiones y la contraseña al menos 6 caracteres.");
        if (await db.Tenants.AnyAsync(t => t.Slug == slug))
            throw new StoreRegistrationException("Esa dirección ya está en uso. Elige otra.");

        var organization = new BusinessOrganization { Name = name };
        var store = new Tenant { Name = name, Slug = slug, BusinessType = businessType, OrganizationId = organization.Id, IsHeadquarters = true };
        // The new store becomes this request's tenant, so its rows pass the ownership check.
        tenant.UseNewStore(store);
        await using var tx = await db.Database.BeginTransactionAsync();
        db.Organizations.Add(organization);
        db.Tenants.Add(store);
        var user = new Operator { TenantId = store.Id, Username = username, NormalizedUsername = username.ToUpperInvariant() };
        user.PasswordHash = hasher.HashPassword(user, password);
        db.Operators.Add(user);
        db.Customers.Add(new Customer { TenantId = store.Id, Name = "Sistema", Document = "222222", Active = true });
        db.SaleSettings.Add(new SaleSettings { TenantId = store.Id, DeliveryEnabled = false });
        db.RestaurantSpaces.Add(new RestaurantSpace { TenantId = store.Id, Name = businessType == "Lavadero" ? "Patio principal" : "Sala", Active = true });
        // The profile and the shift need the operator's id, so they follow the first save.
        await db.SaveChangesAsync();
        db.EmployeeProfiles.Add(new EmployeeProfile { TenantId = store.Id, OperatorId = user.Id, FullName = username, Role = "Administrador", Active = true });
        db.CashShifts.Add(new CashShift { TenantId = store.Id, OperatorId = user.Id, OperatorName = username, OpeningAmountCents = 0, Status = "Abierto", Note = "Apertura inicial al crear la tienda" });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return store;
    }
}
