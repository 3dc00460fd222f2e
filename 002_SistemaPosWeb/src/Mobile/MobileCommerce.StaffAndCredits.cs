/*
 * Mobile endpoints in this part cover five areas: paying out daily staff commissions, managing
 * staff accounts and their module permissions, saving the store's sales configuration, delivering
 * preorders, and listing, showing and paying down credit sales. Each public method first checks
 * access, either through user.Require for modules, an administrator-role test, or both. It then
 * reads request values through MobileJson or the query string, works on the shared db context and
 * persists with SaveChangesAsync. Failures are raised as MobileError with a status, a code and a
 * user-facing message. The credit list and credit detail both rebuild month and week cutoffs from
 * Colombian local time before calling SaleCloseBuilder.ResolveCreditSegments.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Mobile;

public sealed partial class MobileCommerce
{
    /// <summary>
    /// Pays one professional's commission for one local day. It reuses BuildBarberReport, finds the
    /// operator's row, and rejects the request if that row is already settled or the final amount
    /// is not positive. It then adds a PayrollSettlement and a matching payroll Expense and saves
    /// both together.
    /// </summary>
    public async Task<object> SettleBarber(MobileUser user, JsonElement input)
    {
        // Only Servicios, Lavadero and Veterinaria stores may settle. Any other business type gets
        // a 409 before permissions are checked.
        string businessType = user.Store.BusinessType; if (businessType!="Servicios" && businessType!="Lavadero" && businessType!="Veterinaria") throw new MobileError(409,"business_type_invalid","Este módulo solo está disponible para negocios de servicios o lavaderos.");
        // El administrador puede liquidar en el día que necesite sin depender
        // de creación de turnos ni de otro permiso adicional.
        if(user.Employee.Role=="Administrador") user.Require("ventas"); else user.Require("turnos","ventas");
        // If the date text is missing or unparsable, the current Colombian day is used. The chosen
        // day is then turned into the UTC instant of its local midnight, which ColombiaDayUtc
        // computes.
        var text=MobileJson.Text(input,"date",20,true); var parsed=DateTime.TryParse(text,out var d)?d.Date:SaleCloseBuilder.NowColombia().Date;var day=ColombiaDayUtc(parsed);
        int operatorId=(int)MobileJson.Number(input,"operator_id",1,int.MaxValue);
        bool isCarWash=user.Store.BusinessType=="Lavadero";
        bool isVeterinary=user.Store.BusinessType=="Veterinaria";
        // Reutiliza el mismo reporte de barberos con los mismos filtros, así
        // ambos endpoints quedan consistentes.
        object report=await BuildBarberReport(day, isCarWash, isVeterinary);
        // The report is read by reflection, so its barbers rows must expose operator_id, settled,
        // commission_cents and name with these exact types. If no row matches the operator, the
        // request fails with 404.
        var barber=((IEnumerable<object>)report.GetType().GetProperty("barbers").GetValue(report)).FirstOrDefault(x=>(int)x.GetType().GetProperty("operator_id").GetValue(x)==operatorId) ?? throw new MobileError(404,"barber_not_found","No hay ganancias para ese profesional en la fecha seleccionada.");
        bool settled=(bool)barber.GetType().GetProperty("settled").GetValue(barber);
        // A row already marked settled for this day stops the request. This keeps the same day
        // from being paid twice through this endpoint.
        if(settled) throw new MobileError(409,"already_settled","Este profesional ya fue liquidado para ese día.");
        // La liquidación usa la comisión del reporte más o menos el ajuste manual.
        long commission=(long)barber.GetType().GetProperty("commission_cents").GetValue(barber);
        // The adjustment is optional and may be negative. Absent or JSON null counts as 0. For
        // example, commission 50000 with adjustment -10000 gives 40000, while adjustment -60000
        // gives -10000 and is rejected on the next check.
        long adjustment=input.TryGetProperty("adjustment_cents",out var adjustmentInput) && adjustmentInput.ValueKind!=JsonValueKind.Null ? adjustmentInput.GetInt64() : 0;
        long total=commission+adjustment;
        if(total<=0) throw new MobileError(422,"invalid_amount","La liquidación debe ser mayor que cero.");
        // The settlement period is the half-open range [start, end), covering exactly one local
        // day expressed in UTC.
        var start=day; var end=day.AddDays(1);
        string operatorName=(string)barber.GetType().GetProperty("name").GetValue(barber);
        // A blank payment method falls back to "Efectivo". The same value is written on both the
        // settlement and the expense.
        string method=MobileJson.Text(input,"payment_method",40,true).Trim();if(string.IsNullOrWhiteSpace(method)) method="Efectivo";
        // Lavadero and Veterinaria get their own tags. Servicios, the remaining allowed type, is
        // recorded as BARBERIA with the label barbero.
        string source=isCarWash ? "LAVADERO" : isVeterinary ? "VETERINARIA" : "BARBERIA";string label=isCarWash ? "lavador" : isVeterinary ? "profesional" : "barbero";
        // The note keeps the source, the channel and the split between commission and adjustment,
        // separated by '|'. GrossCents only stores their sum.
        db.PayrollSettlements.Add(new PayrollSettlement{TenantId=db.CurrentTenantId,OperatorId=operatorId,OperatorName=operatorName,PeriodStartUtc=start,PeriodEndUtc=end,GrossCents=total,PaymentMethod=method,Note=$"{source}|MÓVIL|Comisión {commission} centavos|Ajuste {adjustment} centavos"});
        // Se registra la salida de caja al instante; `Reference` guarda el
        // periodo (yyyy-MM-dd).
        db.Expenses.Add(new Expense{TenantId=db.CurrentTenantId,OperatorName=user.Operator.Username,OperatorId=user.Operator.Id,Category="Nómina",Description="Liquidación "+label+" · "+operatorName,AmountCents=total,PaymentMethod=method,Reference=start.ToString("yyyy-MM-dd")});
        // Both new rows go out in a single SaveChangesAsync call, so the settlement and the cash
        // expense are saved together.
        await db.SaveChangesAsync();
        return new {success=true,operator_id=operatorId,settled_cents=total,date=start.ToString("yyyy-MM-dd")};
    }

    /// <summary>
    /// The date part is marked Unspecified so ConvertTimeToUtc reads it as Bogotá wall-clock time.
    /// A Utc or Local kind would be rejected by that call for a non-matching zone. Bogotá has a
    /// fixed UTC-5 offset, so local midnight becomes 05:00 UTC on the same calendar day.
    /// </summary>
    static DateTime ColombiaDayUtc(DateTime localDate) { var zone = TimeZoneInfo.FindSystemTimeZoneById("America/Bogota"); var localMidnight = DateTime.SpecifyKind(localDate.Date, DateTimeKind.Unspecified); return TimeZoneInfo.ConvertTimeToUtc(localMidnight, zone); }

    /// <summary>
    /// Lists every operator with profile data and allowed modules, for administrators of
    /// Restaurante, Servicios or Veterinaria stores. The role check ignores case. Profiles are
    /// keyed by OperatorId, so each operator is expected to have at most one profile row.
    /// </summary>
    public async Task<object> RestaurantStaff(MobileUser user)
    {
        string businessType=user.Store.BusinessType;if(businessType!="Restaurante" && businessType!="Servicios" && businessType!="Veterinaria")throw new MobileError(409,"business_type_invalid","Esta función no está disponible para este tipo de negocio.");
        if(!string.Equals(user.Employee.Role,"Administrador",StringComparison.OrdinalIgnoreCase))throw new MobileError(403,"forbidden","Solo un administrador puede consultar el personal y sus permisos.");
        var profiles=await db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x=>x.OperatorId);
        // Only rows with Allowed set are kept, sorted by module name. An operator whose rows are
        // all denied maps to an empty array.
        var permissions=await db.OperatorPermissions.AsNoTracking().GroupBy(x=>x.OperatorId).ToDictionaryAsync(x=>x.Key,x=>x.Where(p=>p.Allowed).Select(p=>p.Module).OrderBy(p=>p).ToArray());
        var users=await db.Operators.AsNoTracking().OrderBy(x=>x.Username).ToListAsync();
        // When an operator has no profile, the name falls back to the username, the role becomes
        // "Sin rol", the phone is empty and the operator is reported as active. The roles list
        // sent back depends on the business type, and any type other than Servicios or Veterinaria
        // gets RestaurantStaffRoles.
        return new{staff=users.Select(op=>new{id=op.Id,name=profiles.TryGetValue(op.Id,out var p)?p.FullName:op.Username,username=op.Username,role=profiles.TryGetValue(op.Id,out var pr)?pr.Role:"Sin rol",phone=profiles.TryGetValue(op.Id,out var ph)?ph.Phone:"",active=!profiles.TryGetValue(op.Id,out var pa)||pa.Active,permissions=permissions.GetValueOrDefault(op.Id)??Array.Empty<string>()}).ToArray(),roles=businessType=="Servicios" ? ServiceStaffRoles : businessType=="Veterinaria" ? VeterinaryStaffRoles : RestaurantStaffRoles};
    }

    /// <summary>
    /// Applies the same business-type and administrator checks as RestaurantStaff. It guards every
    /// staff-changing endpoint below and does not check module permissions.
    /// </summary>
    void RequireStaffAdmin(MobileUser user)
    {
        string businessType=user.Store.BusinessType;if(businessType!="Restaurante" && businessType!="Servicios" && businessType!="Veterinaria")throw new MobileError(409,"business_type_invalid","Esta función no está disponible para este tipo de negocio.");
        if(!string.Equals(user.Employee.Role,"Administrador",StringComparison.OrdinalIgnoreCase))throw new MobileError(403,"forbidden","Solo un administrador puede administrar el personal.");
    }

    /// <summary>
    /// Creates an operator and its employee profile. The operator is saved first because the
    /// profile needs the database-generated op.Id. The two rows are therefore written in two
    /// separate saves.
    /// </summary>
    public async Task<object> CreateRestaurantStaff(MobileUser user, JsonElement input)
    {
        RequireStaffAdmin(user);
        // The password is the only field not trimmed, so surrounding spaces count toward it.
        string name=MobileJson.Text(input,"name",120,false).Trim(),username=MobileJson.Text(input,"username",80,false).Trim(),password=MobileJson.Text(input,"password",128,false),role=MobileJson.Text(input,"role",30,false).Trim(),document=MobileJson.Text(input,"document",40,true).Trim(),phone=MobileJson.Text(input,"phone",30,true).Trim();

        string[] allowedRoles=user.Store.BusinessType=="Servicios" ? ServiceStaffRoles : user.Store.BusinessType=="Veterinaria" ? VeterinaryStaffRoles : RestaurantStaffRoles;
        // Minimum lengths are 2 for the name, 3 for the username and 4 for the password. The role
        // must match an entry of the business type's role list exactly, since array Contains is
        // case-sensitive here.
        if(name.Length<2 || username.Length<3 || password.Length<4 || !allowedRoles.Contains(role))throw new MobileError(422,"invalid_input","Completa nombre, usuario, contraseña y rol válido.");
        string normalized=username.ToUpperInvariant();
        // Uniqueness is tested on the upper-invariant form, so "ana" and "ANA" are treated as the
        // same username.
        if(await db.Operators.AnyAsync(x=>x.NormalizedUsername==normalized))throw new MobileError(409,"username_exists","Ese usuario ya existe.");
        var op=new Operator{TenantId=db.CurrentTenantId,Username=username,NormalizedUsername=normalized};
        op.PasswordHash=passwordHasher.HashPassword(op,password);
        db.Operators.Add(op);await db.SaveChangesAsync();
        db.EmployeeProfiles.Add(new EmployeeProfile{TenantId=db.CurrentTenantId,OperatorId=op.Id,FullName=name,Document=document,Phone=phone,Role=role});
        await db.SaveChangesAsync();
        return new{id=op.Id};
    }

    /// <summary>
    /// Edits an operator's username and profile, and changes the password only when one is sent. A
    /// missing operator or a missing profile each returns its own 404.
    /// </summary>
    public async Task<object> UpdateRestaurantStaff(MobileUser user, JsonElement input)
    {
        RequireStaffAdmin(user);int id=(int)MobileJson.Number(input,"id",1,int.MaxValue);
        var op=await db.Operators.SingleOrDefaultAsync(x=>x.Id==id)??throw new MobileError(404,"user_not_found","El usuario no existe.");
        var profile=await db.EmployeeProfiles.SingleOrDefaultAsync(x=>x.OperatorId==id)??throw new MobileError(404,"profile_not_found","El perfil no existe.");
        string name=MobileJson.Text(input,"name",120,false).Trim(),username=MobileJson.Text(input,"username",80,false).Trim(),role=MobileJson.Text(input,"role",30,false).Trim();
        string[] allowedRoles=user.Store.BusinessType=="Servicios" ? ServiceStaffRoles : user.Store.BusinessType=="Veterinaria" ? VeterinaryStaffRoles : RestaurantStaffRoles;
        if(name.Length<2 || username.Length<3 || !allowedRoles.Contains(role))throw new MobileError(422,"invalid_input","Completa nombre, usuario y rol válido.");
        string normalized=username.ToUpperInvariant();
        // The operator being edited is excluded from the check, so keeping the same username or
        // changing only its case passes.
        if(await db.Operators.AnyAsync(x=>x.Id!=id&&x.NormalizedUsername==normalized))throw new MobileError(409,"username_exists","Ese usuario ya existe.");
        op.Username=username;op.NormalizedUsername=normalized;
        // Document and phone are replaced on every call with whatever the request carries.
        profile.FullName=name;profile.Role=role;profile.Document=MobileJson.Text(input,"document",40,true).Trim();profile.Phone=MobileJson.Text(input,"phone",30,true).Trim();
        string password=MobileJson.Text(input,"password",128,true);
        // An empty password keeps the current hash. A non-empty one shorter than 4 characters is
        // rejected before anything is saved.
        if(password.Length>0){if(password.Length<4)throw new MobileError(422,"invalid_input","La contraseña debe tener mínimo 4 caracteres.");op.PasswordHash=passwordHasher.HashPassword(op,password);}
        await db.SaveChangesAsync();return new{updated=true,id};
    }

    /// <summary>
    /// Turns an employee profile on or off. Only the profile row changes, and operators without a
    /// profile get 404.
    /// </summary>
    public async Task<object> SetRestaurantStaffStatus(MobileUser user, JsonElement input)
    {
        RequireStaffAdmin(user);int id=(int)MobileJson.Number(input,"id",1,int.MaxValue);
        var profile=await db.EmployeeProfiles.SingleOrDefaultAsync(x=>x.OperatorId==id)??throw new MobileError(404,"profile_not_found","El perfil no existe.");
        // Only an explicit JSON false deactivates. A missing field, true, or any other value such
        // as 0 or "false" sets the profile active.
        profile.Active=!input.TryGetProperty("active",out var active) || active.ValueKind!=JsonValueKind.False;
        await db.SaveChangesAsync();return new{id,active=profile.Active};
    }

    /// <summary>
    /// Replaces the whole permission set of an operator with the requested modules that belong to
    /// the store's module list. An empty array removes every permission. The operator id itself is
    /// not looked up first.
    /// </summary>
    public async Task<object> UpdateRestaurantStaffPermissions(MobileUser user, JsonElement input)
    {
        RequireStaffAdmin(user);int id=(int)MobileJson.Number(input,"id",1,int.MaxValue);
        if(!input.TryGetProperty("permissions",out var requested) || requested.ValueKind!=JsonValueKind.Array)throw new MobileError(422,"invalid_input","Indica permisos como un arreglo.");
        // Servicios and Veterinaria share one module list. Every other business type gets the
        // restaurant list, which adds cocina and domicilios and leaves out turnos.
        var allowed=(user.Store.BusinessType=="Servicios"
            ? new[]{"ventas","clientes","inventario","turnos","roles","caja","compras","reportes"}
            : user.Store.BusinessType=="Veterinaria"
            ? new[]{"ventas","clientes","inventario","turnos","roles","caja","compras","reportes"}
            : new[]{"ventas","cocina","domicilios","caja","roles","clientes","inventario","compras","reportes"}).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Null entries and blank strings are dropped, unknown modules are ignored silently, and
        // case-insensitive duplicates keep the first spelling. A number or object entry makes
        // GetString throw.
        var modules=requested.EnumerateArray().Select(x=>x.GetString()?.Trim()).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x!).Where(x=>allowed.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Old rows are deleted and new rows added in the same save that follows, so the old set is
        // replaced as a whole.
        var old=await db.OperatorPermissions.Where(x=>x.OperatorId==id).ToListAsync();db.OperatorPermissions.RemoveRange(old);
        foreach(var module in modules)db.OperatorPermissions.Add(new OperatorPermission{TenantId=db.CurrentTenantId,OperatorId=id,Module=module,Allowed=true});
        await db.SaveChangesAsync();return new{updated=true,id,permissions=modules};
    }

    /// <summary>
    /// Saves the store's sales configuration, creating its row on first use, and then returns the
    /// refreshed view from BusinessConfiguration. It needs the ventas permission and the
    /// Administrador role, compared without regard to case.
    /// </summary>
    public async Task<object> UpdateBusinessConfiguration(MobileUser user, JsonElement input)
    {
        user.Require("ventas");
        if(!string.Equals(user.Employee.Role,"Administrador",StringComparison.OrdinalIgnoreCase))throw new MobileError(403,"forbidden","Solo un administrador puede cambiar la configuración del negocio.");
        // SingleOrDefaultAsync assumes the tenant has at most one settings row. A new row starts
        // untracked with a fresh Version.
        var settings=await db.SaleSettings.SingleOrDefaultAsync() ?? new SaleSettings {TenantId=db.CurrentTenantId,Version=Guid.NewGuid()};
        if(settings.TenantId==Guid.Empty)settings.TenantId=db.CurrentTenantId;
        // The three flags default differently. VAT is on only when vat_enabled is true, while
        // VAT-included and delivery stay on unless their field is explicitly false.
        settings.VatEnabled=input.TryGetProperty("vat_enabled",out var v) && v.ValueKind==JsonValueKind.True;
        settings.VatIncluded=!input.TryGetProperty("vat_included",out var vi) || vi.ValueKind!=JsonValueKind.False;
        // Basis points are hundredths of a percent, so 1900 means 19%. Out-of-range values are
        // clamped to 0..10000, and a field that is missing leaves the stored value as it was.
        if(input.TryGetProperty("vat_basis_points",out var bp)) settings.VatBasisPoints=Math.Clamp(bp.GetInt32(),0,10000);
        if(input.TryGetProperty("tip_default_basis_points",out var tip)) settings.TipDefaultBasisPoints=Math.Clamp(tip.GetInt32(),0,10000);
        settings.DeliveryEnabled=!input.TryGetProperty("delivery_enabled",out var d) || d.ValueKind!=JsonValueKind.False;
        if(input.TryGetProperty("delivery_base_cents",out var fee)) settings.DeliveryBaseCents=Math.Clamp(fee.GetInt64(),0,1_000_000_000);
        // When delivery is on and no zone is active, a "General" zone is created. Its fee is the
        // base value just set, or 350000 when that base is 0.
        if(settings.DeliveryEnabled && !await db.DeliveryZones.AnyAsync(x=>x.Active))
            db.DeliveryZones.Add(new DeliveryZone{TenantId=db.CurrentTenantId,Name="General",FeeCents=settings.DeliveryBaseCents==0?350000:settings.DeliveryBaseCents,Active=true,Version=Guid.NewGuid()});
        settings.Version=Guid.NewGuid();
        // A row loaded from the database is already tracked and is updated in place. Only a newly
        // built settings object needs Add.
        if(db.Entry(settings).State==Microsoft.EntityFrameworkCore.EntityState.Detached)db.SaleSettings.Add(settings);
        await db.SaveChangesAsync();
        return await BusinessConfiguration(user);
    }

    /// <summary>
    /// Records delivered quantities for a preventive order through PreorderFulfillment.Deliver,
    /// passing the request id, the version, the receiver, the actor and whether they are an
    /// administrator. It then reloads the order with its lines, untracked, and returns its
    /// PreorderView.
    /// </summary>
    public async Task<object> PreorderDelivery(MobileUser user,JsonElement input)
    {
        user.Require("ventas");
        int id=(int)MobileJson.Number(input,"order_id",1,int.MaxValue);
        if(!input.TryGetProperty("items",out var items)||items.ValueKind!=JsonValueKind.Array)throw new MobileError(422,"invalid_input","Indica las cantidades entregadas.");
        // Each item needs a line_id of at least 1 and a quantity between 1 and 100000, or the
        // whole request fails.
        var lines=items.EnumerateArray().Select(l=>new SistemaPos.Web.Services.PreorderDeliveryLine((int)MobileJson.Number(l,"line_id",1,int.MaxValue),(int)MobileJson.Number(l,"quantity",1,100000))).ToList();
        await new SistemaPos.Web.Services.PreorderFulfillment(db).Deliver(id,MobileJson.Id(input,"request_id"),MobileJson.Id(input,"version"),lines,MobileJson.Text(input,"receiver",120,false),MobileJson.Text(input,"note",250,true),user.Operator.Username,user.Employee.Role=="Administrador");
        var order=await db.PreventiveOrders.AsNoTracking().Include(o=>o.Lines).SingleAsync(o=>o.Id==id);
        return (await SistemaPos.Web.Services.PreorderView.Build(db,new List<PreventiveOrder>{order},user.Store)).Single();
    }

    /// <summary>
    /// Returns one page of up to 250 credit sales, newest first, along with a match count and the
    /// outstanding total. Filters run in the database. Credit segments are then resolved in memory,
    /// and the week or month filter is applied again on the resolved segments.
    /// </summary>
    public async Task<object> Credits(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas"); const int maxRows=250;
        string? text=query["q"].ToString().Trim(), balance=query["balance"].ToString().Trim(), sort=query["sort"].ToString().Trim(), period=query["due"].ToString().Trim(), customerFilter=query["customer"].ToString().Trim();
        // A negative offset becomes 0, and a missing or non-numeric one also means 0.
        int offset=int.TryParse(query["offset"],out var parsedOffset)?Math.Max(0,parsedOffset):0;
        var source=db.Sales.AsNoTracking().Where(x=>x.Status=="Completada"&&x.CreditStatus!="Anulada");
        // Only all=false, in any case, narrows the list to pending credits. Any other value keeps
        // paid ones as well.
        if(string.Equals(query["all"].ToString(),"false",StringComparison.OrdinalIgnoreCase))source=source.Where(x=>x.CreditStatus=="Pendiente");
        if(text.Length>0)source=source.Where(x=>(x.InvoiceNumber??"").Contains(text)||(x.CustomerName??"").Contains(text));
        if(balance=="positive")source=source.Where(x=>x.CreditBalanceCents>0);else if(balance=="zero")source=source.Where(x=>x.CreditBalanceCents==0);
        if(customerFilter.Length>0 && int.TryParse(customerFilter,out int customerId)) source=source.Where(x=>x.CustomerId==customerId);
        // The week starts on Monday. (DayOfWeek+6)%7 gives the days since Monday: Wednesday gives
        // (3+6)%7=2 and Sunday gives (0+6)%7=6.
        var localNow=SaleCloseBuilder.NowColombia();var today=localNow.Date;var start=today.AddDays(-((int)today.DayOfWeek+6)%7);var end=start.AddDays(7);var monthStart=new DateTime(today.Year,today.Month,1);var monthEnd=monthStart.AddMonths(1);
        // weekCutoff is the week's Sunday only when that Monday falls at least five days before
        // monthStart. Otherwise it stays null, and the week filter below then matches nothing.
        var monthCutoff=monthStart.AddDays(-5);DateTime? weekCutoff=start<=monthCutoff ? start.AddDays(6) : null;
        if(period=="week")source=source.Where(x=>weekCutoff!=null && x.CreditSegment=="sb" && x.CreditCutoffAtUtc<=weekCutoff && x.CreditCutoffAtUtc>=start && x.CreditCutoffAtUtc<end);
        else if(period=="month")source=source.Where(x=>x.CreditSegment=="sm" && x.CreditCutoffAtUtc>=monthStart && x.CreditCutoffAtUtc<monthEnd);
        // These are the cutoffs given to ResolveCreditSegments. The week cutoff is this week's
        // Sunday, set to null when that Sunday is on or before five days before monthStart.
        var monthOldestCutoff=monthStart.AddDays(-5);DateTime? weekCreditCutoff=localNow.Date.AddDays(-((int)localNow.DayOfWeek+6)%7).AddDays(6);
        if(weekCreditCutoff<=monthOldestCutoff)weekCreditCutoff=null;
        // rowsNeeded is one more than the page size. Filling it is the signal to stop reading, and
        // only 250 rows are returned.
        var page=new List<Sale>();int matched=0,offsetPages=0,rowsNeeded=maxRows+1;
        // Rows are read in batches of 250 in a fixed SoldAtUtc-then-Id order so Skip neither
        // repeats nor misses rows. Every kept row raises matched. With offset=300, rows 1 to 300
        // are only counted and rows 301 to 551 fill the page. Once the page is full the loop ends,
        // so count covers only the batches already read.
        for(int pageStart=0;;pageStart+=maxRows){
            var candidates=await source.OrderByDescending(x=>x.SoldAtUtc).ThenByDescending(x=>x.Id).Skip(pageStart).Take(maxRows).ToListAsync();offsetPages++;
            // Rows with segment "cf" are left out before segments are resolved.
            foreach(var sale in SaleCloseBuilder.ResolveCreditSegments(candidates.Where(x=>x.CreditSegment!="cf"),monthOldestCutoff,weekCreditCutoff)){
                if(period=="week" && sale.CreditSegment!="sb")continue;if(period=="month" && sale.CreditSegment!="sm")continue;
                matched++;if(matched<=offset || page.Count==rowsNeeded)continue;page.Add(sale);
            }
            if(candidates.Count<maxRows || page.Count==rowsNeeded)break;
        }
        var samples=page.Take(maxRows).ToList();var ids=samples.Select(x=>x.Id).ToList();
        // The last payment date per sale counts only "Abono" payments. Settlements recorded as
        // "Liquidación" are not included.
        var payments=ids.Count==0?new Dictionary<int,DateTime?>():(await db.CreditPayments.AsNoTracking().Where(x=>ids.Contains(x.SaleId)&&x.Kind=="Abono").GroupBy(x=>x.SaleId).Select(x=>new{x.Key,At=(DateTime?)x.Max(p=>p.PaidAtUtc)}).ToListAsync()).ToDictionary(x=>x.Key,x=>x.At);
        // Up to three product names, in line-id order, are joined for the days field. A sale
        // without lines shows "Venta a crédito" instead.
        var lines=ids.Count==0?new Dictionary<int,string>():(await db.SaleLines.AsNoTracking().Where(x=>ids.Contains(x.SaleId)).OrderBy(x=>x.Id).Select(x=>new{x.SaleId,x.ProductName}).ToListAsync()).GroupBy(x=>x.SaleId).ToDictionary(x=>x.Key,x=>string.Join(", ",x.Select(y=>y.ProductName).Take(3)));
        // The total is summed over the database-filtered query. It therefore includes "cf" rows
        // and ignores the in-memory segment filter.
        var totalBalance=matched==0?0:await source.SumAsync(x=>x.CreditBalanceCents);
        // reached_max turns true after 200 batches, which is 50,000 candidate rows read.
        return new{total_outstanding_cents=totalBalance,count=matched,page_size=maxRows,reached_max=offsetPages>=200,offset,page_size_requested=maxRows,credits=samples.Select(x=>new{
            id=x.Id,invoice=x.InvoiceNumber,customer_id=x.CustomerId,name=string.IsNullOrWhiteSpace(x.CustomerName)?"Cliente sin nombre":x.CustomerName,status=x.CreditStatus,balance_cents=x.CreditBalanceCents,total_cents=x.TotalCents,sold_at=x.SoldAtUtc,
            segment=x.CreditSegment,cutoff_at_utc=x.CreditCutoffAtUtc,due_at=SaleCloseBuilder.CreditDueAt(x.SoldAtUtc,x.CreditCutoffAtUtc,x.CreditSegment),days=lines.TryGetValue(x.Id,out var l)?l:"Venta a crédito",payment=x.PaymentMethod,last_paid_at=payments.GetValueOrDefault(x.Id)
        })};
    }

    /// <summary>
    /// Shows one credit sale with its resolved segment, due date, lines and the full payment
    /// history, oldest first. A missing or non-numeric id makes int.Parse throw instead of
    /// returning a MobileError.
    /// </summary>
    public async Task<object> CreditDetail(MobileUser user, IQueryCollection query)
    {
        user.Require("ventas");int id=(int)int.Parse(query["id"]);
        var sale=await db.Sales.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==id&&x.IsCredit)??throw new MobileError(404,"credit_not_found","Crédito no encontrado.");
        var localNow=SaleCloseBuilder.NowColombia();var today=localNow.Date;var monthStart=new DateTime(today.Year,today.Month,1);var monthCutoff=monthStart.AddDays(-5);
        // Same cutoff rule as in Credits: this week's Sunday, or null when that Sunday is on or
        // before five days before the month start.
        DateTime? weekCutoff=today.AddDays(-((int)today.DayOfWeek+6)%7).AddDays(6);if(weekCutoff<=monthCutoff)weekCutoff=null;
        var segmentSale=SaleCloseBuilder.ResolveCreditSegments(new[]{sale},monthCutoff,weekCutoff).Single();var lines=await db.SaleLines.AsNoTracking().Where(x=>x.SaleId==id).OrderBy(x=>x.Id).Select(x=>new{x.ProductId,x.ProductName,x.Quantity,x.UnitPriceCents,x.CostCents,x.CostTotalCents,x.DiscountCents,x.SurchargeCents,x.TaxRate,x.TaxAmountCents,x.TotalCents,x.Variant,x.LineGift,x.GiftDonor,x.GiftRecipient,x.GiftRecordsCsv}).ToListAsync();
        var payments=await db.CreditPayments.AsNoTracking().Where(x=>x.SaleId==id).OrderBy(x=>x.PaidAtUtc).Select(x=>new{x.AmountCents,x.Method,x.Kind,x.Note,x.Actor,x.PaidAtUtc}).ToListAsync();
        return new{sale=new{segmentSale.Id,segmentSale.InvoiceNumber,segmentSale.CustomerId,segmentSale.CustomerName,segmentSale.SubtotalCents,segmentSale.DiscountCents,segmentSale.TaxCents,segmentSale.TotalCents,segmentSale.SoldAtUtc,segment=segmentSale.CreditSegment,cutoff_at_utc=segmentSale.CreditCutoffAtUtc,due_at=SaleCloseBuilder.CreditDueAt(segmentSale.SoldAtUtc,segmentSale.CreditCutoffAtUtc,segmentSale.CreditSegment),segmentSale.PaymentMethod,segmentSale.CreditStatus,segmentSale.CreditBalanceCents,segmentSale.ReceivedCents,segmentSale.ChangeCents,segmentSale.TipCents},lines,payments};
    }
    // Registra abonos desde el celular.

    public async Task<object> CreditPayment(MobileUser user, JsonElement input)
    {
        // Applies a payment to an open credit sale. The amount must be 1 to 100 billion cents and
        // at most the balance. For a balance of 100000, paying 40000 leaves 60000 Pendiente as an
        // Abono, and a later 60000 closes it as Pagada with kind Liquidación.
        user.Require("ventas");int saleId=checked((int)MobileJson.Number(input,"sale_id",1,int.MaxValue));
        var sale=await db.Sales.SingleOrDefaultAsync(x=>x.Id==saleId&&x.IsCredit)??throw new MobileError(404,"credit_not_found","Crédito no encontrado.");
        long amount=MobileJson.Number(input,"amount_cents",1,100_000_000_000);if(sale.CreditStatus is "Anulada" or "Pagada" || amount>sale.CreditBalanceCents)throw new MobileError(422,"credit_invalid","El abono supera el saldo pendiente o el crédito ya está cerrado.");
        // Balance and received amount move by the same amount. The status is derived from the new
        // balance, and Version is refreshed on every payment.
        sale.CreditBalanceCents-=amount;sale.ReceivedCents+=amount;sale.CreditStatus=sale.CreditBalanceCents==0?"Pagada":"Pendiente";sale.Version=Guid.NewGuid();
        db.CreditPayments.Add(new CreditPayment{TenantId=db.CurrentTenantId,SaleId=sale.Id,AmountCents=amount,Method=MobileJson.Text(input,"method",60,false),Kind=sale.CreditBalanceCents==0?"Liquidación":"Abono",Note=MobileJson.Text(input,"note",250,false),Actor=user.Operator.Username});
        await db.SaveChangesAsync();return new{sale.Id,remaining_cents=sale.CreditBalanceCents,status=sale.CreditStatus};
    }
}
