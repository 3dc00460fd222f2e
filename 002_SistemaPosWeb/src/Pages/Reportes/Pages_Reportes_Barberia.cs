/*
 * Renders a barbershop report for a date range: a GET filter form with start and end dates, four
 * summary metric cards, and six tables covering services, commissions, professionals, chairs,
 * drinks and daily earnings per barber. Every figure comes from the BarberiaModel exposed through
 * Model, which is read from the page context's ViewData; this code only formats and writes those
 * values in document order. Money arrives as whole cents in long values and is printed through one
 * local formatter. The form is built through a tag-helper execution context, which must be begun,
 * given its helpers and attributes, run, written and then ended, in that order.
 */
#pragma warning disable 1591

namespace SistemaPos.Web.Pages.Reportes
{
    #line default
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
using System.Globalization;

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using Microsoft.AspNetCore.Html;
    /// <summary>
    /// The page answers at the /Reportes/Barberia route, and the identifier ties this class to its
    /// Razor source path.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/Reportes/Barberia")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Reportes/Barberia.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Reportes_Barberia : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Shared by every render because it never changes. Its value is also copied into
        /// FormTagHelper.Method, so the form submits with GET and the inputs named desde and hasta
        /// travel in the query string.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", (object)"get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Passed through untouched as a plain HTML attribute rather than bound to a tag-helper
        /// property, so both CSS classes reach the rendered form as written.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("report-filters barber-report-filters"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Holds the context for the tag-helper element being rendered. Begin replaces it and End
        /// restores the previous one, so it is only valid between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        /// <summary>
        /// Backing field for the lazily built scope manager below; null until the first access.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use and wired to the page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope, so the form's body can be written into a separate buffer
        /// instead of straight into the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// One runner per page instance; it runs the registered tag helpers of a context in order.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page body top to bottom. Literal markup, encoded values and the form's
        /// tag-helper output are interleaved in exactly the order they must appear in the HTML.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 3 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
 // Sets the title that a layout can read, then defines the money formatter used by every currency
 // cell. It divides cents by 100m, so the division stays in decimal and loses no cents, and then
 // formats as es-CO currency with zero decimals. For example, 150000 cents becomes 1500m and
 // prints as a peso amount with no fraction; any leftover cents are rounded away in the display
 // only.
 ViewData["Title"] = "Reportes de barbería"; Func<long, string> money = (long x) => (x / 100m).ToString("C0", CultureInfo.GetCultureInfo("es-CO"));

#line default
#line hidden
#nullable disable
            // Static page heading, written before the filter form.
            WriteLiteral("\n<div class=\"page-heading\"><div><span class=\"eyebrow\">ANÁLISIS · BARBERÍA</span><h1>Reportes de barbería</h1><p>Servicios, profesionales, puestos, citas y bebidas del período seleccionado.</p></div></div>\n");
            // Starts the form element. The lambda is its body, writing the two date inputs and the
            // submit button. It runs only when the content is requested, either by a helper or by
            // SetOutputContentAsync below.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ed83ee6d5e5d071d7d40bea30a425311640a000cbab023b6ad8e7419bfca44e15085", async() => {
                WriteLiteral("<label>Desde<input type=\"date\" name=\"desde\"");
                BeginWriteAttribute("value", " value=\"", 571, "\"", 614, 1);
#nullable restore
#line 13 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
// An HTML date input only accepts a value in yyyy-MM-dd form and shows an empty field otherwise,
// so Model.Start is formatted that way to pre-fill the current start of the period.
WriteAttributeValue("", 579, Model.Start.ToString("yyyy-MM-dd"), 579, 35, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /></label><label>Hasta<input type=\"date\" name=\"hasta\"");
                BeginWriteAttribute("value", " value=\"", 669, "\"", 710, 1);
#nullable restore
#line 13 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
// The same ISO format for Model.End, so submitting the form unchanged sends back the period that
// was just shown.
WriteAttributeValue("", 677, Model.End.ToString("yyyy-MM-dd"), 677, 33, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /></label><button class=\"button\" type=\"submit\">Actualizar</button>");
            }
            );
            // Both helpers must be created and added to the context before RunAsync, because the
            // runner only processes helpers already registered.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // Lets content queued for the end of the form, such as hidden inputs, be emitted
            // before the closing tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // With Method set to get, FormTagHelper by default does not add an antiforgery token,
            // since GET submissions are not validated for one.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // Added as output-only markup, so no helper property receives the class value.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // Runs the helpers in the order they were added. If none of them replaced the content,
            // the body lambda is executed to supply the inner markup before the complete form
            // element is written.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope opened by Begin and restores the outer context. Skipping it would
            // leave later tag-helper elements nested inside this one.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Opens the row of metric cards. The first card shows the services total in currency,
            // with the service unit count underneath.
            WriteLiteral("\n<div class=\"report-metrics barber-report-metrics\"><div class=\"report-metric\"><span>Ventas de servicios</span><strong>");
