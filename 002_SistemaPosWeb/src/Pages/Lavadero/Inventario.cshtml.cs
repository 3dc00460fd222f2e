/*
 * Lists the active supplies for a car-wash tenant: products that track stock, excluding the
 * "Lavados" and "Adicionales" categories. An optional search matches name, code or category. The
 * sort column comes from the request through TableState, with name as the default. LowStock and
 * StockValue are computed from whatever Table.LoadAsync returned.
 */
using Microsoft.AspNetCore.Mvc;using Microsoft.AspNetCore.Mvc.RazorPages;using Microsoft.EntityFrameworkCore;using SistemaPos.Web.Data;using SistemaPos.Web.Domain;using SistemaPos.Web.Services;using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Lavadero;
public sealed class InventarioModel(PosDbContext db,TenantContext tenant):PageModel {
 public List<Product> Supplies{get;private set;}=[];public TableState Table{get;private set;}=default!;
 [BindProperty(SupportsGet=true)]public string? Search{get;set;}
 /// <summary>
 /// Counts zero and negative stock alike.
 /// </summary>
 public int LowStock=>Supplies.Count(x=>x.TrackStock&&x.Stock<=0);
 /// <summary>
 /// For example, 3 units at 1500 cents add 4500.
 /// </summary>
 public long StockValue=>Supplies.Sum(x=>x.Stock*x.PriceCents);
 public async Task<IActionResult> OnGetAsync(){if(!tenant.IsCarWash)return NotFound();
  Table=new TableState(Request,"name",["name","category","stock","price","status"],false);
  var q=db.Products.AsNoTracking().Where(x=>x.Active&&x.TrackStock&&x.Category!="Lavados"&&x.Category!="Adicionales");
  if(!string.IsNullOrWhiteSpace(Search)){var term=Search.Trim();q=q.Where(x=>x.Name.Contains(term)||x.Code.Contains(term)||x.Category.Contains(term));}
  // "status" sorts on the boolean Stock<=0, which groups out-of-stock items together.
  var sorted=Table.Sort switch{"category"=>Table.Order(q,x=>x.Category),"stock"=>Table.Order(q,x=>x.Stock),"price"=>Table.Order(q,x=>x.PriceCents),"status"=>Table.Order(q,x=>x.Stock<=0),_=>Table.Order(q,x=>x.Name)};
  // ThenBy Id keeps the order the same across loads when sort keys are equal.
  Supplies=await Table.LoadAsync(q,sorted.ThenBy(x=>x.Id));
  return Page();
 }
}
