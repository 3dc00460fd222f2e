/*
 * Renders the landing page's platform detail dialogs as HTML. A local array of four anonymous
 * platform records (web, Windows, Android, iOS) is built at the start of ExecuteAsync, then one
 * loop writes a dialog element for each record in array order. Each record's Key ties the output
 * together: it forms the dialog, title and description ids that the ARIA attributes point to,
 * picks the logo and subtitle, and decides whether the Windows guide and the download attribute
 * appear. Fixed markup goes out unchanged through WriteLiteral, while record text goes through
 * Write and the attribute helpers, which HTML-encode it.
 */
#pragma warning disable 1591

namespace SistemaPos.Web.Pages.Shared
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    /// <summary>
    /// Razor page class whose model type is object, so it receives no typed model; everything it
    /// renders comes from the platforms array declared inside ExecuteAsync. The Identifier metadata
    /// ties the class to its view path under /Pages/Shared.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_LandingPlatformDialogs.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared__LandingPlatformDialogs : Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole fragment into the page output without awaiting anything, so the
        /// returned task is already complete when the method returns. The order of the Write calls
        /// is the order of the HTML, so moving a call moves its text in the output.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#line 2 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
  
    // Each record is an anonymous type, so all four entries must keep the same property names,
    // types and order, or the array cannot have one element type. Key must be unique and valid
    // inside an HTML id, because it is appended to three id prefixes below and a repeated Key
    // would give two dialogs the same ids. Url must not be null, because the actions block reads
    // Url.Length.
    var platforms = new[]
    {
        new { Key = "web", Name = "Web", Subtitle = "El control de tu negocio, en el navegador", Description = "Administra tu operación desde una pantalla amplia, sin instalar una aplicación.", Features = new[] { "Registra ventas y consulta comprobantes.", "Organiza productos, precios y categorías.", "Controla inventario y revisa sus movimientos.", "Gestiona clientes y su información.", "Abre caja, registra gastos y realiza cierres.", "Consulta reportes para conocer tu operación.", "Administra usuarios y permisos.", "Comparte información con las plataformas conectadas de tu negocio." }, Url = "/Account/Login", Action = "Ingresar a la web" },
        new { Key = "windows", Name = "Windows", Subtitle = "Tu negocio, también sin internet", Description = "Instala Draredor Escritorio y conserva la información de tu negocio en tu equipo.", Features = new[] { "Vende y trabaja con almacenamiento local sin internet.", "Sincroniza en ambos sentidos con tu negocio en la web.", "Elige sincronización manual, programada o modo híbrido.", "Conserva los cambios pendientes durante una desconexión.", "Crea respaldos cifrados y recupera tu información.", "Bloquea la pantalla y accede con PIN.", "Configura impresión de comprobantes y atajos de teclado.", "Practica en modo capacitación y revisa el diagnóstico del equipo." }, Url = "/descargas/escritorio/2026.11.8.4/Draredor%20Escritorio.exe", Action = "Descargar para Windows" },
        new { Key = "android", Name = "Android", Subtitle = "Vende desde donde estés", Description = "Lleva la operación de tienda o minimercado en tu teléfono, conectada con la misma información de la web.", Features = new[] { "Accede con los usuarios y permisos de tu negocio.", "Busca productos y agrega artículos al carrito.", "Aplica los precios, promociones e impuestos del negocio.", "Asocia clientes y consulta puntos en el comprobante.", "Registra efectivo, tarjeta, transferencia o pagos combinados.", "Consulta ventas recientes y copia el comprobante como texto.", "Consulta, abre y cierra tu turno de caja.", "Verifica o reintenta un cobro pendiente sin duplicar la venta." }, Url = "https://play.google.com/store/apps/details?id=com.draredor.draredor_mobile&pli=1", Action = "Abrir en Google Play" },
        new { Key = "ios", Name = "iOS", Subtitle = "Tu operación, a mano", Description = "Conoce las funciones móviles de Draredor para iPhone y iPad, conectadas con la información de tu negocio.", Features = new[] { "Accede con tu negocio, usuario y contraseña.", "Consulta productos y prepara el carrito.", "Revisa precios, promociones e inventario al cobrar.", "Selecciona clientes para tus ventas.", "Registra distintos medios de pago o combínalos.", "Consulta comprobantes y ventas recientes.", "Abre y cierra caja desde el móvil.", "Conserva la solicitud de cobro para verificarla si falla la conexión." }, Url = "https://apps.apple.com/us/app/draredor/id0000000000", Action = "Abrir en App Store" }
    };