#nullable restore
#line 16 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                     Write(money(Model.TotalServicesCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong><small>");
#nullable restore
#line 16 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                           // Counts units by summing the Quantity of each
                                                                                           // service row rather than reading a separate total.
                                                                                           // An empty list gives 0, and an int overflow in
                                                                                           // Enumerable.Sum throws OverflowException instead of
                                                                                           // wrapping around.
                                                                                           Write(Model.Services.Sum(x => x.Quantity));

#line default
#line hidden
#nullable disable
            WriteLiteral(" servicios</small></div><div class=\"report-metric\"><span>Bebidas vendidas</span><strong>");
#nullable restore
#line 16 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                                       // The drinks total uses the same cent-to-peso
                                                                                                                                       // formatter as the services total.
                                                                                                                                       Write(money(Model.TotalDrinksCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong><small>");
#nullable restore
#line 16 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                                                                  // Drink units are summed from the Drinks rows in the
                                                                                                                                                                  // same way, giving 0 when no drinks were sold.
                                                                                                                                                                  Write(Model.Drinks.Sum(x => x.Quantity));

#line default
#line hidden
#nullable disable
            WriteLiteral(" unidades</small></div><div class=\"report-metric\"><span>Citas atendidas</span><strong>");
#nullable restore
#line 17 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                    // Attended appointments are shown large, and the
                                                    // total registered count below them gives the base
                                                    // they come from.
                                                    Write(Model.AttendedAppointments);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong><small>");
#nullable restore
#line 17 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                 Write(Model.AppointmentCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(" registradas</small></div><div class=\"report-metric\"><span>Pendientes / canceladas</span><strong>");
#nullable restore
#line 18 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                               // Pending and cancelled counts share one card,
                                               // written as "pending / cancelled" separated by the
                                               // literal " / ".
                                               Write(Model.PendingAppointments);

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 18 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                         Write(Model.CancelledAppointments);

#line default
#line hidden
#nullable disable
            // Closes the metrics row and opens the grid that holds every table section. The first
            // section is the services table with name, units and total columns.
            WriteLiteral("</strong><small>Seguimiento de agenda</small></div></div>\n<div class=\"barber-report-grid\">\n<section class=\"data-panel report-secondary-panel\"><div class=\"panel-heading\"><div><span class=\"eyebrow\">SERVICIOS</span><h2>Ventas por servicio</h2></div></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\"><thead><tr><th>Servicio</th><th class=\"category-number\">Unidades</th><th class=\"category-number\">Total</th></tr></thead><tbody>");
#nullable restore
#line 21 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
  // One row per service in the order the model provides. Write HTML-encodes the name, so markup
  // inside a service name is shown as text.
  foreach (var service in (Model.Services)) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td><strong>");
#nullable restore
#line 21 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                          Write(service.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td class=\"category-number\">");
#nullable restore
#line 21 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                     Write(service.Quantity);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 21 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                             Write(money(service.TotalCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line 21 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                               }
  // Checked after the loop, which writes nothing for an empty list, so the table shows either the
  // service rows or this one message row, never both. Services must expose Count, so it is a
  // collection rather than a plain sequence.
  if (Model.Services.Count == 0) {

#line default
#line hidden
#nullable disable
            // The colspan of 3 matches the three header columns so the message spans the full
            // table width.
            WriteLiteral("<tr><td colspan=\"3\">No hay ventas de servicios en este período.</td></tr>");
#nullable restore
#line 22 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                          }

#line default
#line hidden
#nullable disable
            // Closes the services table and opens the commissions table, which splits each
            // service's value between the barber and the business.
            WriteLiteral("</tbody></table></div></section>\n<section class=\"data-panel report-secondary-panel\"><div class=\"panel-heading\"><div><span class=\"eyebrow\">COMISIONES</span><h2>Barbero y negocio</h2></div></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\"><thead><tr><th>Servicio</th><th class=\"category-number\">Barbero</th><th class=\"category-number\">Negocio</th></tr></thead><tbody>");
#nullable restore
#line 24 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
  // The commissions table has no empty-state row, so an empty list renders a table with headers
  // only.
  foreach (var commission in (Model.Commissions)) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td>");
#nullable restore
#line 24 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                 Write(commission.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 24 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                            // Both shares are in cents and pass through the same
                                                            // currency formatter as the totals.
                                                            Write(money(commission.BarberCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 24 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                             Write(money(commission.BusinessCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line 24 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                       }

#line default
#line hidden
#nullable disable
            // Opens the per-professional agenda table, with appointment count and attended count
            // columns.
            WriteLiteral("</tbody></table></div></section>\n<section class=\"data-panel report-secondary-panel\"><div class=\"panel-heading\"><div><span class=\"eyebrow\">AGENDA</span><h2>Por profesional</h2></div></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\"><thead><tr><th>Profesional</th><th class=\"category-number\">Citas</th><th class=\"category-number\">Atendidas</th></tr></thead><tbody>");
#nullable restore
#line 26 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
  // One row per professional, showing total appointments next to attended ones. The table has no
  // empty-state row.
  foreach (var professional in (Model.Professionals)) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td><strong>");
#nullable restore
#line 26 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                          Write(professional.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td class=\"category-number\">");
#nullable restore
#line 26 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                     Write(professional.Appointments);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 26 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                            Write(professional.Attended);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line 26 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                              }

#line default
#line hidden
#nullable disable
            // Opens the chairs table, which has only a name column and an appointment count
            // column.
            WriteLiteral("</tbody></table></div></section>\n<section class=\"data-panel report-secondary-panel\"><div class=\"panel-heading\"><div><span class=\"eyebrow\">PUESTOS</span><h2>Ventas por silla</h2></div></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\"><thead><tr><th>Silla</th><th class=\"category-number\">Citas</th></tr></thead><tbody>");
#nullable restore
#line 28 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
  // One row per chair, showing its name and the number of appointments on it.
  foreach (var chair in (Model.Chairs)) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td><strong>");
#nullable restore
#line 28 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                          Write(chair.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td class=\"category-number\">");
#nullable restore
#line 28 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                     Write(chair.Appointments);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line 28 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                           }

#line default
#line hidden
#nullable disable
            // Opens the drinks summary table with product, units and total columns.
            WriteLiteral("</tbody></table></div></section>\n<section class=\"data-panel report-secondary-panel\"><div class=\"panel-heading\"><div><span class=\"eyebrow\">BEBIDAS</span><h2>Resumen de bebidas</h2></div></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\"><thead><tr><th>Producto</th><th class=\"category-number\">Unidades</th><th class=\"category-number\">Total</th></tr></thead><tbody>");
#nullable restore
#line 30 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
  // One row per drink with its units and currency total. An empty list leaves only the headers.
  foreach (var drink in (Model.Drinks)) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td>");
#nullable restore
#line 30 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                 Write(drink.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 30 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                    Write(drink.Quantity);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 30 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                 Write(money(drink.TotalCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line 30 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                         }

#line default
#line hidden
#nullable disable
            // Opens the daily earnings table, which has five columns: date, barber, appointments,
            // sale and earnings.
            WriteLiteral("</tbody></table></div></section>\n<section class=\"data-panel report-secondary-panel barber-report-daily\"><div class=\"panel-heading\"><div><span class=\"eyebrow\">LIQUIDACIÓN</span><h2>Ganancias por barbero y día</h2></div><span class=\"table-caption\">Solo citas atendidas o finalizadas</span></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\"><thead><tr><th>Fecha</th><th>Barbero</th><th class=\"category-number\">Citas</th><th class=\"category-number\">Venta</th><th class=\"category-number\">Ganancia</th></tr></thead><tbody>");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
  // One row per barber per day, in the order the model supplies them.
  foreach (var day in (Model.DailyProfessionalEarnings)) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td>");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                 // Formats the date in es-CO as the full weekday name, the day number without a
                 // leading zero, the quoted literal word de, and the full month name. A new
                 // CultureInfo is built for each row here, while the money formatter uses the
                 // cached instance from GetCultureInfo.
                 Write(day.Date.ToString("dddd d 'de' MMMM", new CultureInfo("es-CO")));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td><strong>");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                    Write(day.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td class=\"category-number\">");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                           Write(day.Appointments);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                            // The gross sale for that barber and day comes
                                                                                                            // first; the barber's share follows in bold in the
                                                                                                            // last column.
                                                                                                            Write(money(day.GrossCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\"><strong>");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                                         Write(money(day.BarberCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td></tr>");
#nullable restore
#line 32 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                                                                                                           }
  // Same empty-state pattern as the services table. The colspan of 5 matches the five headers of
  // this table.
  if (Model.DailyProfessionalEarnings.Count == 0) {

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td colspan=\"5\">No hay ganancias calculadas para este período.</td></tr>");
#nullable restore
#line 33 "/Users/usuario/Proyectos/sistema_pos/src/SistemaPos.Web/Pages/Reportes/Barberia.cshtml"
                                                                     }

#line default
#line hidden
#nullable disable
            // Closes the last section and the grid div that wraps every table section.
            WriteLiteral("</tbody></table></div></section>\n</div>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helpers are assigned by the page activator before ExecuteAsync runs; their
        /// setters are private to every other caller.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<BarberiaModel> Html { get; private set; }
        /// <summary>
        /// Casts the page context's ViewData to the typed form. If PageContext is null this yields
        /// null, and reading Model then throws, so both are only usable during a render.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<BarberiaModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<BarberiaModel>)PageContext?.ViewData;
        /// <summary>
        /// Reads the report model through the typed ViewData, so every Model access in ExecuteAsync
        /// sees the same BarberiaModel instance.
        /// </summary>
        public BarberiaModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
