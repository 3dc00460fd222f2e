/*
 * Empty page model that declares no handlers, properties or dependencies.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SistemaPos.Web.Pages.Domicilios;

public sealed class ZonasModel : PageModel
{
}
