using Microsoft.AspNetCore.Razor.Hosting;

// Views of the first commit that are kept as compiled classes: Razor finds each one through its
// compiled-item attribute, as it does the views that the SDK generates.
[assembly: RazorCompiledItem(typeof(SistemaPos.Web.Pages.Nomina.Pages_Nomina_Index), "mvc.1.0.razor-page", "/Pages/Nomina/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(SistemaPos.Web.Pages.Shared.Pages_Shared__LandingPlatformDialogs), "mvc.1.0.view", "/Pages/Shared/_LandingPlatformDialogs.cshtml")]
[assembly: RazorCompiledItem(typeof(SistemaPos.Web.Pages.Preventas.Pages_Preventas__History), "mvc.1.0.view", "/Pages/Preventas/_History.cshtml")]
[assembly: RazorCompiledItem(typeof(SistemaPos.Web.Pages.Reportes.Pages_Reportes_Barberia), "mvc.1.0.razor-page", "/Pages/Reportes/Barberia.cshtml")]
