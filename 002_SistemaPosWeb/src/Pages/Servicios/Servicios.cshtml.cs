/*
 * Manages the tenant's service catalogue on a Razor Page for service, car-wash and veterinary
 * tenants; the GET, save and delete handlers return 404 for any other tenant. GET reads the
 * filtered, sorted list of active services, and for car washes first reconciles them with
 * "Lavados"/"Adicionales" products. Save normalizes form numbers, stores prices and commissions as
 * integers, optionally stores a photo and, for car washes, mirrors the service into a product
 * coded "SERVICIO-{id}". Deletion only deactivates, and every change writes a fresh Version Guid
 * before redirecting with a TempData toast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Servicios;
/// <summary>
/// Caps the whole request and its multipart body at 8 MiB, which bounds the photo upload before the
/// handler runs.
/// </summary>
[RequestSizeLimit(8 * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 8 * 1024 * 1024)]
public sealed class ServiciosModel(PosDbContext db,TenantContext tenant,ProductPhotoStorage photos):PageModel
{
 /// <summary>
 /// ServiceCategories counts the distinct categories in Services ignoring case, so "Lavados" and
 /// "lavados" count once; CommissionLabel checks car wash before veterinary.
 /// </summary>
 public List<ServiceOffering>Services{get;private set;}=[];public TableState Table{get;private set;}=null!;public bool NailsEnabled{get;private set;}public bool IsCarWash=>tenant.IsCarWash;public bool IsVeterinary=>tenant.IsVeterinary;public string CommissionLabel=>IsCarWash?"lavador":IsVeterinary?"veterinario":"profesional";public int ServiceCategories=>Services.Select(x=>x.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count();
 /// <summary>
 /// EditId, New and Search also bind from the query string on GET, while Input and Photo bind only
 /// on POST.
 /// </summary>
 [BindProperty]public ServiceInput Input{get;set;}=new();[BindProperty(SupportsGet=true)]public int?EditId{get;set;}[BindProperty(SupportsGet=true)]public bool New{get;set;}[BindProperty(SupportsGet=true)]public string?Search{get;set;}[BindProperty]public IFormFile? Photo{get;set;}
 /// <summary>
 /// The photo column is ensured before any query on services, and the car-wash sync runs before
 /// LoadAsync so its results are listed. Table must exist first because LoadAsync reads Table.Sort.
 /// The form is prefilled only when EditId is among the loaded services, so a filtered-out or
 /// inactive one is not.
 /// </summary>
 public async Task<IActionResult>OnGetAsync(){if(!tenant.IsServices&&!tenant.IsCarWash&&!tenant.IsVeterinary)return NotFound();await DatabaseInitializer.EnsureServicePhotoColumnAsync(db);if(tenant.IsCarWash)await EnsureCarWashServicesAsync();Table=new(Request,"name",["name","category","price","barber","business"],false);await LoadAsync();NailsEnabled=await db.ServiceOfferings.AnyAsync(x=>x.Active&&x.Category=="Uñas y estética");if(EditId is {}id&&Services.FirstOrDefault(x=>x.Id==id) is {} service)Input=ServiceInput.From(service);return Page();}
 /// <summary>
 /// Price and BarberValue keep their bound values unless the raw form text is dot-grouped
 /// thousands. A missing category becomes "General", which a car wash maps to "Lavados".
 /// </summary>
 public async Task<IActionResult>OnPostSaveAsync(){if(!tenant.IsServices&&!tenant.IsCarWash&&!tenant.IsVeterinary)return NotFound();Input.Price=NormalizeLocalizedNumber("Input.Price",Input.Price);Input.BarberValue=NormalizeLocalizedNumber("Input.BarberValue",Input.BarberValue);Input.Name=(Input.Name??"").Trim();Input.Category=(Input.Category??"General").Trim();if(tenant.IsCarWash&&string.Equals(Input.Category,"General",StringComparison.OrdinalIgnoreCase))Input.Category="Lavados";
// Percentage mode stores hundredths of a percent: 40 becomes 4000, leaving the business 10000 -
// 4000 = 6000. Value mode stores cents: price 250 and barber 100 give 25000 and 10000, leaving
// 15000. Both are clamped at 0. An Id that matches no row creates a new service, and every save
// reactivates it.
if(Input.Name.Length<2||Input.Price<=0)TempData["ToastError"]="Completa el nombre y un precio válido.";else if(await db.ServiceOfferings.AnyAsync(x=>x.Name==Input.Name&&x.Id!=Input.Id))TempData["ToastError"]="Ya existe un servicio con ese nombre.";else{ServiceOffering? service=Input.Id is {}id?await db.ServiceOfferings.SingleOrDefaultAsync(x=>x.Id==id):null;if(service is null){service=new ServiceOffering{TenantId=db.CurrentTenantId};db.ServiceOfferings.Add(service);}service.Name=Input.Name;service.Category=Input.Category;service.PriceCents=Money(Input.Price);service.BarberCommissionMode=Input.BarberMode;service.BarberCommissionValue=Commission(Input.BarberMode,Input.BarberValue);if(Input.BarberMode=="percentage"){service.BusinessCommissionMode="percentage";service.BusinessCommissionValue=Math.Max(0,10000-service.BarberCommissionValue);}else{service.BusinessCommissionMode="value";service.BusinessCommissionValue=Math.Max(0,service.PriceCents-service.BarberCommissionValue);}service.Active=true;service.Version=Guid.NewGuid();
// The old file name is kept so it is removed only after the new photo and the row are both saved.
var oldPhoto=service.PhotoFileName;string? replacementPhoto=null;
// A failed photo save returns before SaveChanges, so none of the edits above persist; an unsaved
// new service still has Id 0, which sets New.
try{if(Photo is not null)replacementPhoto=await photos.SaveAsync(Photo);}
catch(PhotoValidationException error){TempData["ToastError"]=error.Message;return RedirectToPage(new{EditId=service.Id,New=service.Id==0});}
catch(Exception error) when(error is IOException or UnauthorizedAccessException){TempData["ToastError"]="No se pudo guardar la imagen del servicio.";return RedirectToPage(new{EditId=service.Id});}
// SaveChanges runs first so a new service has its Id before the product code "SERVICIO-{id}" is
// built from it.
service.PhotoFileName=replacementPhoto??oldPhoto;await db.SaveChangesAsync();if(tenant.IsCarWash)await SyncCarWashProductAsync(service);
// Without a new photo both names match and nothing is removed.
if(oldPhoto!=service.PhotoFileName)photos.TryDelete(oldPhoto);TempData["ToastSuccess"]="Servicio guardado correctamente.";}return RedirectToPage();}

 /// <summary>
 /// Parses thousands written with dots: "25.000" gives 25000 and "1.250.000" gives 1250000. Text
 /// with a comma, a non-three-digit group such as "25.5", no dot at all, or no text returns the
 /// bound fallback.
 /// </summary>
 private decimal NormalizeLocalizedNumber(string key,decimal fallback){var raw=Request.Form[key].FirstOrDefault()?.Trim();if(string.IsNullOrWhiteSpace(raw)||raw.Contains(','))return fallback;var parts=raw.Split('.');if(parts.Length>1&&parts.Skip(1).All(x=>x.Length==3)&&parts[0].All(char.IsDigit)&&decimal.TryParse(string.Concat(parts),NumberStyles.Integer,CultureInfo.InvariantCulture,out var parsed))return parsed;return fallback;}
 /// <summary>
 /// An unknown id changes nothing and still redirects. For car washes the mirrored product is found
 /// by its code and deactivated in a second save.
 /// </summary>
 public async Task<IActionResult>OnPostDeleteAsync(int id){if(!tenant.IsServices&&!tenant.IsCarWash&&!tenant.IsVeterinary)return NotFound();var service=await db.ServiceOfferings.SingleOrDefaultAsync(x=>x.Id==id);if(service is not null){service.Active=false;service.Version=Guid.NewGuid();await db.SaveChangesAsync();if(tenant.IsCarWash){var product=await db.Products.SingleOrDefaultAsync(x=>x.Code==$"SERVICIO-{service.Id}");if(product is not null){product.Active=false;product.Version=Guid.NewGuid();await db.SaveChangesAsync();}}TempData["ToastSuccess"]="Servicio desactivado.";}return RedirectToPage();}
 /// <summary>
 /// The category counts as enabled if any nail service is active, and toggling deactivates all of
 /// them. Otherwise it reactivates existing ones or, when none exist, seeds two with prices in
 /// cents and a 5000/5000 split in hundredths of a percent.
 /// </summary>
 public async Task<IActionResult>OnPostToggleNailsAsync(){if(!tenant.IsServices)return NotFound();var existing=await db.ServiceOfferings.Where(x=>x.Category=="Uñas y estética").ToListAsync();var enabled=existing.Any(x=>x.Active);if(enabled){foreach(var service in existing){service.Active=false;service.Version=Guid.NewGuid();}TempData["ToastSuccess"]="Servicios de uñas desactivados.";}else{if(existing.Count==0)db.ServiceOfferings.AddRange(new ServiceOffering{TenantId=db.CurrentTenantId,Name="Manicure básica",Category="Uñas y estética",PriceCents=2200000,BarberCommissionMode="percentage",BarberCommissionValue=5000,BusinessCommissionMode="percentage",BusinessCommissionValue=5000},new ServiceOffering{TenantId=db.CurrentTenantId,Name="Pedicure básica",Category="Uñas y estética",PriceCents=2800000,BarberCommissionMode="percentage",BarberCommissionValue=5000,BusinessCommissionMode="percentage",BusinessCommissionValue=5000});else foreach(var service in existing){service.Active=true;service.Version=Guid.NewGuid();}await db.SaveChangesAsync();TempData["ToastSuccess"]="Servicios de uñas activados.";}if(enabled)await db.SaveChangesAsync();return RedirectToPage();}
 /// <summary>
 /// Search matches a substring of name or category, sorting falls back to Name, and ThenBy Id keeps
 /// ties in a fixed order.
 /// </summary>
 private async Task LoadAsync(){var q=db.ServiceOfferings.AsNoTracking().Where(x=>x.Active);if(!string.IsNullOrWhiteSpace(Search)){var term=Search.Trim();q=q.Where(x=>x.Name.Contains(term)||x.Category.Contains(term));}IOrderedQueryable<ServiceOffering>ordered=Table.Sort switch{"category"=>Table.Order(q,x=>x.Category),"price"=>Table.Order(q,x=>x.PriceCents),"barber"=>Table.Order(q,x=>x.BarberCommissionValue),"business"=>Table.Order(q,x=>x.BusinessCommissionValue),_=>Table.Order(q,x=>x.Name)};Services=await Table.LoadAsync(q,ordered.ThenBy(x=>x.Id));}
 /// <summary>
 /// Products pair with services by exact name and category; missing ones are created with a
 /// 4000/6000 split. Only active services take a changed product price. Saving before the loop
 /// gives new services Ids, and every active car-wash service is then synced on each GET.
 /// </summary>
 private async Task EnsureCarWashServicesAsync(){var products=await db.Products.Where(x=>x.Active&&(x.Category=="Lavados"||x.Category=="Adicionales")).ToListAsync();var services=await db.ServiceOfferings.ToListAsync();foreach(var product in products){var service=services.FirstOrDefault(x=>x.Name==product.Name&&x.Category==product.Category);if(service is null){service=new ServiceOffering{TenantId=db.CurrentTenantId,Name=product.Name,Category=product.Category,PriceCents=product.PriceCents,BarberCommissionMode="percentage",BarberCommissionValue=4000,BusinessCommissionMode="percentage",BusinessCommissionValue=6000,Active=true,Version=Guid.NewGuid()};db.ServiceOfferings.Add(service);services.Add(service);}else if(service.Active&&service.PriceCents!=product.PriceCents)service.PriceCents=product.PriceCents;}if(db.ChangeTracker.HasChanges())await db.SaveChangesAsync();foreach(var service in services.Where(x=>x.Active&&(x.Category=="Lavados"||x.Category=="Adicionales")))await SyncCarWashProductAsync(service);}
 /// <summary>
 /// Without a coded product, an existing "Lavados"/"Adicionales" product with the same name is
 /// adopted and recoded, preferring the same category and then the lowest Id. All fields are then
 /// overwritten, with stock zeroed and untracked.
 /// </summary>
 private async Task SyncCarWashProductAsync(ServiceOffering service){var product=await db.Products.SingleOrDefaultAsync(x=>x.Code==$"SERVICIO-{service.Id}");if(product is null){product=await db.Products.Where(x=>x.Name==service.Name&&(x.Category=="Lavados"||x.Category=="Adicionales")).OrderByDescending(x=>x.Category==service.Category).ThenBy(x=>x.Id).FirstOrDefaultAsync();if(product is null){product=new Product{TenantId=db.CurrentTenantId};db.Products.Add(product);}product.Code=$"SERVICIO-{service.Id}";}product.Name=service.Name;product.Category=service.Category;product.PriceCents=service.PriceCents;product.Stock=0;product.TrackStock=false;product.Active=service.Active;product.Version=Guid.NewGuid();await db.SaveChangesAsync();}
 /// <summary>
 /// Money rounds half away from zero, so 12.345 becomes 1235 cents; percentage commissions become
 /// hundredths of a percent, so 12.5 becomes 1250. From reverses both by dividing by 100.
 /// </summary>
 private static long Money(decimal value)=>(long)Math.Round(value*100,MidpointRounding.AwayFromZero);private static long Commission(string mode,decimal value)=>mode=="percentage"?(long)Math.Round(value*100,MidpointRounding.AwayFromZero):Money(value);public sealed class ServiceInput{public int?Id{get;set;}public string Name{get;set;}=null!;public string Category{get;set;}="General";public decimal Price{get;set;}public string BarberMode{get;set;}="percentage";public decimal BarberValue{get;set;}public string BusinessMode{get;set;}="percentage";public decimal BusinessValue{get;set;}public static ServiceInput From(ServiceOffering x)=>new(){Id=x.Id,Name=x.Name,Category=x.Category,Price=x.PriceCents/100m,BarberMode=x.BarberCommissionMode,BarberValue=x.BarberCommissionMode=="percentage"?x.BarberCommissionValue/100m:x.BarberCommissionValue/100m,BusinessMode=x.BusinessCommissionMode,BusinessValue=x.BusinessCommissionValue/100m};}
}
