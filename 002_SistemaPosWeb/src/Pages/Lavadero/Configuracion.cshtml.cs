/*
 * Lets a car-wash tenant manage its work zones (RestaurantSpace rows) and the bays in them
 * (RestaurantTable rows); for any other tenant every handler returns NotFound. Each post handler
 * trims and validates the bound fields, checks names against active rows only, saves, puts a toast
 * message in TempData and redirects, so the page is then rebuilt by a GET that calls LoadAsync. A
 * bay points to its zone by the zone's name string, not by Id. That is why renaming a zone also
 * renames the zone on its bays, and why a zone cannot be removed while active bays still carry its
 * name. Removal only sets Active to false.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Lavadero;
public sealed class ConfiguracionModel(PosDbContext db,TenantContext tenant):PageModel {
    public List<RestaurantSpace> Spaces{get;private set;}=[];
    public List<RestaurantTable> Bays{get;private set;}=[];
    [BindProperty]public string Name{get;set;}="";
    [BindProperty]public string SpaceName{get;set;}="";
    [BindProperty]public Guid SpaceId {get;set;}
    [BindProperty]public int BayId {get;set;}
    [BindProperty]public string BayName{get;set;}="";
    [BindProperty]public string BaySpaceName{get;set;}="";
    public async Task<IActionResult> OnGetAsync(){ if(!tenant.IsCarWash)return NotFound(); await LoadAsync(); return Page(); }
    public async Task<IActionResult> OnPostCreateSpaceAsync(){ if(!tenant.IsCarWash)return NotFound();
        // A null bound value becomes an empty string. The length check applies after trimming, so
        // " A " becomes "A", has length 1 and is rejected.
        Name=(Name??"").Trim();
        if(Name.Length<2||Name.Length>60){TempData["ToastError"]="Escribe un nombre válido para la zona de trabajo.";return RedirectToPage();}
        // Only active zones count, so a removed zone does not block a new zone with the same name.
        if(await db.RestaurantSpaces.AnyAsync(x=>x.Active&&x.Name==Name)){TempData["ToastWarning"]="Esa zona de trabajo ya existe.";return RedirectToPage();}
        db.RestaurantSpaces.Add(new RestaurantSpace{TenantId=db.CurrentTenantId,Name=Name});
        await db.SaveChangesAsync();
        TempData["ToastSuccess"]="Zona de trabajo creada.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostEditSpaceAsync(){ if(!tenant.IsCarWash)return NotFound();
        Name=(Name??"").Trim();
        var space=await db.RestaurantSpaces.SingleOrDefaultAsync(x=>x.Id==SpaceId&&x.Active);
        if(space==null){TempData["ToastError"]="No se encontró la zona de trabajo.";return RedirectToPage();}
        if(Name.Length<2||Name.Length>60){TempData["ToastError"]="Escribe un nombre válido.";return RedirectToPage();}
        // The zone's own Id is excluded, so saving a zone with its unchanged name passes this
        // check.
        if(await db.RestaurantSpaces.AnyAsync(x=>x.Id!=SpaceId&&x.Active&&x.Name==Name)){TempData["ToastWarning"]="Esa zona ya existe.";return RedirectToPage();}
        var old=space.Name;
        space.Name=Name;
        // The old name must be kept before the rename, because bays match their zone by that
        // string. Both changes are saved in one SaveChanges call.
        var bays=await db.RestaurantTables.Where(x=>x.Active&&x.SpaceName==old).ToListAsync();
        foreach(var b in bays)b.SpaceName=Name;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"]="Zona actualizada.";
        return RedirectToPage();
    }
    /// <summary>
    /// Despite the name, this only deactivates a zone. A missing or already inactive zone redirects
    /// with no toast.
    /// </summary>
    public async Task<IActionResult> OnPostToggleSpaceAsync(Guid id){ if(!tenant.IsCarWash)return NotFound();
        var space=await db.RestaurantSpaces.SingleOrDefaultAsync(x=>x.Id==id&&x.Active);
        if(space==null)return RedirectToPage();
        if(await db.RestaurantTables.AnyAsync(x=>x.Active&&x.SpaceName==space.Name)){TempData["ToastWarning"]="No puedes eliminar una zona que todavía tiene puestos. Elimina o mueve sus puestos primero.";return RedirectToPage();}
        space.Active=false;
        await db.SaveChangesAsync();
        TempData["ToastSuccess"]="Zona eliminada.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostCreateBayAsync(){ if(!tenant.IsCarWash)return NotFound();
        BayName=(BayName??"").Trim(); BaySpaceName=(BaySpaceName??"").Trim();
        // Bay names may be a single character, while zone names need at least two.
        if(BayName.Length<1||BayName.Length>60||string.IsNullOrWhiteSpace(BaySpaceName)){TempData["ToastError"]="Completa el nombre del puesto y la zona.";return RedirectToPage();}
        if(!await db.RestaurantSpaces.AnyAsync(x=>x.Active&&x.Name==BaySpaceName)){TempData["ToastError"]="Selecciona una zona válida.";return RedirectToPage();}
        // Bay names must be unique across all zones, not only within one zone.
        if(await db.RestaurantTables.AnyAsync(x=>x.Active&&x.Name==BayName)){TempData["ToastWarning"]="Ese puesto ya existe.";return RedirectToPage();}
        db.RestaurantTables.Add(new RestaurantTable{TenantId=db.CurrentTenantId,Name=BayName,SpaceName=BaySpaceName,Capacity=1});
        await db.SaveChangesAsync();
        TempData["ToastSuccess"]="Puesto creado.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostEditBayAsync(){ if(!tenant.IsCarWash)return NotFound();
        BayName=(BayName??"").Trim(); BaySpaceName=(BaySpaceName??"").Trim();
        var bay=await db.RestaurantTables.SingleOrDefaultAsync(x=>x.Id==BayId&&x.Active);
        if(bay==null){TempData["ToastError"]="No se encontró el puesto.";return RedirectToPage();}
        if(BayName.Length<1||BayName.Length>60||string.IsNullOrWhiteSpace(BaySpaceName)){TempData["ToastError"]="Completa los datos del puesto.";return RedirectToPage();}
        if(await db.RestaurantTables.AnyAsync(x=>x.Id!=BayId&&x.Active&&x.Name==BayName)){TempData["ToastWarning"]="Ese puesto ya existe.";return RedirectToPage();}
        // Version gets a new Guid on every edit and on every removal of a bay.
        bay.Name=BayName;bay.SpaceName=BaySpaceName;bay.Version=Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"]="Puesto actualizado.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostToggleBayAsync(int id){ if(!tenant.IsCarWash)return NotFound();
        var bay=await db.RestaurantTables.SingleOrDefaultAsync(x=>x.Id==id&&x.Active);
        if(bay==null)return RedirectToPage();
        // Only these four statuses count as a vehicle in process. An order in any other status
        // does not block removal.
        if(await db.RestaurantOrders.AnyAsync(x=>x.TableId==id&&(x.Status=="Recibido"||x.Status=="En inventario"||x.Status=="En lavado"||x.Status=="Terminado"))){TempData["ToastWarning"]="No puedes eliminar un puesto con un vehículo en proceso.";return RedirectToPage();}
        // Once a bay is inactive, the zone check in OnPostToggleSpaceAsync no longer counts it.
        bay.Active=false;bay.Version=Guid.NewGuid();
        await db.SaveChangesAsync();
        TempData["ToastSuccess"]="Puesto eliminado.";
        return RedirectToPage();
    }
    /// <summary>
    /// Read-only lists for rendering, loaded with AsNoTracking. Bays are grouped by zone name and
    /// then sorted by bay name.
    /// </summary>
    async Task LoadAsync(){ Spaces=await db.RestaurantSpaces.AsNoTracking().Where(x=>x.Active).OrderBy(x=>x.Name).ToListAsync();
        Bays=await db.RestaurantTables.AsNoTracking().Where(x=>x.Active).OrderBy(x=>x.SpaceName).ThenBy(x=>x.Name).ToListAsync();
    }
}
