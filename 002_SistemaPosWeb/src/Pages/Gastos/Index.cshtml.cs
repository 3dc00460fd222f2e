/*
 * Records expenses and lists at most 100 of them, filtered by date range and category and ordered
 * by a chosen column. Filter and sort values bind on GET and POST alike, so LoadAsync rebuilds the
 * same view when a post fails validation. A valid post saves the expense in cents under the
 * signed-in operator and redirects back with a toast.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Gastos;

public class IndexModel : PageModel
{
    private readonly PosDbContext _db;

    public IndexModel(PosDbContext db)
    {
        _db = db;
        Expenses = [];
        Categories = [];
        Sort = "date";
        Desc = true;
        CategoryFilter = "";
        Input = new ExpenseInput();
    }

    public List<Expense> Expenses { get; private set; }

    public List<ExpenseCategory> Categories { get; private set; }

    [BindProperty(SupportsGet = true)] public string Sort { get; set; }
    [BindProperty(SupportsGet = true)] public bool Desc { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? DateFrom { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? DateTo { get; set; }
    [BindProperty(SupportsGet = true)] public string CategoryFilter { get; set; }

    [BindProperty]
    public ExpenseInput Input { get; set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        Input.Description = (Input.Description ?? "").Trim();
        Input.Category = (Input.Category ?? "").Trim();
        Input.Reference = (Input.Reference ?? "").Trim();

        // Only active categories are accepted, so a category name that is typed in or left on an
        // old form is rejected once that category is deactivated.
        var categoryExists = await _db.ExpenseCategories.AnyAsync(x => x.Name == Input.Category && x.Active);
        if (!categoryExists)
        {
            ModelState.AddModelError("Input.Category", "Selecciona una categoría activa.");
        }
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }
        // The operator is looked up by identity name only after validation passes. If no operator
        // row matches, the request gets a 401 and nothing is saved.
        var operatorUser = await _db.Operators.SingleOrDefaultAsync(x => x.Username == (User.Identity!.Name ?? ""));
        if (operatorUser is null) return Unauthorized();
        // Math.Round by default rounds halves to even. So 12.345 becomes 1234.5 and is stored as
        // 1234 cents, while 12.355 becomes 1236.
        _db.Expenses.Add(new Expense
        {
            TenantId = _db.CurrentTenantId,
            OperatorId = operatorUser.Id,
            OperatorName = operatorUser.Username,
            Category = Input.Category,
            Description = Input.Description,
            AmountCents = (long)Math.Round(Input.Amount * 100m),
            PaymentMethod = Input.PaymentMethod,
            Reference = Input.Reference
        });
        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Gasto registrado correctamente.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        var query = _db.Expenses.AsNoTracking();
        if (DateFrom.HasValue) query = query.Where(x => x.CreatedUtc >= DateFrom.Value.Date);
        // The upper bound is the next midnight, exclusive, so a DateTo of 15:30 still includes an
        // expense at 23:59 that day. DateFrom likewise drops its time part.
        if (DateTo.HasValue) query = query.Where(x => x.CreatedUtc < DateTo.Value.Date.AddDays(1));
        if (!string.IsNullOrWhiteSpace(CategoryFilter)) query = query.Where(x => x.Category == CategoryFilter);
        // Sort is matched case-insensitively. Null or any unknown key falls back to CreatedUtc,
        // and Desc applies to whichever column is picked.
        query = (Sort ?? "").ToLowerInvariant() switch
        {
            "category" => Desc ? query.OrderByDescending(x => x.Category) : query.OrderBy(x => x.Category),
            "description" => Desc ? query.OrderByDescending(x => x.Description) : query.OrderBy(x => x.Description),
            "payment" => Desc ? query.OrderByDescending(x => x.PaymentMethod) : query.OrderBy(x => x.PaymentMethod),
            "operator" => Desc ? query.OrderByDescending(x => x.OperatorName) : query.OrderBy(x => x.OperatorName),
            "amount" => Desc ? query.OrderByDescending(x => x.AmountCents) : query.OrderBy(x => x.AmountCents),
            _ => Desc ? query.OrderByDescending(x => x.CreatedUtc) : query.OrderBy(x => x.CreatedUtc)
        };
        // The cap runs after ordering, so it keeps the first 100 rows in the chosen order.
        Expenses = await query.Take(100).ToListAsync();
        Categories = await _db.ExpenseCategories.AsNoTracking().Where(x => x.Active).OrderBy(x => x.Name).ToListAsync();
    }

    public sealed class ExpenseInput
    {
        [Required]
        [StringLength(60)]
        public string Category { get; set; } = "General";

        [Required]
        [StringLength(250)]
        public string Description { get; set; } = "";

        /// <summary>
        /// The range is inclusive, so zero and negative amounts fail validation.
        /// </summary>
        [Range(0.01, 100000000)]
        public decimal Amount { get; set; }

        [Required]
        public string PaymentMethod { get; set; } = "Efectivo";

        [StringLength(100)]
        public string Reference { get; set; }
    }
}
