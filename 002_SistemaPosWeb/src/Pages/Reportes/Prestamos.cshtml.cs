/*
 * Reports loan and loan-collection payroll settlements within a date range, optionally for one
 * employee. OnGetAsync fills the employee filter list, applies the filters bound from the query
 * string, and maps results to rows, newest first; the totals are derived from those rows.
 */
namespace SistemaPos.Web.Pages.Reportes;
using Microsoft.AspNetCore.Mvc.RazorPages; using Microsoft.EntityFrameworkCore; using SistemaPos.Web.Data;
public sealed class PrestamosModel(PosDbContext db):PageModel{
 [Microsoft.AspNetCore.Mvc.BindProperty(SupportsGet=true)] public DateTime? Desde{get;set;} [Microsoft.AspNetCore.Mvc.BindProperty(SupportsGet=true)] public DateTime? Hasta{get;set;}
 [Microsoft.AspNetCore.Mvc.BindProperty(SupportsGet=true)] public int? EmpleadoId{get;set;} [Microsoft.AspNetCore.Mvc.BindProperty(SupportsGet=true)] public string Estado{get;set;}="Todos";
 public List<EmployeeOption> Employees{get;private set;}=[]; public List<Row> Rows{get;private set;}=[];
 /// <summary>
 /// Totals are read from Rows, so they cover only the filtered rows; under the Préstamos filter,
 /// Collected is zero.
 /// </summary>
 public long Issued=>Rows.Where(x=>x.Kind=="Préstamo").Sum(x=>x.AmountCents); public long Collected=>Rows.Where(x=>x.Kind=="Cobro préstamo").Sum(x=>x.AmountCents); public long Balance=>Issued-Collected;
 public async Task OnGetAsync(){
  Employees=await db.EmployeeProfiles.AsNoTracking().Where(x=>x.Active).OrderBy(x=>x.FullName).Select(x=>new EmployeeOption(x.OperatorId,x.FullName)).ToListAsync();
  // Without dates, the range is today plus the 29 days before it; to is the midnight after Hasta
  // and is compared exclusively, so the whole last day is included.
  var from=(Desde??DateTime.UtcNow.Date.AddDays(-29)).Date; var to=(Hasta??DateTime.UtcNow.Date).Date.AddDays(1);
  var q=db.PayrollSettlements.AsNoTracking().Where(x=>(x.Status=="Préstamo"||x.Status=="Cobro préstamo")&&x.PaidUtc>=from&&x.PaidUtc<to);
  if(EmpleadoId.HasValue)q=q.Where(x=>x.OperatorId==EmpleadoId.Value);
  if(Estado=="Préstamos")q=q.Where(x=>x.Status=="Préstamo"); if(Estado=="Cobros")q=q.Where(x=>x.Status=="Cobro préstamo");
  var settlements=await q.OrderByDescending(x=>x.PaidUtc).ToListAsync();
  // Absolute values make both kinds positive, so Balance is issued minus collected.
  Rows=settlements.Select(x=>new Row(x.PaidUtc,x.OperatorName,x.Status,Math.Abs(x.GrossCents),x.PaymentMethod,x.PeriodEndUtc,x.Note)).ToList();
 }
 public sealed record EmployeeOption(int Id,string Name); public sealed record Row(DateTime DateUtc,string Employee,string Kind,long AmountCents,string Method,DateTime DueUtc,string Note);
}
