/*
 * Holds a script block that adapts the web sidebar for the desktop host, and rewrites the site
 * script to use it. The block removes desktop administration links and adds a sample-products link
 * except on network clients. It marks the current link and keeps at most one section open. It also
 * rebuilds the compact rail buttons. The rewritten site script calls `initialize` only if the
 * block's global is defined by then.
 */
namespace Draredor.Desktop.Server;

public static class DesktopSidebar
{
    /// <summary>
    /// The link with the longest matching path wins, after trailing slashes are stripped. For
    /// "/Ventas/Detalle", "/Ventas" (7 characters) beats "/" (1). "/" matches only itself or
    /// "/PuntoVenta". A rail click first opens a closed menu: a closed desktop menu, or a narrow
    /// window (760 or less) without an open sidebar. It then opens only its own section. Listeners
    /// are tied to the signal, so aborting it removes them.
    /// </summary>
    public const string Bootstrap = """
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
    public static string AdaptSiteScript(string source)
    {
        // Adds the cashier name from the meta tag, or "guest", to the cart storage key so cashiers
        // on one host keep separate carts. If the text is absent, nothing changes.
        source = source.Replace("'thanpos:pos-cart:'+location.host",
            "'thanpos:pos-cart:'+location.host+':cashier:'+(document.querySelector('meta[name=desktop-access-user]')?.content||'guest')", StringComparison.Ordinal);
        const string marker = "// Build compact navigation from the sections rendered for this user's permissions.";
        int start = source.IndexOf(marker, StringComparison.Ordinal);
        // The end search starts at the marker; when the marker is missing it starts at 0, but the
        // next check throws anyway.
        int end = source.IndexOf("receiptModal?.showModal();", start < 0 ? 0 : start, StringComparison.Ordinal);
        // Throws when either text is missing, since end is then -1 or below start.
        if (start < 0 || end < start) throw new InvalidOperationException("La estructura del menú web cambió. Revisa la adaptación de escritorio.");
        // Drops the text from the marker up to, but not including, the receipt call, which stays
        // in place.
        return source[..start] + "window.DraredorDesktopSidebar?.initialize(pageEvents.signal);\n" + source[end..];
    }
}