#line default
#line hidden
#nullable disable
#nullable restore
#line 20 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
     // One dialog is emitted per record, in array order. With the four entries shown, the output
     // holds four dialog elements, and none has an open attribute written.
     foreach (var platform in platforms)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <dialog");
            // The id is built from two parts with no separator, so Key "web" gives
            // id="platform-web". The final argument of BeginWriteAttribute is the number of value
            // parts that follow before EndWriteAttribute.
            BeginWriteAttribute("id", " id=\"", 2938, "\"", 2965, 2);
            WriteAttributeValue("", 2943, "platform-", 2943, 9, true);
#nullable restore
#line 22 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
// The last argument false marks this part as not literal, so the Key is HTML-encoded as it is
// written.
WriteAttributeValue("", 2952, platform.Key, 2952, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // data-platform is assembled around a plain Write rather than through the attribute
            // helpers, and it repeats the bare Key, for example data-platform="windows".
            WriteLiteral(" class=\"landing-platform-dialog\" data-platform=\"");
#nullable restore
#line 22 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                                                                                    Write(platform.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            // aria-labelledby must equal the h2 id written further down (platform-title- plus
            // Key). If either prefix changes on its own, the dialog loses its accessible name.
            BeginWriteAttribute("aria-labelledby", " aria-labelledby=\"", 3028, "\"", 3074, 2);
            WriteAttributeValue("", 3046, "platform-title-", 3046, 15, true);
#nullable restore
#line 22 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
WriteAttributeValue("", 3061, platform.Key, 3061, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Likewise, aria-describedby must match the id of the description paragraph
            // (platform-description- plus Key).
            BeginWriteAttribute("aria-describedby", " aria-describedby=\"", 3075, "\"", 3128, 2);
            WriteAttributeValue("", 3094, "platform-description-", 3094, 21, true);
#nullable restore
#line 22 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
WriteAttributeValue("", 3115, platform.Key, 3115, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
        <header class=""landing-platform-header"">
            <span class=""landing-platform-mark"" aria-hidden=""true"">
");
#nullable restore
#line 25 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                 // The logo is chosen by comparing Key against literal strings. web and windows
                 // get inline SVG drawings and android gets an image. Any other Key, not only ios,
                 // falls through to the iOS image. The enclosing span is aria-hidden, so the logo
                 // is decorative.
                 if (platform.Key == "web")
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <svg viewBox=\"0 0 24 24\" class=\"landing-platform-logo landing-platform-logo-web\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M3 12h18M12 3c3 3 4 6 4 9s-1 6-4 9c-3-3-4-6-4-9s1-6 4-9Z\"/></svg>\r\n");
#nullable restore
#line 27 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                }
                else if (platform.Key == "windows")
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <svg viewBox=\"0 0 24 24\" class=\"landing-platform-logo landing-platform-logo-windows\"><path d=\"m3 5 8-1v8H3V5Zm10-1 8-1v9h-8V4ZM3 14h8v8l-8-1v-7Zm10 0h8v9l-8-1v-8Z\"/></svg>\r\n");
#nullable restore
#line 29 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                }
                else if (platform.Key == "android")
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <img src=\"/images/store-android-transparent.png\"");
            // An attribute with zero value parts renders as an empty alt, which marks the image as
            // decorative to assistive technology. The same holds for the iOS image below.
            BeginWriteAttribute("alt", " alt=\"", 3966, "\"", 3972, 0);
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line 31 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                }
                else
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <img src=\"/images/store-ios-transparent.png\"");
            BeginWriteAttribute("alt", " alt=\"", 4102, "\"", 4108, 0);
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line 33 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                }

