/*
 * Renders the history dialog for one preorder: a heading with the order number padded to five
 * digits, then one collapsible entry per event, each with its kind, date, actor, an optional note
 * and the adjustments read from that event's JSON change list. ExecuteAsync does all the work,
 * reading Model.Order from the DetalleModel and writing HTML strictly in source order. Each change
 * object is read by which keys it carries, not by a type field, so one change can yield several
 * paragraphs. If the order has no events, the timeline stays empty and a paragraph with the
 * creation date follows it instead.
 */
#pragma warning disable 1591

namespace SistemaPos.Web.Pages.Preventas
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "D:\Proyectos\Git\SistemaPos\Pages\_ViewImports.cshtml"
using SistemaPos.Web;
using SistemaPos.Web.Services;

#line default
#line hidden
#nullable disable
    #nullable restore
    /// <summary>
    /// The identifier is the view path, /Pages/Preventas/_History.cshtml, by which this class is
    /// looked up when the partial is rendered.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Preventas/_History.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Preventas__History : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<
#nullable restore
#line (1,9)-(1,18) 16 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
DetalleModel

#line default
#line hidden
#nullable disable
    >
    {
        /// <summary>
        /// Writes the whole dialog into the page's output in one forward pass. It contains no
        /// await, so it finishes before the returned task is handed back. The one piece of state it
        /// reads is Model.Order.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<dialog id=\"preorder-history\" class=\"modal preorder-detail-dialog preorder-detail-dialog-wide\" aria-labelledby=\"preorder-history-title\">\n    <div class=\"preorder-dialog-heading\"><div><span class=\"eyebrow\">PEDIDO #");
            // "D5" pads to at least five digits without truncating: Id 42 gives "00042", Id 123456
            // gives "123456", and -42 gives "-00042".
            Write(Model.Order.Id.ToString("D5"));
            WriteLiteral("</span><h2 id=\"preorder-history-title\">Historial completo</h2><p>Ajustes, estados y novedades del pedido.</p></div><button type=\"button\" class=\"icon-button\" data-close-dialog aria-label=\"Cerrar\">×</button></div>\n    <div class=\"preorder-timeline\">\n");
#nullable restore
#line 9 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
         // Entries appear in the order the Events collection yields them. Nothing here sorts them.
         foreach (var item in Model.Order.Events)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <details class=\"preorder-history-entry\"");
            // The open attribute has a single boolean value. Razor writes the attribute when the
            // value is true and drops it entirely when it is false, so an entry is only expanded
            // when the test below holds.
            BeginWriteAttribute("open", " open=\"", 691, "\"", 736, 1);
#nullable restore
#line 11 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
// The entry equal to the collection's first event starts expanded and all others start collapsed.
// First() is evaluated again on every pass of the loop.
WriteAttributeValue("", 698, item == Model.Order.Events.First(), 698, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n            <summary><span class=\"preorder-history-dot\" aria-hidden=\"true\"></span><span><strong>");
#nullable restore
#line 12 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                             // Write HTML-encodes the text it is given. Kind,
                                                                             // Actor and Note from an event are therefore shown
                                                                             // as text and never read as markup.
                                                                             Write(item.Kind);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong><small>");
