/*
 * Lists purchase orders filtered by query-string values, shows the total pending and overdue
 * amounts, and returns one sorted page of orders. Filters build up a single query. The two totals
 * are summed from it before receipts are included and the page is taken, so they cover every
 * matching order and not just the rows shown. TableState reads the sort from the request and
 * applies paging.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using System.Linq.Expressions;

namespace SistemaPos.Web.Pages.PagosProveedores;

public class IndexModel(PosDbContext db) : PageModel
{
    [BindProperty(SupportsGet=true)] public string? Search {get;set;}
    [BindProperty(SupportsGet=true)] public string? Status {get;set;}
    [BindProperty(SupportsGet=true)] public int? SupplierId {get;set;}
    [BindProperty(SupportsGet=true)] public DateTime? DateFrom {get;set;}
    [BindProperty(SupportsGet=true)] public DateTime? DateTo {get;set;}
    public List<Supplier> Suppliers {get;set;}=[];
    public List<PurchaseOrder> Orders {get;set;}=[];
    public TableState Table {get;set;}=null!; public long PendingCents{get;set;} public long OverdueCents{get;set;}
    /// <summary>
    /// Today is read once, so the overdue filter and the overdue total compare against the same
    /// date.
    /// </summary>
    public async Task OnGetAsync(){Table=new(Request,"id",new[]{"id","supplier","total","received","paid","balance","due"},true);var today=PurchasingService.Today;var query=db.PurchaseOrders.AsNoTracking();
        Suppliers=await db.Suppliers.AsNoTracking().OrderBy(x=>x.Name).ToListAsync();
        query=SupplierOrderFilters.Apply(query,SupplierId,DateFrom,DateTo,ModelState);
        // Matches a case-insensitive part of the supplier name, or the exact order id as text (for
        // example "42").
        if(!string.IsNullOrWhiteSpace(Search)){var term=Search.Trim().ToUpper();query=query.Where(x=>x.SupplierName.ToUpper().Contains(term)||x.Id.ToString()==term);}
        if(Status=="pending")query=query.Where(x=>x.ReceivedCents>x.PaidCents);
        if(Status=="paid")query=query.Where(x=>x.TotalCents==x.PaidCents);
        if(Status=="unpaid")query=query.Where(x=>x.TotalCents>x.PaidCents);
        if(Status=="partial")query=query.Where(x=>x.PaidCents>0&&x.PaidCents<x.TotalCents);
        if(Status=="waiting")query=query.Where(x=>x.ReceivedCents==0);
        // An order counts as overdue if any of its receipts has an unpaid balance and a due date
        // before today.
        if(Status=="overdue")query=query.Where(x=>x.Receipts.Any(r=>r.PaidCents<r.TotalCents&&r.DueDate<today));
        // The cast to long? makes an empty result sum to null, which then becomes 0. For example,
        // received 50000 and paid 20000 adds 30000 pending cents.
        PendingCents=await query.SumAsync(x=>(long?)(x.ReceivedCents-x.PaidCents))??0;
        OverdueCents=await query.SelectMany(x=>x.Receipts).Where(x=>x.PaidCents<x.TotalCents&&x.DueDate<today).SumAsync(x=>(long?)(x.TotalCents-x.PaidCents))??0;
        query=query.Include(x=>x.Receipts);
        var ordered=Table.Sort switch{"supplier"=>Table.Order(query,x=>x.SupplierName),
        "total"=>Table.Order(query,x=>x.TotalCents),"received"=>Table.Order(query,x=>x.ReceivedCents),
        "paid"=>Table.Order(query,x=>x.PaidCents),"balance"=>Table.Order(query,x=>x.ReceivedCents-x.PaidCents),
        "due"=>Table.Order(query,x=>x.Receipts.Where(r=>r.PaidCents<r.TotalCents).Min(r=>(DateTime?)r.DueDate)),
        _=>Table.Order(query,x=>x.Id)};
        // Adding ThenBy on Id breaks ties, so rows with equal keys keep the same order from one
        // page to the next.
        Orders=await Table.LoadAsync(query,ordered.ThenBy(x=>x.Id));}
}