#line default
#line hidden
#nullable disable
            // The heading id uses the same platform-title- prefix as aria-labelledby above. For
            // example, Key "android" yields platform-title-android in both places.
            WriteLiteral("            </span>\r\n            <div>\r\n                <h2");
            BeginWriteAttribute("id", " id=\"", 4192, "\"", 4225, 2);
            WriteAttributeValue("", 4197, "platform-title-", 4197, 15, true);
#nullable restore
#line 36 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
WriteAttributeValue("", 4212, platform.Key, 4212, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Draredor para ");
#nullable restore
#line 36 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                                                                           // Name is HTML-encoded by Write and follows the
                                                                           // fixed heading text, so the Windows record's
                                                                           // heading ends in Windows.
                                                                           Write(platform.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\r\n                <p>");
#nullable restore
#line 37 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
// The line under the heading comes from this switch on Key, not from the record's Subtitle
// property. The discard arm means any Key other than the three listed gets the iPhone and iPad
// wording.
Write(platform.Key switch
                {
                    "web" => "Acceso desde el navegador",
                    "windows" => "Aplicación de escritorio",
                    "android" => "Aplicación para Android",
                    _ => "Aplicación para iPhone y iPad"
                });

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n            </div>\r\n            <button type=\"button\" class=\"landing-platform-close\" data-platform-close");
            // There are four value parts: three literal words and the Name. Each part after the
            // first carries a single-space prefix that is written before its value, so the label
            // reads as spaced words, for example ending in "de Android".
            BeginWriteAttribute("aria-label", " aria-label=\"", 4572, "\"", 4621, 4);
            WriteAttributeValue("", 4585, "Cerrar", 4585, 6, true);
            WriteAttributeValue(" ", 4591, "información", 4592, 12, true);
            WriteAttributeValue(" ", 4603, "de", 4604, 3, true);
#nullable restore
#line 38 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
WriteAttributeValue(" ", 4606, platform.Name, 4607, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // data-platform-close is a bare attribute with no value, used as a hook for closing.
            // autofocus marks the close button as the element to focus when the dialog opens.
            WriteLiteral(" autofocus>×</button>\r\n        </header>\r\n        <div class=\"landing-platform-content\">\r\n            <p");
            BeginWriteAttribute("id", " id=\"", 4726, "\"", 4765, 2);
            WriteAttributeValue("", 4731, "platform-description-", 4731, 21, true);
#nullable restore
#line 41 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
// This id is the target of the dialog's aria-describedby, so its prefix must stay in step with it.
WriteAttributeValue("", 4752, platform.Key, 4752, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 41 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                                    // Description is HTML-encoded by Write, so any markup
                                    // characters in the text appear as plain text.
                                    Write(platform.Description);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n            <h3>Funciones disponibles</h3>\r\n            <ul>");
#nullable restore
#line 43 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
// Writes one list item per feature on a single line, with no whitespace between items. Each
// feature string is HTML-encoded. An empty Features array leaves an empty list.
foreach (var feature in platform.Features) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<li>");
#nullable restore
#line 43 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                                                                                     Write(feature);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>");
#nullable restore
#line 43 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                                                                                                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("</ul>\r\n");
#nullable restore
#line 44 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
            // The installation and update guide is added to the Windows dialog only, between the
            // feature list and the actions block. Its text is split over two WriteLiteral calls
            // that go to the same output in order, so the split falls mid-word with no visible
            // effect.
            if (platform.Key == "windows")
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <section class=\"landing-windows-guide\" aria-label=\"Instalación y actualizaciones de Draredor Escritorio\">\r\n                    <div class=\"landing-windows-guide-block\">\r\n                        <span class=\"landing-windows-guide-number\">1</span>\r\n                        <div><h3>Primera descarga e instalación</h3><p>Al pulsar <strong>Descargar para Windows</strong>, el instalador queda en la carpeta <strong>Descargas</strong> de tu equipo. Ábrelo, confirma la instalación y espera a que se cree el acceso directo de Draredor. Windows puede mostrar SmartScreen porque es la primera descarga; revisa que el editor sea <strong>Draredor</strong> y selecciona <strong>Más información → Ejecutar de todas formas</strong>.</p></div>\r\n                    </div>\r\n                    <div class=\"landing-windows-guide-block\">\r\n                        <span class=\"landing-windows-guide-number\">2</span>\r\n                        <div><h3>Primer inicio</h3><p>Inicia sesión, elige tu negocio y espera la primera sincro");
            WriteLiteral("nización. Tus negocios, ventas y datos quedan guardados en el equipo y se conectan con la web cuando hay internet.</p></div>\r\n                    </div>\r\n                    <div class=\"landing-windows-guide-block\">\r\n                        <span class=\"landing-windows-guide-number\">3</span>\r\n                        <div><h3>Actualizaciones sin complicaciones</h3><p>Draredor busca actualizaciones automáticamente al iniciar. Si hay una nueva versión, puedes descargarla y luego elegir <strong>Instalar y reiniciar</strong> cuando hayas guardado tu trabajo. También puedes buscarla manualmente desde <strong>Menú → Ayuda → Buscar actualizaciones</strong>.</p></div>\r\n                    </div>\r\n                    <p class=\"landing-windows-guide-note\">La actualización conserva tus negocios y datos. Si prefieres continuar trabajando, selecciona <strong>Ahora no</strong> y actualiza más tarde.</p>\r\n                </section>\r\n");
#nullable restore
#line 54 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n        <div class=\"landing-platform-actions\">\r\n");
#nullable restore
#line 57 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
             // A record with an empty Url gets the explanatory note instead of a link. Each of the
             // four shown records has a non-empty Url, so each gets a link button.
             if (platform.Url.Length > 0)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <a class=\"landing-button\"");
            // With exactly one value part, the helper defers writing the attribute until it sees
            // the value, so a null value can drop the attribute entirely.
            BeginWriteAttribute("href", " href=\"", 7115, "\"", 7135, 1);
#nullable restore
#line 58 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
WriteAttributeValue("", 7122, platform.Url, 7122, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // target _blank opens the link in a new browsing context. noopener and noreferrer keep
            // that page from reaching this window and withhold the referrer.
            WriteLiteral(" target=\"_blank\" rel=\"noopener noreferrer\"");
            BeginWriteAttribute("download", " download=\"", 7178, "\"", 7251, 1);
#nullable restore
#line 58 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
// Only the Windows record gets a download attribute, which suggests the saved file name for the
// installer. For every other Key the value is null, and because it is the attribute's only part,
// the whole attribute is left out rather than written empty.
WriteAttributeValue("", 7189, platform.Key == "windows" ? "Draredor Escritorio.exe" : null, 7189, 62, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 58 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
                                                                                                                                                                   // The button text comes from the record's Action
                                                                                                                                                                   // property and is HTML-encoded.
                                                                                                                                                                   Write(platform.Action);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\r\n");
#nullable restore
#line 59 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
            // Shown only when Url is empty. Its fixed text is not taken from the record.
            WriteLiteral("                <p class=\"landing-platform-note\">Para tienda y minimercado. Consulta la disponibilidad para tu dispositivo; se requiere conexión al cobrar.</p>\r\n");
#nullable restore
#line 62 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
            }

#line default
#line hidden
#nullable disable
            // Closes the actions block and the dialog before the loop moves to the next record.
            WriteLiteral("        </div>\r\n    </dialog>\r\n");
#nullable restore
#line 65 "C:\Users\usuario\Desktop\antigravity - copia\restruturado-temporal\src\SistemaPos.Web\Pages\Shared\_LandingPlatformDialogs.cshtml"
    }

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helper properties are assigned by the framework when the page is activated.
        /// The default! initializers only satisfy nullable analysis until then. None of them is
        /// read by the markup above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// This Url is the framework's URL helper, distinct from the Url property of each platform
        /// record. Inside the loop, platform.Url always refers to the record.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<global::System.Object> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
