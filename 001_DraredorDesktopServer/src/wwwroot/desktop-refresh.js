// Watches the view revision the server rendered into the page and, when the data changed
// (a sync applied, or another till on the network wrote), reloads or asks the cashier to.
(() => {
  'use strict';
  const meta = document.querySelector('meta[name=desktop-view-revision]');
  if (!meta) return;
  const watch = !!document.querySelector('meta[name=desktop-network-watch]');
  const posted = document.querySelector('meta[name=desktop-view-method]')?.content === 'POST';
  const notice = text => {
    const box = document.querySelector('.desktop-data-update') || document.body.appendChild(document.createElement('div'));
    box.className = 'desktop-data-update'; box.setAttribute('role', 'status'); box.textContent = text;
  };
  const busy = () => posted || document.querySelector('dialog[open]') ||
    document.activeElement?.matches('input,textarea,select');
  const check = async () => {
    try {
      const response = await fetch('/DesktopAccess?handler=ViewStatus', { headers: { Accept: 'application/json' } });
      if (response.ok) {
        const { revision } = await response.json();
        // Without the network watch only the applied revision (before the colon) is rendered.
        if ((watch ? revision : revision.split(':')[0]) !== meta.content) {
          if (busy()) { notice('Hay datos nuevos. Actualiza la página cuando termines.'); return; }
          notice('Actualizando con los datos nuevos…'); location.reload(); return;
        }
      }
    } catch { }
    setTimeout(check, watch ? 5000 : 15000);
  };
  setTimeout(check, watch ? 5000 : 15000);
})();
