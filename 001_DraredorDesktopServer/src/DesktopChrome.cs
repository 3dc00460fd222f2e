/*
 * Rewrites every rendered Razor page before it reaches the client by buffering its HTML,
 * string-editing it, then writing the edited text to the real response. The filter adds markup in
 * a few cases: a JSON block for the shift page's current record, a meta flag for network clients,
 * a training banner, and login form tweaks. It then inserts a head block right after the opening
 * head tag. That block holds per-user meta tags, the fixed Head stylesheet and script, and the
 * Sidebar script. The injected scripts talk to each other only through DOM classes, meta tags and
 * the window.DraredorDesktopSidebar object.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Draredor.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Pages.Turnos;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server;

/// <summary>
/// As an IAsyncResultFilter it runs around result execution, so the page has already been rendered
/// when the buffered body is read. Results other than PageResult are never touched.
/// </summary>
public sealed class DesktopChrome : IAsyncResultFilter
{
    /// <summary>
    /// Client chrome shared by all rewritten pages. It hides the date, logout, PedidosOnline and
    /// Preventas entries. It restores the menu-closed state from localStorage and forces it closed
    /// on /PuntoVenta. A MutationObserver calls prepare while the page is still parsing, so links
    /// are removed and sidebar scroll is restored before first paint. The desktop-restoring class
    /// suppresses transitions until two animation frames after DOMContentLoaded. The pageshow
    /// handler closes the menu again when the sales panel comes back from the back/forward cache.
    /// </summary>
    const string Head = """
<link rel="stylesheet" href="/desktop-online.css"><script src="/desktop-online.js" defer></script>
<link rel="stylesheet" href="/desktop-pos.css">
<script src="/desktop-shortcuts.js" defer></script>
<script src="/desktop-printing.js" defer></script>
<script src="/desktop-refresh.js" defer></script>
<style id="desktop-chrome">
.desktop-data-update{position:fixed;bottom:14px;left:50%;transform:translateX(-50%);max-width:calc(100% - 32px);padding:10px 16px;border-radius:12px;background:#edf7f1;color:#285c47;border:1px solid #cfe4d7;box-shadow:0 4px 20px #23443812;font:12px "Segoe UI",sans-serif;z-index:1000;pointer-events:none}
.skip-link{display:none!important}
.app-header .header-date,.app-header .date-chip,.app-header time,.app-header .header-logout-form{display:none!important}
@view-transition{navigation:auto}
::view-transition-old(root),::view-transition-new(root){animation:none;mix-blend-mode:normal}
a[href^="/PedidosOnline"],a[href^="/Preventas"],.sidebar-section:has(a[href^="/Preventas"]){display:none!important}
html.desktop-restoring .sidebar,html.desktop-restoring .app-shell,html.desktop-restoring .menu-rail{transition:none!important;animation:none!important}
html.desktop-menu-closed .sidebar{transform:translateX(calc(-100% - 16px))!important}
@media(min-width:761px){html.desktop-menu-closed .app-shell{margin-left:90px!important}}
@media(prefers-reduced-motion:reduce){::view-transition-old(root),::view-transition-new(root){animation:none!important}}
</style><script>
(()=>{
  const root=document.documentElement;root.classList.add('desktop-restoring');
  const salesPanel=/^\/PuntoVenta\/?$/i.test(location.pathname);
  let closed=false;try{closed=localStorage.getItem('miralin:menu-open')==='false';}catch{}
  if(salesPanel)closed=true;
  root.classList.toggle('desktop-menu-closed',closed);
  let sidebarScroll=0;try{sidebarScroll=Number(sessionStorage.getItem('desktop-sidebar-scroll'))||0;}catch{}
  function prepare(){
    if(document.body)document.body.classList.toggle('menu-closed',closed);
    if(salesPanel&&document.body)document.body.classList.add('force-menu-closed');
    for(const link of document.querySelectorAll('a[href^="/PedidosOnline"],a[href^="/Preventas"]')){
      const section=link.closest('.sidebar-section');
      if(link.getAttribute('href').startsWith('/Preventas')&&section)section.remove();else link.remove();
    }
    window.DraredorDesktopSidebar?.prepare();
    const sidebar=document.querySelector('.sidebar');if(sidebar)sidebar.scrollTop=sidebarScroll;
  }
  const observer=new MutationObserver(prepare);observer.observe(root,{childList:true,subtree:true});
  document.addEventListener('DOMContentLoaded',()=>{
    observer.disconnect();prepare();
    const syncMenu=()=>{
      closed=document.body.classList.contains('menu-closed');root.classList.toggle('desktop-menu-closed',closed);
    };
    new MutationObserver(syncMenu).observe(document.body,{attributes:true,attributeFilter:['class']});
    for(const button of document.querySelectorAll('[data-rail-sections] button'))if(/preventa|pedidos online/i.test(button.getAttribute('aria-label')||''))button.remove();
    requestAnimationFrame(()=>requestAnimationFrame(()=>root.classList.remove('desktop-restoring')));
  },{once:true});
  document.addEventListener('click',event=>{
    if(event.target.closest('[data-menu-toggle]'))requestAnimationFrame(()=>{
      closed=document.body.classList.contains('menu-closed');root.classList.toggle('desktop-menu-closed',closed);
    });
  });
  addEventListener('pagehide',()=>{try{sessionStorage.setItem('desktop-sidebar-scroll',String(document.querySelector('.sidebar')?.scrollTop||0));}catch{}});
  addEventListener('pageshow',event=>{
    if(!salesPanel||!event.persisted)return;
    closed=true;root.classList.add('desktop-menu-closed');document.body.classList.add('menu-closed');
    document.querySelector('.sidebar')?.classList.remove('open');
    for(const button of document.querySelectorAll('[data-menu-toggle]')){button.setAttribute('aria-expanded','false');button.setAttribute('aria-label','Abrir menú');}
  });
})();
</script>
""";
    /// <summary>
    /// Steps run in this order: buffer the page, apply the tag replacements, inject the head block,
    /// then write the result to the real stream. The head script calls DraredorDesktopSidebar with
    /// optional chaining because the Sidebar script that defines it comes later in the same block.
    /// </summary>
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // Sidebar behaviour exposed as window.DraredorDesktopSidebar. The selection function marks
        // the link whose path is the longest match for the current path. Example: on
        // /Productos/Editar, a /Productos link (score 10) matches by prefix and beats '/'. The '/'
        // link matches only exactly or on /PuntoVenta. prepare removes desktop admin links and
        // adds a samples link unless the desktop-network-client meta exists. initialize mirrors
        // sections as rail buttons, and its listeners are dropped when the given AbortSignal
        // aborts.
        const string Sidebar = """
<script>
(()=>{
  const path=value=>value.replace(/\/+$/,'')||'/';
  function selection(){
    const current=path(location.pathname);
    const links=[...document.querySelectorAll('.sidebar a.nav-item[href]')];
    let chosen=null,score=-1;
    for(const link of links){
      const url=new URL(link.href,location.href);if(url.origin!==location.origin)continue;
      const target=path(url.pathname),panel=target==='/'&&current==='/PuntoVenta';
      const matches=panel||target===current||(target!=='/'&&current.startsWith(target+'/'));
      if(matches&&target.length>score){chosen=link;score=target.length;}
    }
    for(const link of links){
      const active=link===chosen;link.classList.toggle('active',active);
      if(active)link.setAttribute('aria-current','page');else link.removeAttribute('aria-current');
    }
    return chosen?.closest('.sidebar-section')||null;
  }
  function prepare(){
    const nav=document.querySelector('.sidebar-section nav');
    const secondary=!!document.querySelector('meta[name=desktop-network-client]');
    for(const link of document.querySelectorAll('.sidebar a[href^="/DesktopSync"],.sidebar a[href="/DesktopOnline"],.sidebar a[href="/DesktopBackups"],.sidebar a[href="/DesktopRestore"],.sidebar a[href="/DesktopNetwork"],.sidebar a[href="/DesktopAccess"]'))link.remove();
    if(secondary)document.querySelector('[data-desktop-samples]')?.remove();
    if(nav&&!secondary&&!document.querySelector('[data-desktop-samples]')){
      const link=document.createElement('a');link.className='nav-item';link.href='/DesktopSamples';link.dataset.desktopSamples='';
      link.innerHTML='<span aria-hidden="true">◇</span> Productos de prueba';nav.append(link);
    }
    const active=selection();
    for(const section of document.querySelectorAll('.sidebar-section'))section.open=section===active;
  }
  function initialize(signal){
    prepare();
    const rail=document.querySelector('[data-rail-sections]');
    if(rail){
      rail.replaceChildren();
      for(const section of document.querySelectorAll('.sidebar-section')){
        const label=section.querySelector('.section-summary-label'),summary=section.querySelector('summary');
        if(!label||!summary)continue;
        const button=document.createElement('button');button.type='button';button.title=label.textContent.trim();
        button.setAttribute('aria-label',button.title);button.classList.toggle('is-active',!!section.querySelector('.nav-item.active'));
        const icon=label.querySelector('svg');if(icon)button.append(icon.cloneNode(true));
        button.addEventListener('click',()=>{
          if(document.body.classList.contains('menu-closed')||(innerWidth<=760&&!document.querySelector('.sidebar')?.classList.contains('open')))document.querySelector('[data-menu-toggle]')?.click();
          for(const other of document.querySelectorAll('.sidebar-section'))other.open=other===section;
          summary.focus({preventScroll:true});
        },{signal});rail.append(button);
      }
    }
    // Handle each summary once, before the web animation handler. No queued
    // toggle handlers are allowed to reopen an unrelated section afterwards.
    document.addEventListener('click',event=>{
      const summary=event.target.closest('.sidebar-section > summary');if(!summary)return;
      event.preventDefault();event.stopImmediatePropagation();
      const chosen=summary.parentElement,open=!chosen.open;
      for(const section of document.querySelectorAll('.sidebar-section'))section.open=section===chosen&&open;
    },{capture:true,signal});
  }
  window.DraredorDesktopSidebar={prepare,initialize};
})();
</script>
""";
        // Redirects, JSON and other non-page results pass through unchanged, with no buffering.
        if (context.Result is not PageResult) { await next(); return; }
        // The original stream is kept so the finally block can restore it even if rendering
        // throws.
        var response = context.HttpContext.Response; var original = response.Body;
        // The page renders into memory so its full HTML can be edited; await using disposes the
        // buffer once the method ends.
        await using var buffer = new MemoryStream(); response.Body = buffer;
        // Rendering leaves the buffer positioned at its end, so it is rewound before reading.
        try { await next(); buffer.Position = 0; string html = await new StreamReader(buffer).ReadToEndAsync();
            // Only when the model is the Turnos IndexModel with a non-null Current does the page
            // get the JSON context and cash-count assets. String.Replace acts on every occurrence
            // of the closing head tag, not just the first.
            if (context.Result is PageResult { Model: IndexModel { Current: { } cash } model }) { var payload = JsonSerializer.Serialize(new { id = cash.Id, version = cash.Version, expectedCashCents = model.Summary.ExpectedCashCents }); html = html.Replace("</head>", "<script id=\"desktop-cash-context\" type=\"application/json\">" + payload + "</script><link rel=\"stylesheet\" href=\"/desktop-cash-count.css\"><script src=\"/desktop-cash-count.js\" defer></script></head>", StringComparison.OrdinalIgnoreCase); }
            // The Sidebar script reads this meta tag as its secondary flag and uses it to remove
            // the samples link.
            if (context.HttpContext.Items.ContainsKey("desktop-network-client")) html = html.Replace("</head>", "<meta name=\"desktop-network-client\" content=\"true\"></head>", StringComparison.OrdinalIgnoreCase);
            // The environment variable must be exactly the string true, compared case-sensitively.
            // The print rule adds a banner before the body content, and the on-screen mark is
            // hidden when printing.
            if (Environment.GetEnvironmentVariable("DRAREDOR_TRAINING") == "true") { html = html.Replace("</head>", "<meta name=\"desktop-training\" content=\"true\"><style>.desktop-training-mark{position:fixed;bottom:8px;left:8px;z-index:2147483646;background:#fff1c9;color:#805114;border:1px solid #eed28a;border-radius:8px;padding:7px 12px;font:600 12px Segoe UI,sans-serif;pointer-events:none}@media print{body:before{content:'CAPACITACIÓN · SIN VALIDEZ · DATOS DE PRUEBA';display:block!important;font:bold 14px sans-serif;border:2px solid #333;padding:8px;margin-bottom:12px}.desktop-training-mark{display:none}}</style></head>", StringComparison.OrdinalIgnoreCase); html = html.Replace("</body>", "<div class=\"desktop-training-mark\" role=\"status\">CAPACITACIÓN · Tus datos reales están separados</div></body>", StringComparison.OrdinalIgnoreCase); }
            // The checkbox replacement needs this exact markup, compared ordinally. Adding name
            // and value makes the browser post RememberMe=true when the box is checked. The regex
            // matches the anchor case-insensitively with any attributes and rewrites it to open in
            // a new tab.
            if (context.HttpContext.Request.Path.Equals("/Account/Login", StringComparison.OrdinalIgnoreCase)) { html = html.Replace("<input type=\"checkbox\" class=\"ios-toggle-input\" />", "<input type=\"checkbox\" class=\"ios-toggle-input\" name=\"RememberMe\" value=\"true\" />", StringComparison.Ordinal); html = Regex.Replace(html, "<a\\b[^>]*>\\s*Conoce Draredor\\s*</a>", "<a href=\"https://draredor.example/\" target=\"_blank\" rel=\"noopener noreferrer\">Conoce Draredor</a>", RegexOptions.IgnoreCase); }
            // Only a bare opening head tag matches; one with attributes is not found, and then
            // nothing after this point is injected, including Head and Sidebar.
            int index = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            // dynamicHead stays empty for anonymous users or when no tenant is resolved, so those
            // pages get only Head and Sidebar.
            if (index >= 0) { string dynamicHead = ""; var tenants = context.HttpContext.RequestServices.GetRequiredService<TenantContext>();
                // The view revision comes from the tenant's stored state meta and defaults to "0".
                // For network clients, or when NetworkRuntime is enabled, the revision is replaced
                // by "revision:dirty", for example "12:5", and a watch flag is added.
                // GetAndStoreTokens issues an antiforgery request token for scripts to use. A
                // missing NameIdentifier claim encodes to null and yields an empty content
                // attribute. Adding 6, the length of "<head>", inserts right after the tag: in
                // "<html><head>" the index is 6 and insertion happens at 12.
                if (tenants.Current is not null && context.HttpContext.User.Identity?.IsAuthenticated == true) { var database = context.HttpContext.RequestServices.GetRequiredService<PosDbContext>(); var localState = await new StateStore(database).ReadAsync(tenants.Id); dynamicHead = "<meta name=\"desktop-view-revision\" content=\"" + System.Net.WebUtility.HtmlEncode(localState?.Meta.GetValueOrDefault("viewRevision") ?? "0") + "\"><meta name=\"desktop-view-method\" content=\"" + context.HttpContext.Request.Method + "\">"; if (context.HttpContext.Items.ContainsKey("desktop-network-client") || context.HttpContext.RequestServices.GetRequiredService<NetworkRuntime>().Enabled) { var revision = localState?.Meta.GetValueOrDefault("viewRevision") ?? "0"; var dirty = $"{revision}:{await Draredor.Desktop.Server.Sync.DirtyTracker.RevisionAsync(database, tenants.Id)}"; dynamicHead = "<meta name=\"desktop-network-watch\" content=\"true\"><meta name=\"desktop-view-revision\" content=\"" + System.Net.WebUtility.HtmlEncode(dirty) + "\"><meta name=\"desktop-view-method\" content=\"" + context.HttpContext.Request.Method + "\">"; } var antiforgery = context.HttpContext.RequestServices.GetRequiredService<IAntiforgery>().GetAndStoreTokens(context.HttpContext); dynamicHead += "<meta name=\"desktop-access-token\" content=\"" + System.Net.WebUtility.HtmlEncode(antiforgery.RequestToken) + "\"><meta name=\"desktop-access-user\" content=\"" + System.Net.WebUtility.HtmlEncode(context.HttpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value) + "\"><script src=\"/desktop-access.js\" defer></script>"; } html = html.Insert(index + 6, dynamicHead + Head + Sidebar); }
            // The stream is restored before writing, because writing to the buffer would discard
            // the output. ContentLength is cleared because the edited HTML no longer matches any
            // length set during rendering.
            response.Body = original; response.ContentLength = null; await response.WriteAsync(html, context.HttpContext.RequestAborted); }
        finally { response.Body = original; }
    }
}
