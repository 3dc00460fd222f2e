/*
 * Keeps each tenant's alert settings in a JSON file on disk and turns them into notifications on
 * demand. GET loads the file into Input, falling back to defaults. The plain POST saves Input and
 * redirects back. The review POST also saves first, then finds the signed-in operator and queues
 * at most one low-stock and one no-sales notification, committing them with one SaveChanges.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Configuracion;

[Authorize(Roles = "Administrador")]
public sealed class AlertasModel : PageModel
{
    private readonly PosDbContext db;
    private readonly IWebHostEnvironment env;
    private readonly Tenancy.TenantContext tenant;
    public AlertasModel(PosDbContext db, IWebHostEnvironment env, Tenancy.TenantContext tenant) { this.db = db; this.env = env; this.tenant = tenant; }
    [BindProperty] public AlertInput Input { get; set; } = new();
    /// <summary>
    /// Each tenant gets one file, named by its Id in "N" format (32 hex digits, no hyphens).
    /// </summary>
    private string PathFile => System.IO.Path.Combine(env.ContentRootPath, "App_Data", "ai-alerts", $"{tenant.Id:N}.json");
    public async Task OnGetAsync() => Input = await ReadAsync();
    public async Task<IActionResult> OnPostAsync()
    {
        await WriteAsync(Input);
        TempData["ToastSuccess"] = "Configuración de alertas guardada.";
        return RedirectToPage();
    }
    public async Task<IActionResult> OnPostReviewAsync()
    {
        await WriteAsync(Input);
        var username = User.Identity?.Name;
        // If no operator has this username, the result is null and the method redirects without
        // adding notifications. The settings were already written by then.
        var operatorId = await db.Operators.Where(x => x.Username == username).Select(x => (int?)x.Id).SingleOrDefaultAsync();
        if (!operatorId.HasValue) return RedirectToPage();
        var today = DeliveryService.LocalToday;
        // Today's local date becomes a half-open UTC range [start, end), so a sale at exactly next
        // midnight counts toward tomorrow.
        var start = DeliveryService.ToUtc(today);
        var end = DeliveryService.ToUtc(today.AddDays(1));
        if (Input.InventoryEnabled)
        {
            // The comparison is inclusive: with the default threshold of 5, Stock 5 counts and
            // Stock 6 does not.
            var low = await db.Products.CountAsync(x => x.Active && x.TrackStock && x.Stock <= Input.LowStockThreshold);
            if (low > 0) db.SystemNotifications.Add(new SystemNotification { TenantId = tenant.Id, OperatorId = operatorId.Value, Type = "IA", Title = "Inventario bajo", Message = $"Hay {low} productos con existencias iguales o inferiores al umbral configurado.", Link = "/Inventario" });
        }
        if (Input.SalesEnabled)
        {
            // Sales with any returned amount, or with credit status "Anulada", are not counted.
            var sales = await db.Sales.CountAsync(x => x.CreatedUtc >= start && x.CreatedUtc < end && x.ReturnedCents == 0 && x.CreditStatus != "Anulada");
            if (sales == 0) db.SystemNotifications.Add(new SystemNotification { TenantId = tenant.Id, OperatorId = operatorId.Value, Type = "IA", Title = "Sin ventas hoy", Message = "No se han registrado ventas durante el día actual.", Link = "/Ventas" });
        }
        await db.SaveChangesAsync();
        TempData["ToastSuccess"] = "Revisión completada. Las alertas aparecen en tus notificaciones.";
        return RedirectToPage();
    }
    private async Task<AlertInput> ReadAsync()
    {
        if (!System.IO.File.Exists(PathFile)) return new AlertInput();
        // Malformed JSON is caught, and a literal null deserializes to null. Both give defaults,
        // so a bad file never breaks the page.
        try { var json = await System.IO.File.ReadAllTextAsync(PathFile); return JsonSerializer.Deserialize<AlertInput>(json) ?? new AlertInput(); }
        catch { return new AlertInput(); }
    }
    private async Task WriteAsync(AlertInput value)
    {
        // This creates the folder on the first save. The write that follows replaces the whole
        // file.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathFile)!);
        await System.IO.File.WriteAllTextAsync(PathFile, JsonSerializer.Serialize(value));
    }
    public sealed class AlertInput
    {
        public bool Enabled { get; set; } = true;
        public int FrequencyMinutes { get; set; } = 60;
        public int LowStockThreshold { get; set; } = 5;
        public int SalesDropPercent { get; set; } = 30;
        public int ExpenseIncreasePercent { get; set; } = 25;
        public bool InventoryEnabled { get; set; } = true;
        public bool SalesEnabled { get; set; } = true;
        public bool ExpensesEnabled { get; set; } = true;
        public bool CreditsEnabled { get; set; } = true;
    }
}