#nullable restore
#line 12 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                              // The event's CreatedUtc is passed through
                                                                                              // Display.LocalDate. The same helper formats the
                                                                                              // order's creation date in the empty-history case.
                                                                                              Write(Display.LocalDate(item.CreatedUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 12 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                                                      Write(item.Actor);

#line default
#line hidden
#nullable disable
            WriteLiteral("</small></span></summary>\n            <div class=\"preorder-history-content\">\n");
#nullable restore
#line 14 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                 // A null, empty or whitespace-only note emits no paragraph at all, rather than an
                 // empty <p>.
                 if (!string.IsNullOrWhiteSpace(item.Note))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p>");
#nullable restore
#line 16 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                  Write(item.Note);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>");
#nullable restore
#line 16 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                  
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                 // A null ChangesJson throws ArgumentNullException, and malformed JSON throws
                 // JsonException. Either one stops rendering of the dialog partway through. The
                 // text "null" parses to a Null element and is skipped by the check below.
                 var changes = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(item.ChangesJson);
                // Only a top-level JSON array is walked. An object, string, number or null
                // produces no change lines, and the entry shows only its summary and note.
                if (changes.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Each element is tested against a fixed list of keys in a fixed order. The
                    // displayed order therefore never depends on the key order inside the JSON.
                    foreach (var change in changes.EnumerateArray())
                    {
                        // A "product" key opens a paragraph with the name in bold. The quantity,
                        // price and reason spans are appended inside it, and the paragraph is
                        // closed further down. GetString returns null for a JSON null and throws
                        // for a number.
                        if (change.TryGetProperty("product", out var p))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p><strong>");
#nullable restore
#line 23 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                          Write(p.GetString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\n");
#nullable restore
#line 24 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                             // Once before_quantity is present, after_quantity is required, and
                             // GetProperty throws KeyNotFoundException if it is absent. Both
                             // elements are written through ToString, so numbers appear as their
                             // raw JSON text: before 2 and after 5 render as "Cantidad: 2 → 5".
                             if (change.TryGetProperty("before_quantity", out var bq))
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("<span> · Cantidad: ");
#nullable restore
#line 26 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                              Write(bq);

#line default
#line hidden
#nullable disable
            WriteLiteral(" → ");
#nullable restore
#line 26 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                     Write(change.GetProperty("after_quantity"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 26 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                        
                            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 27 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                             // Prices are integer cents. GetInt64 throws on a fractional value
                             // such as 12.5 or on a string. The after_price_cents key is required
                             // in the same way as after_quantity.
                             if (change.TryGetProperty("before_price_cents", out var bp))
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("<span> · Precio: ");
#nullable restore
#line 29 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                             Write(Display.Money(bp.GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral(" → ");
#nullable restore
#line 29 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                     Write(Display.Money(change.GetProperty("after_price_cents").GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 29 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                              
                            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 30 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                             // The reason goes on a new line inside the same product paragraph and
                             // is only shown for changes that also carry "product".
                             if (change.TryGetProperty("reason", out var reason))
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("<br/><span>");
#nullable restore
#line 32 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                      Write(reason.GetString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 32 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                              
                            }

#line default
#line hidden
#nullable disable
            // Closes the paragraph opened for the product name. It runs only inside the product
            // branch, so a change without "product" never emits this closing tag.
            WriteLiteral("                    </p>");
#nullable restore
#line 34 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 35 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                         // Delivery details are checked separately from "product". A change with
                         // both keys yields the product paragraph and then this one. The receiver
                         // key is required whenever delivered_quantity is present.
                         if (change.TryGetProperty("delivered_quantity", out var delivered))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p>Entregado en este movimiento: ");
#nullable restore
#line 37 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                 Write(delivered);

#line default
#line hidden
#nullable disable
            WriteLiteral(" · Recibió: ");
#nullable restore
#line 37 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                              Write(change.GetProperty("receiver").GetString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>");
#nullable restore
#line 37 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                                          
                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 38 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                         // A return needs origin as a string and restock as a boolean. GetBoolean
                         // throws on anything other than true or false. Restock true shows
                         // "Reintegrado a existencias" and false shows "Recibido sin reintegrar a
                         // disponible".
                         if (change.TryGetProperty("returned_quantity", out var returned))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p>Devuelto en este movimiento: ");
#nullable restore
#line 40 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                               Write(returned);

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 40 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                        Write(change.GetProperty("origin").GetString());

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 40 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                                                    Write(change.GetProperty("restock").GetBoolean() ? "Reintegrado a existencias" : "Recibido sin reintegrar a disponible");

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>");
#nullable restore
#line 40 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                                                                                                                                                                          
                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 41 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                         // Shows the credited amount followed by the balance before and after, all
                         // three read as integer cents through GetInt64. Both balance keys must be
                         // present whenever credited_cents is.
                         if (change.TryGetProperty("credited_cents", out var credited))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p>Abono por devolución: ");
#nullable restore
#line 43 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                          Write(Display.Money(credited.GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral(" · Saldo: ");
#nullable restore
#line 43 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                             Write(Display.Money(change.GetProperty("before_balance_cents").GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral(" → ");
#nullable restore
#line 43 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                                                                Write(Display.Money(change.GetProperty("after_balance_cents").GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>");
#nullable restore
#line 43 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                                                                                                             
                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 44 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                         // Shows the refunded amount in cents together with the refund method
                         // string. The method key is required once refunded_cents is present.
                         if (change.TryGetProperty("refunded_cents", out var refunded))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p>Reembolsado: ");
#nullable restore
#line 46 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                Write(Display.Money(refunded.GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 46 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                     Write(change.GetProperty("method").GetString());

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>");
#nullable restore
#line 46 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                               
                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 47 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                         // Shows the order total before and after the change. The
                         // after_total_cents key is required alongside before_total_cents.
                         if (change.TryGetProperty("before_total_cents", out var bt))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p>Total: ");
#nullable restore
#line 49 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                          Write(Display.Money(bt.GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral(" → ");
#nullable restore
#line 49 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                 Write(Display.Money(change.GetProperty("after_total_cents").GetInt64()));

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>");
#nullable restore
#line 49 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                                            
                        }
                    }
                }

#line default
#line hidden
#nullable disable
            // Closes the entry's content and the details element after every change in the array
            // has been written, or straight after the note when there was no array.
            WriteLiteral("            </div>\n        </details>\n");
#nullable restore
#line 55 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </div>\n");
#nullable restore
#line 57 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
     // Tested after the loop, so with zero events the timeline div closes empty and this paragraph
     // follows it. With one or more events, no fallback text is written.
     if (Model.Order.Events.Count == 0)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("<p class=\"preorder-help-text\">Pedido creado el ");
#nullable restore
#line 59 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                 // Uses the order's own CreatedUtc, because there are no events
                                 // whose dates could be shown.
                                 Write(Display.LocalDate(Model.Order.CreatedUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral(". Los próximos movimientos aparecerán aquí.</p>");
#nullable restore
#line 59 "D:\Proyectos\Git\SistemaPos\Pages\Preventas\_History.cshtml"
                                                                       
    }

#line default
#line hidden
#nullable disable
            // Closes the dialog element opened at the start. It is written in both the empty and
            // the non-empty case.
            WriteLiteral("</dialog>\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// These helpers are assigned by the Razor runtime when the page is activated, before
        /// ExecuteAsync runs. The default! initialisers only satisfy nullability checks.
        /// ExecuteAsync uses none of them directly.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// This helper is typed to DetalleModel, matching the model type the page declares.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DetalleModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
