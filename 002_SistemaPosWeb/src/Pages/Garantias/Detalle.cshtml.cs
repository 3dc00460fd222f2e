/*
 * Shows one warranty case with its invoice id and its sortable inventory movements, and posts a
 * chosen resolution to WarrantyService.ResolveAsync. Actions derives the allowed choices from the
 * case's source, state, inventory state and validation state, and the GET preselects the first of
 * them. Every render path calls LoadAsync first, because Warranty, InvoiceId, Table and Movements
 * are filled only there and Actions reads Warranty. When a resolution returns an invoice id the
 * user goes to the Factura page; otherwise the same case is shown again. Service or database
 * errors are shown on the page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
using System.ComponentModel.DataAnnotations;

namespace SistemaPos.Web.Pages.Garantias;

public class DetalleModel : PageModel
{
    private readonly PosDbContext _db;
    private readonly WarrantyService _warranties;

    public DetalleModel(
        PosDbContext db,
        WarrantyService warranties)
    {
        _db = db;
        _warranties = warranties;
        Input = new ResolutionInput();
        Movements = new List<InventoryMovement>();
    }

    [BindProperty]
    public ResolutionInput Input { get; set; }

    public WarrantyCase Warranty { get; set; } = null!;
    public List<InventoryMovement> Movements { get; set; }
    public TableState Table { get; set; } = null!;
    public int? InvoiceId { get; set; }
    /// <summary>
    /// Keys are action codes and values are labels. Cases whose Source is not "Cliente" offer
    /// Reponer and Cerrar only while Pendiente. Customer cases offer nothing unless the item is
    /// still "En garantía". For those, the validation state adds its choices and Devolver is always
    /// appended, so a Rechazada case yields Descartar and Devolver.
    /// </summary>
    public List<KeyValuePair<string, string>> Actions
    {
        get
        {
            if (Warranty.Source != "Cliente")
                return Warranty.State == "Pendiente"
                    ? [new("Reponer", "Recibir reposición del proveedor"), new("Cerrar", "Cerrar sin reposición")]
                    : [];
            if (Warranty.InventoryState != "En garantía") return [];
            var actions = new List<KeyValuePair<string, string>>();
            if (Warranty.ValidationState == "Pendiente")
            {
                actions.Add(new("Validar", "Validar y aprobar el artículo"));
                actions.Add(new("Rechazar", "Rechazar el artículo"));
            }
            if (Warranty.ValidationState == "Aprobada")
            {
                actions.Add(new("Reintegrar", "Ingresar el artículo validado al inventario de ventas"));
                // Reponer is offered only once: not after a replacement was delivered and not when
                // the case is already Repuesta.
                if (!Warranty.ReplacementDelivered && Warranty.State != "Repuesta")
                    actions.Add(new("Reponer", "Entregar reemplazo y emitir factura de garantía"));
            }
            if (Warranty.ValidationState == "Rechazada")
                actions.Add(new("Descartar", "Dar de baja del inventario de garantías"));
            actions.Add(new("Devolver", "Devolver el artículo al cliente, sin ingresarlo a ventas"));
            return actions;
        }
    }

    private async Task<bool> LoadAsync(Guid id)
    {
        var item = await _db.WarrantyCases.AsNoTracking()
            .Include(x => x.Product)
            .SingleOrDefaultAsync(x => x.Id == id);
        if (item is null) return false;
        Warranty = item;
        // Projecting to int? makes a case without an invoice give null instead of 0.
        // SingleOrDefaultAsync throws if a case has more than one invoice.
        InvoiceId = await _db.WarrantyInvoices.AsNoTracking()
            .Where(x => x.WarrantyCaseId == id)
            .Select(x => (int?)x.Id)
            .SingleOrDefaultAsync();
        Table = new TableState(Request, "date", ["date", "kind", "quantity", "balance", "note", "actor",
            "warrantyquantity", "warrantybalance"], true);
        var query = _db.InventoryMovements.AsNoTracking()
            .Where(x => x.WarrantyCaseId == id);
        // Unknown or missing sort keys fall back to creation time.
        var ordered = Table.Sort switch
        {
            "kind" => Table.Order(query, x => x.Kind),
            "quantity" => Table.Order(query, x => x.QuantityDelta),
            "balance" => Table.Order(query, x => x.StockAfter),
            "warrantyquantity" => Table.Order(query, x => x.WarrantyQuantityDelta),
            "warrantybalance" => Table.Order(query, x => x.WarrantyStockAfter),
            "note" => Table.Order(query, x => x.Note),
            "actor" => Table.Order(query, x => x.Actor),
            _ => Table.Order(query, x => x.CreatedUtc)
        };
        // Id as a tiebreaker keeps rows with equal sort values in a stable order across pages.
        Movements = await Table.LoadAsync(query, ordered.ThenBy(x => x.Id));
        return true;
    }

    public async Task<IActionResult> OnGetAsync(Guid id)
    {
        if (!await LoadAsync(id)) return NotFound();
        // GestionModel inherits this handler. Customer cases opened from another path are
        // redirected to Gestion, while a request already under /Garantias/Gestion renders. Without
        // the path check the redirect would repeat.
        if (Warranty.Source == "Cliente" && !Request.Path.StartsWithSegments("/Garantias/Gestion"))
            return RedirectToPage("Gestion", new { id });
        // The version read now is posted back and handed to ResolveAsync together with the action.
        Input.Version = Warranty.Version;
        // With no available actions the default pair has a null Key, so Action becomes an empty
        // string.
        Input.Action = Actions.FirstOrDefault().Key ?? "";
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(Guid id)
    {
        if (!ModelState.IsValid)
        {
            // A case deleted between requests yields 404 instead of a page with a null Warranty.
            if (!await LoadAsync(id)) return NotFound();
            return Page();
        }
        try
        {
            var invoice = await _warranties.ResolveAsync(
                id,
                Input.Version,
                Input.RequestId,
                Input.Action,
                Input.Note,
                User.Identity?.Name ?? "Sistema");
            if (invoice is not null)
            {
                TempData["ToastSuccess"] = "Reemplazo entregado. Inventario descontado y factura de garantía emitida.";
                return RedirectToPage("Factura", new { id = invoice });
            }
            TempData["ToastSuccess"] = "Garantía actualizada y movimiento registrado.";
            return RedirectToPage(new { id });
        }
        catch (InventoryException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
        }
        catch (DbUpdateException)
        {
            ModelState.AddModelError(string.Empty, "El inventario o la garantía cambiaron. Revisa los movimientos antes de repetir la operación.");
        }
        if (!await LoadAsync(id)) return NotFound();
        return Page();
    }

    public sealed class ResolutionInput
    {
        public Guid RequestId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Has no default value. OnGetAsync copies the case's Version into it so the form can post
        /// it back.
        /// </summary>
        public Guid Version { get; set; }

        [Required]
        public string Action { get; set; } = "Reponer";

        [Required(ErrorMessage = "Ingresa el detalle de la resolución."), StringLength(250)]
        public string Note { get; set; } = "";
    }
}
