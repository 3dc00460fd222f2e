/*
 * Computes and records the daily commission payout for each service professional in a services
 * tenant, for the day given by Dia. LoadAsync builds one Row per professional id by adding
 * commissions from finished appointments and from service or complement sale lines that day. It
 * marks a row settled when a payroll settlement with the "BARBERIA|" note prefix already exists
 * for that day. OnPostAsync reloads those rows and adds a settlement and a matching expense for
 * one row, both saved in a single SaveChangesAsync call.
 */
using Microsoft.AspNetCore.Mvc; using Microsoft.AspNetCore.Mvc.RazorPages; using Microsoft.EntityFrameworkCore; using SistemaPos.Web.Data; using SistemaPos.Web.Domain; using SistemaPos.Web.Tenancy;
namespace SistemaPos.Web.Pages.Operacion;
public sealed class LiquidarBarberosModel:PageModel{
    private readonly PosDbContext db;private readonly TenantContext tenant;
    /// <summary>
    /// The day defaults to today's UTC date, and the payment method defaults to "Efectivo".
    /// </summary>
    public LiquidarBarberosModel(PosDbContext db,TenantContext tenant){this.db=db;this.tenant=tenant;Dia=DateTime.UtcNow.Date;MedioPago="Efectivo";}
    /// <summary>
    /// Also bound on GET, so the "dia" route value sent by the redirect after a post selects the
    /// same day.
    /// </summary>
    [BindProperty(SupportsGet=true)] public DateTime Dia{get;set;}
    [BindProperty] public int OperatorId{get;set;}
    [BindProperty] public decimal AjusteManual{get;set;}
    [BindProperty] public string MedioPago{get;set;}
    public List<Row> Rows{get;private set;}=[];
    // Each profile's user id, which settlements carry; filled with the rows.
    private Dictionary<int,int> operatorIds=[];
    public async Task<IActionResult> OnGetAsync(){ if(!tenant.IsServices)return NotFound(); await LoadAsync(); return Page(); }
    /// <summary>
    /// The rows are recomputed here rather than taken from the form. The adjustment becomes cents
    /// rounded away from zero, so 12.345 becomes 1234.5 and then 1235. A failed check returns
    /// Page() without a redirect so the error toast shows.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(){ if(!tenant.IsServices)return NotFound(); await LoadAsync(); var row=Rows.SingleOrDefault(x=>x.OperatorId==OperatorId); var adj=(long)Math.Round(AjusteManual*100,MidpointRounding.AwayFromZero); if(AjusteManual<0||row is null||row.IsSettled||row.CommissionCents+adj<=0){TempData["ToastError"]=row?.IsSettled==true?"Este barbero ya fue liquidado para ese día.":"No hay comisión válida para liquidar.";return Page();} var start=Dia.Date;var end=start.AddDays(1);var payment=row.CommissionCents+adj;
        // The settlement stores the user id mapped from the profile id, or 0 if none. Its
        // "BARBERIA|" note prefix is what LoadAsync matches to mark the row settled.
        db.PayrollSettlements.Add(new(){TenantId=db.CurrentTenantId,OperatorId=operatorIds.GetValueOrDefault(row.OperatorId),OperatorName=row.Name,PeriodStartUtc=start,PeriodEndUtc=end,HoursWorked=0,HourlyRateCents=0,GrossCents=payment,PaymentMethod=MedioPago,Note=$"BARBERIA|Comisión {row.CommissionCents} centavos|Ajuste {adj} centavos"});
        db.Expenses.Add(new(){TenantId=db.CurrentTenantId,OperatorName=User.Identity?.Name??"Sistema",Category="Nómina",Description="Liquidación barbero · "+row.Name,AmountCents=payment,PaymentMethod=MedioPago,Reference=start.ToString("yyyy-MM-dd")});await db.SaveChangesAsync();TempData["ToastSuccess"]="Liquidación registrada para "+row.Name+". La salida quedó incluida en caja.";return RedirectToPage(new{dia=Dia.ToString("yyyy-MM-dd")}); }
    /// <summary>
    /// The settled list holds user ids, so rows are matched through operatorIds rather than by
    /// profile id.
    /// </summary>
    private async Task LoadAsync(){var start=Dia.Date;var end=start.AddDays(1);var profiles=await db.EmployeeProfiles.AsNoTracking().Where(x=>x.Active&&(x.Role=="Barbero"||x.Role=="Estilista"||x.Role=="Manicurista")).ToDictionaryAsync(x=>x.Id,x=>x.FullName);var services=await db.ServiceOfferings.AsNoTracking().ToDictionaryAsync(x=>x.Id);var complements=await db.ServiceComplements.AsNoTracking().ToDictionaryAsync(x=>x.Id);operatorIds=await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x=>x.Id,x=>x.OperatorId);var settled=await db.PayrollSettlements.AsNoTracking().Where(x=>x.PeriodStartUtc==start&&x.PeriodEndUtc==end&&x.Note.StartsWith("BARBERIA|")).Select(x=>x.OperatorId).ToListAsync();
        var appointmentAmounts=new Dictionary<int,long>();
        // In percentage mode the value is in hundredths of a percent: price 50000 with value 4000
        // gives 50000*4000/10000 = 20000, and integer division truncates any remainder. Any other
        // mode adds the value once per appointment.
        var appointments=await db.ServiceAppointments.AsNoTracking().Where(x=>x.StartsUtc>=start&&x.StartsUtc<end&&x.ProfessionalId.HasValue&&(x.Status=="Finalizada"||x.Status=="Atendida"||x.Status=="Completada")).ToListAsync();foreach(var a in appointments)if(services.TryGetValue(a.ServiceId,out var s)){var c=s.BarberCommissionMode=="percentage"?s.PriceCents*s.BarberCommissionValue/10000:s.BarberCommissionValue;appointmentAmounts[a.ProfessionalId!.Value]=appointmentAmounts.GetValueOrDefault(a.ProfessionalId.Value)+c;}
        var raw=from sale in db.Sales.AsNoTracking()join line in db.SaleLines.AsNoTracking()on sale.Id equals line.SaleId where sale.CreatedUtc>=start&&sale.CreatedUtc<end&&sale.ProfessionalId.HasValue select new{ProfessionalId=sale.ProfessionalId,line.ProductCode,line.Quantity,line.UnitPriceCents};
        // Codes are "SERVICIO-" (9 characters) or "COMPLEMENTO-" (12 characters) followed by an
        // id. Fixed amounts scale with quantity. Lines with other codes or unknown ids add
        // nothing.
        var amounts=await raw.ToListAsync();foreach(var a in amounts){var id=a.ProfessionalId!.Value;var total=a.UnitPriceCents*a.Quantity;if(a.ProductCode.StartsWith("SERVICIO-")&&int.TryParse(a.ProductCode[9..],out var code)&&services.TryGetValue(code,out var s)){appointmentAmounts[id]=appointmentAmounts.GetValueOrDefault(id)+(s.BarberCommissionMode=="percentage"?total*s.BarberCommissionValue/10000:s.BarberCommissionValue*a.Quantity);}else if(a.ProductCode.StartsWith("COMPLEMENTO-")&&int.TryParse(a.ProductCode[12..],out var complementCode)&&complements.TryGetValue(complementCode,out var c)){appointmentAmounts[id]=appointmentAmounts.GetValueOrDefault(id)+(c.ProfessionalCommissionMode=="percentage"?total*c.ProfessionalCommissionValue/10000:c.ProfessionalCommissionValue*a.Quantity);}}
        // Professionals missing from the active-role profiles are shown as "Sin asignar"; the rows
        // are ordered by name.
        Rows=appointmentAmounts.Select(x=>new Row(x.Key,profiles.GetValueOrDefault(x.Key,"Sin asignar"),x.Value,settled.Contains(operatorIds.GetValueOrDefault(x.Key)))).OrderBy(x=>x.Name).ToList();
    }
    /// <summary>
    /// OperatorId here is the profile id, not the user id stored on settlements.
    /// </summary>
    public sealed record Row(int OperatorId,string Name,long CommissionCents,bool IsSettled);
}
