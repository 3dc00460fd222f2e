/*
 * Stops authenticated users in the "Cajero" role from reaching certain module paths, writing a 403
 * with a message instead of calling the rest of the pipeline. All other requests pass through
 * unchanged.
 */
namespace SistemaPos.Web.Security
{
    public sealed class RoleAccessMiddleware
    {
        private readonly RequestDelegate _next;
        public RoleAccessMiddleware(RequestDelegate next) => _next = next;

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.User.Identity?.IsAuthenticated == true && context.User.IsInRole("Cajero"))
            {
                // StartsWithSegments matches whole path segments, so "/Reportes/Ventas" is blocked
                // but "/ReportesX" is not.
                var blocked = context.Request.Path.StartsWithSegments("/Nomina")
                           || context.Request.Path.StartsWithSegments("/Configuracion")
                           || context.Request.Path.StartsWithSegments("/Reportes")
                           || context.Request.Path.StartsWithSegments("/Usuarios/Permisos");

                if (blocked)
                {
                    context.Response.StatusCode = 403;
                    await context.Response.WriteAsync("No tienes permisos para acceder a este módulo.");
                    return;
                }
            }
            // Reached by anonymous users, other roles and allowed paths.
            await _next(context);
        }
    }
}
