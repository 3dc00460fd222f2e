/*
 * Razor page model that lets an administrator choose which modules each operator may access. GET
 * builds the user list, each user's stored module set and the currently selected operator. POST
 * replaces that operator's permission rows with the submitted modules. Both handlers first verify
 * that the signed-in user has an active Administrador profile. Operators whose role is Cajero
 * never keep the modules in CashierRestrictedModules, either when saved or when shown.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Pages.Usuarios;

public sealed class PermisosModel : PageModel
{
    /// <summary>
    /// The module keys are the only values accepted on save, and each label is the text shown for
    /// its key.
    /// </summary>
    public static readonly (string ModuleKey, string Label)[] Modules =
    [
        ("ventas", "Ventas"),
        ("productos", "Productos y categorías"),
        ("inventario", "Inventario"),
        ("cocina", "Cocina"),
        ("clientes", "Clientes"),
        ("garantias", "Garantías"),
        ("compras", "Compras y proveedores"),
        ("creditos", "Créditos de clientes"),
        ("turnos", "Turnos y caja"),
        ("gastos", "Gastos"),
        ("nomina", "Nómina"),
        ("reportes", "Reportes"),
        ("configuracion", "Configuración")
    ];

    /// <summary>
    /// When saving, these keys are removed case-insensitively, because ExceptWith uses the selected
    /// set's OrdinalIgnoreCase comparer.
    /// </summary>
    public static readonly HashSet<string> CashierRestrictedModules = ["nomina", "reportes", "configuracion"];

    private readonly PosDbContext _db;

    public PermisosModel(PosDbContext db)
    {
        _db = db;
        Users = [];
        SelectedModules = [];
    }

    public List<UserRow> Users { get; private set; }

    [BindProperty]
    public int OperatorId { get; set; }

    [BindProperty]
    public List<string> SelectedModules { get; set; }

    public bool SelectedUserIsCashier { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await IsAdminAsync()) return Forbid();
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!await IsAdminAsync()) return Forbid();

        // Unknown keys are dropped, and case-only duplicates collapse to the first one, so posting
        // "ventas" and "VENTAS" keeps a single "ventas".
        var allowedKeys = Modules.Select(x => x.ModuleKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = SelectedModules.Where(allowedKeys.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no profile, the role becomes an empty string, so no cashier restriction is applied.
        var role = await _db.EmployeeProfiles.AsNoTracking()
            .Where(x => x.OperatorId == OperatorId)
            .Select(x => x.Role)
            .FirstOrDefaultAsync()
            ?? "";
        if (string.Equals(role, "Cajero", StringComparison.OrdinalIgnoreCase)) selected.ExceptWith(CashierRestrictedModules);
        var current = await _db.OperatorPermissions.Where(x => x.OperatorId == OperatorId).ToListAsync();
        // Every existing row is replaced by one row per selected module in a single SaveChanges
        // call, so an empty selection clears all access.
        _db.OperatorPermissions.RemoveRange(current);
        _db.OperatorPermissions.AddRange(selected.Select(module => new OperatorPermission
        {
            TenantId = _db.CurrentTenantId,
            OperatorId = OperatorId,
            Module = module,
            Allowed = true
        }));

        await _db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Permisos actualizados correctamente.";
        // The user query value makes the next GET reselect the same operator.
        return RedirectToPage(new { user = OperatorId });
    }

    private async Task LoadAsync()
    {
        // A second profile for the same operator makes ToDictionaryAsync throw on the duplicate
        // key.
        var profiles = await _db.EmployeeProfiles.AsNoTracking().ToDictionaryAsync(x => x.OperatorId);
        var permissions = await _db.OperatorPermissions.AsNoTracking()
            .GroupBy(x => x.OperatorId)
            .ToDictionaryAsync(x => x.Key, x => x.Select(p => p.Module).ToHashSet());
        var operators = await _db.Operators.AsNoTracking().OrderBy(x => x.Username).ToListAsync();
        Users = operators.Select(x => new UserRow(
            x.Id,
            profiles.TryGetValue(x.Id, out var profile) ? profile.FullName : x.Username,
            x.Username,
            (permissions.GetValueOrDefault(x.Id) ?? [])
        )).ToList();

        // Without a valid user query the first operator is selected, and with no operators
        // OperatorId stays 0.
        if (int.TryParse(Request.Query["user"], out var selectedId))
        {
            OperatorId = selectedId;
        }
        else if (Users.Count > 0)
        {
            OperatorId = Users[0].Id;
        }

        // Unlike the role check on save, this flag counts only an active Cajero profile.
        SelectedUserIsCashier = await _db.EmployeeProfiles.AsNoTracking().AnyAsync(x => x.OperatorId == OperatorId && x.Active && x.Role == "Cajero");

        // An operator missing from Users yields an empty selection.
        SelectedModules = Users.FirstOrDefault(x => x.Id == OperatorId)?.Modules
            .Where(x => !SelectedUserIsCashier || !CashierRestrictedModules.Contains(x))
            .ToList() ?? [];
    }

    private async Task<bool> IsAdminAsync()
    {
        var name = User.Identity?.Name;
        if (string.IsNullOrWhiteSpace(name)) return false;
        // SingleOrDefaultAsync throws if two operators share the username.
        var op = await _db.Operators.SingleOrDefaultAsync(x => x.Username == name);
        return op is not null && await _db.EmployeeProfiles.AnyAsync(x => x.OperatorId == op.Id && x.Active && x.Role == "Administrador");
    }

    public sealed record UserRow(int Id, string Name, string Username, HashSet<string> Modules);
}
