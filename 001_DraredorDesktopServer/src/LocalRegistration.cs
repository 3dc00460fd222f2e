/*
 * Registers a new business on a local install. Inputs are trimmed and validated, and the slug must
 * be unused. Inside one database transaction it adds the organization, a headquarters tenant, an
 * administrator operator, a default customer, sale settings, a first space and a sample catalog.
 * After a first save it adds the administrator's employee profile and an open cash shift with zero
 * opening cash. It then stores the initial replica state listing the seeded products before
 * committing.
 */
using Microsoft.AspNetCore.Identity; using Microsoft.EntityFrameworkCore; using Draredor.Sync; using SistemaPos.Web.Data; using SistemaPos.Web.Domain; using SistemaPos.Web.Tenancy;
namespace Draredor.Desktop.Server;
public sealed class LocalRegistration(IServiceScopeFactory scopes)
{
 public async Task<Tenant> CreateAsync(string name,string slug,string username,string password,string businessType)
 {
  // Normalizing comes before validation, and the slug is lowercased, so the length limits and the
  // uniqueness query see the final values.
  name=name.Trim();slug=slug.Trim().ToLowerInvariant();username=username.Trim();
  string[] allowed={"Tienda","Restaurante","Veterinaria","Servicios","Papeleria","Ferreteria","Ropa","Lavadero","Bebidas"};
  // Every rule fails with the same message: name 2 to 100 characters, a valid slug, username 3 to
  // 80, password 6 to 128, and a business type from the list above.
  if(name.Length<2 || name.Length>100 || !StoreAddress.IsValidSlug(slug) || username.Length<3 || username.Length>80 || password.Length<6 || password.Length>128 || !allowed.Contains(businessType))throw new InvalidOperationException("Revisa los datos. La contraseña debe tener al menos 6 caracteres.");
  await using var scope=scopes.CreateAsyncScope();
  var db=scope.ServiceProvider.GetRequiredService<PosDbContext>();
  // The uniqueness check runs before the transaction opens.
  if(await db.Tenants.AnyAsync(t=>t.Slug==slug))throw new InvalidOperationException("Ese identificador del negocio ya está en uso.");
  var organization=new BusinessOrganization{Name=name};
  // organization.Id is read before anything is saved, so it is already set when the object is
  // built.
  var tenant=new Tenant{Name=name,Slug=slug,BusinessType=businessType,OrganizationId=organization.Id,IsHeadquarters=true};
  // The new tenant is resolved in this scope's TenantContext before any entity is added or saved.
  scope.ServiceProvider.GetRequiredService<TenantContext>().Resolve(tenant);
  await using var tx=await db.Database.BeginTransactionAsync();
  db.Organizations.Add(organization);
  db.Tenants.Add(tenant);
  var user=new Operator{TenantId=tenant.Id,Username=username,NormalizedUsername=username.ToUpperInvariant()};
  user.PasswordHash=scope.ServiceProvider.GetRequiredService<IPasswordHasher<Operator>>().HashPassword(user,password);
  db.Operators.Add(user);
  // Each new business gets a default customer named "Sistema".
  db.Customers.Add(new Customer{TenantId=tenant.Id,Name="Sistema",Document="222222",Active=true});
  db.SaleSettings.Add(new SaleSettings{TenantId=tenant.Id,DeliveryEnabled=false});
  // A "Lavadero" business gets "Patio principal" as its first space, and every other type gets
  // "Sala".
  db.RestaurantSpaces.Add(new RestaurantSpace{TenantId=tenant.Id,Name=businessType=="Lavadero"?"Patio principal":"Sala",Active=true});
  var samples=LocalSampleCatalog.Seed(db,tenant);
  await db.SaveChangesAsync();
  // The profile and cash shift use user.Id and are saved separately, after the first
  // SaveChangesAsync.
  db.EmployeeProfiles.Add(new EmployeeProfile{TenantId=tenant.Id,OperatorId=user.Id,FullName=username,Role="Administrador",Active=true});
  db.CashShifts.Add(new CashShift{TenantId=tenant.Id,OperatorId=user.Id,OperatorName=username,OpeningAmountCents=0,Status="Abierto",Note="Apertura inicial de la instalación local"});
  await db.SaveChangesAsync();
  var initial=new ReplicaState{Tenant=tenant.Id,Organization=organization.Id};
  // Only Id, Code and Name of each seeded product are serialized into the metadata entry.
  initial.Meta["desktopSampleProducts"]=SyncJson.Serialize(samples.Select(p=>new LocalSampleCatalog.SeededProduct(p.Id,p.Code,p.Name)).ToList());
  await new StateStore(db).SaveAsync(tenant.Id,initial);
  // If any step above throws, the transaction is disposed without commit, and nothing from this
  // registration stays in the database.
  await tx.CommitAsync();
  return tenant;
 }
}
