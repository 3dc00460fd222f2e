#pragma warning disable 1591

namespace SistemaPos.Web.Pages.Nomina
{
    #line default
    using Microsoft.AspNetCore.Mvc;
    #line default
    using Microsoft.AspNetCore.Mvc.Rendering;
    #line default
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line default
    using System;
    #line default
    #line default
    using System.Linq;
    #line default
    using System.Threading.Tasks;
    #line default
    using Microsoft.AspNetCore.Razor;

    #line default
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/Nomina")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Nomina/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #line hidden
    #nullable restore
    internal sealed class Pages_Nomina_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("category-search expense-filters"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Liquidar", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,2)-(3,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
  
    ViewData["Title"] = "Nómina";

#line default
#line hidden
#nullable disable
#nullable restore
#line (10,2)-(12,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteLiteral("<style>.payroll-liquidate-button{color:#fff!important}.nomina-tabs .status-pill{display:inline-flex;align-items:center;min-height:32px;padding:0 12px;border-radius:999px;background:#e7f5ef;color:#16805d;font-size:.82rem;font-weight:700}</style>\n<div class=\"page-heading user-heading\"><div><span class=\"eyebrow\">PERSONAL Y PAGOS</span><h1>Nómina</h1><p>Liquida salarios según las horas de turnos cerrados.</p></div></div>\n");

#line default
#line hidden
#nullable disable
#nullable restore
#line (13,1)-(14,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
__tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "a5b5968061c20ccfefc031ef5afd7ecd0cf2bac57c4e0b2809b1bab67650bdd65537", async() => {
                WriteLiteral("<label>Desde<input type=\"date\" name=\"Desde\"");
                BeginWriteAttribute("value", " value=\"", 616, "\"", 659, 1);
#nullable restore
#line (13,71)-(13,105) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteAttributeValue("", 624, Model.Desde.ToString("yyyy-MM-dd"), 624, 35, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /></label><label>Hasta<input type=\"date\" name=\"Hasta\"");
                BeginWriteAttribute("value", " value=\"", 714, "\"", 757, 1);
#nullable restore
#line (13,148)-(13,182) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteAttributeValue("", 722, Model.Hasta.ToString("yyyy-MM-dd"), 722, 35, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /></label><button class=\"category-search-submit\" type=\"submit\">Consultar</button>");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
#nullable restore
#line (13,1)-(13,10) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n<nav class=\"turnos-tabs nomina-tabs\" role=\"tablist\" aria-label=\"Secciones de nómina\"><button type=\"button\" class=\"is-active\" role=\"tab\" aria-selected=\"true\" data-nomina-tab=\"employees\">Empleados a liquidar</button><button type=\"button\" role=\"tab\" aria-selected=\"false\" data-nomina-tab=\"settlements\">Liquidaciones del período</button></nav><div data-nomina-panel=\"employees\" class=\"data-panel expense-table category-table-panel app-table-panel\"><div class=\"panel-heading\"><h2>Empleados a liquidar</h2></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\" data-nomina-sort><thead><tr><th><a href=\"#\" class=\"sort-header\" data-sort-column=\"0\">Empleado <span>↕</span></a></th><th><a href=\"#\" class=\"sort-header\" data-sort-column=\"1\">Rol <span>↕</span></a></th><th class=\"category-number\"><a href=\"#\" class=\"sort-header\" data-sort-column=\"2\">Tarifa hora <span>↕</span></a></th><th class=\"category-number\"><a href=\"#\" class=\"sort-header\" data-sort-column=\"3\">Horas <span>↕</span></a></th><th class");
            WriteLiteral("=\"category-number\"><a href=\"#\" class=\"sort-header\" data-sort-column=\"4\">Total <span>↕</span></a></th><th class=\"category-number\">Comisión lavador</th><th>Acción</th></tr></thead><tbody>");
#nullable restore
#line (41,1)-(84,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
foreach(var e in Model.Employees) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td><strong>");
#nullable restore
#line (42,15)-(42,25) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
      Write(e.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td>");
#nullable restore
#line (42,35)-(42,45) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                Write(e.Role);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line (42,75)-(42,112) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                                         Write(SistemaPos.Web.Services.Display.Money(e.HourlyRateCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line (42,142)-(42,172) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                                                               Write(e.Hours.ToString("0.##"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\"><strong>");
#nullable restore
#line (42,214)-(42,244) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                                                                    Write(SistemaPos.Web.Services.Display.Money(e.GrossCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td class=\"category-number\">");
#nullable restore
#line (43,62)-(43,92) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                                          var wash = Model.WashValue(e.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("<span>");
#nullable restore
#line (44,4)-(44,15) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
Write(wash.Washes);

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line (44,18)-(44,57) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
Write(SistemaPos.Web.Services.Display.Money(e.WashBilledCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></td><td>");
#nullable restore
#line (45,16)-(58,11) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
     if (Model.Settlements.Any(s => s.OperatorId == e.OperatorId && s.PeriodStartUtc == DateTime.SpecifyKind(Model.Desde.Date, DateTimeKind.Utc) && s.PeriodEndUtc == DateTime.SpecifyKind(Model.Hasta.Date.AddDays(1), DateTimeKind.Utc)))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("<span class=\"status-pill\">Liquidado</span>");
#nullable restore
#line (48,8)-(52,8) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
    }
    else
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "a5b5968061c20ccfefc031ef5afd7ecd0cf2bac57c4e0b2809b1bab67650bdd612683", async() => {
                WriteLiteral("<input type=\"hidden\" name=\"OperatorId\"");
                BeginWriteAttribute("value", " value=\"", 2831, "\"", 2852, 1);
#nullable restore
#line (49,82)-(49,97) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteAttributeValue("", 2839, e.OperatorId, 2839, 13, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /><input type=\"hidden\" name=\"Desde\"");
                BeginWriteAttribute("value", " value=\"", 2889, "\"", 2932, 1);
#nullable restore
#line (49,127)-(49,161) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteAttributeValue("", 2897, Model.Desde.ToString("yyyy-MM-dd"), 2897, 35, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /><input type=\"hidden\" name=\"Hasta\"");
                BeginWriteAttribute("value", " value=\"", 2969, "\"", 3012, 1);
#nullable restore
#line (49,191)-(49,225) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteAttributeValue("", 2977, Model.Hasta.ToString("yyyy-MM-dd"), 2977, 35, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /><button class=\"category-edit payroll-liquidate-button\" type=\"submit\"");
                BeginWriteAttribute("disabled", " disabled=\"", 3084, "\"", 3132, 1);
#nullable restore
#line (49,221)-(49,260) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
WriteAttributeValue("", 3095, e.Hours <= 0 && e.WashBilledCents<=0, 3095, 37, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">Liquidar</button>");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
#nullable restore
#line (49,20)-(49,26) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_2.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
#nullable restore
#line (49,27)-(49,65) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_3.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
#nullable restore
#line (53,6)-(53,13) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line (55,1)-(84,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
}

#line default
#line hidden
#nullable disable
#nullable restore
#line (56,1)-(56,23) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
if(Model.Employees.Count==0) {

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td colspan=\"7\" class=\"empty-state\">No hay empleados activos.</td></tr>");
#nullable restore
#line (57,1)-(57,197) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("</tbody></table></div><div class=\"category-table-footer\"><span>");
#nullable restore
#line (58,55)-(58,83) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
Write(Model.Employees.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" empleado(s)</span><div class=\"category-pagination\"><span class=\"page-disabled\">‹</span><span class=\"page-current\">1</span><span class=\"page-disabled\">›</span></div></div></div>\n<div data-nomina-panel=\"settlements\" class=\"data-panel expense-table category-table-panel app-table-panel\"><div class=\"panel-heading\"><h2>Liquidaciones del período</h2></div><div class=\"category-table-scroll\"><table class=\"table category-table app-table\" data-nomina-sort><thead><tr><th><a href=\"#\" class=\"sort-header\" data-sort-column=\"0\">Empleado <span>↕</span></a></th><th><a href=\"#\" class=\"sort-header\" data-sort-column=\"1\">Período <span>↕</span></a></th><th class=\"category-number\"><a href=\"#\" class=\"sort-header\" data-sort-column=\"2\">Horas <span>↕</span></a></th><th class=\"category-number\"><a href=\"#\" class=\"sort-header\" data-sort-column=\"3\">Total <span>↕</span></a></th><th><a href=\"#\" class=\"sort-header\" data-sort-column=\"4\">Medio <span>↕</span></a></th><th><a href=\"#\" class=\"sort-header\" data-sort-column=\"5\">Fecha de pago <span>↕");
            WriteLiteral("</span></a></th></tr></thead><tbody>");
#nullable restore
#line (71,1)-(83,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
foreach(var s in Model.Settlements) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td><strong>");
#nullable restore
#line (72,15)-(72,30) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
      Write(s.OperatorName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td>");
#nullable restore
#line (72,40)-(72,99) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                Write(s.PeriodStartUtc.ToString("dd/MM/yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" – ");
#nullable restore
#line (72,106)-(72,171) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                               Write(s.PeriodEndUtc.AddDays(-1).ToString("dd/MM/yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\">");
#nullable restore
#line (72,203)-(72,235) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                                                                        Write(s.HoursWorked.ToString("0.##"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td class=\"category-number\"><strong>");
#nullable restore
#line (72,275)-(72,304) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                                                                             Write(SistemaPos.Web.Services.Display.Money(s.GrossCents));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></td><td>");
#nullable restore
#line (72,325)-(72,340) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                                   Write(s.PaymentMethod);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line (72,350)-(72,391) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
                       Write(s.PaidUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr>");
#nullable restore
#line (73,43)-(76,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
} if(Model.Settlements.Count==0) { 

#line default
#line hidden
#nullable disable
            WriteLiteral("<tr><td colspan=\"6\" class=\"empty-state\">Aún no hay liquidaciones.</td></tr>");
#nullable restore
#line (77,54)-(80,1) "C:/Users/Synoto/Downloads/Sistema%20de%20venta/RelevantFiles/SistemaPos.Web/Pages/Nomina/Index.cshtml"
} 

#line default
#line hidden
#nullable disable
            WriteLiteral("</tbody></table></div></div>\r\n");
            DefineSection("Scripts", async() => {
                WriteLiteral("<script>\n(()=>{const initialize=()=>{const tabs=[...document.querySelectorAll(\'[data-nomina-tab]\')],panels=[...document.querySelectorAll(\'[data-nomina-panel]\')];if(!tabs.length||tabs[0].dataset.nominaReady)return;tabs[0].dataset.nominaReady=\'1\';const activate=name=>{tabs.forEach(t=>{const active=t.dataset.nominaTab===name;t.classList.toggle(\'is-active\',active);t.setAttribute(\'aria-selected\',active?\'true\':\'false\')});panels.forEach(p=>p.hidden=p.dataset.nominaPanel!==name)};tabs.forEach(t=>t.addEventListener(\'click\',()=>activate(t.dataset.nominaTab)));activate(\'employees\')};initialize();document.addEventListener(\'miralin:render\',initialize)})();\n</script>");
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; }
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
    }
}
#pragma warning restore 1591
