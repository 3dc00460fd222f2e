/*
 * Runs DetalleModel's handlers unchanged under its own route, where customer-sourced cases are
 * displayed.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using SistemaPos.Web.Data;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Garantias;

public class GestionModel : DetalleModel
{
    public GestionModel(PosDbContext db, WarrantyService warranties) : base(db, warranties) { }
}
