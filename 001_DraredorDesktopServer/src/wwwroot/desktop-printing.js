// Receipt printing through the desktop window: the "Imprimir" link of a sale asks the shell to
// print it on the chosen printer. Outside the shell the link opens the printable page as usual.
(() => {
  'use strict';
  const webview = window.chrome?.webview;
  const selector = 'a[href*="/Ventas/Imprimir?"]';
  const pending = new Map();
  const send = link => {
    const sale = Number(new URL(link.href, location.href).searchParams.get('id'));
    if (!webview || !(sale > 0)) return false;
    const request = crypto.randomUUID().replaceAll('-', '');
    pending.set(request, link); link.dataset.desktopPrinting = 'true';
    webview.postMessage({ action: 'print-receipt', request, sale });
    return true;
  };
  webview?.addEventListener('message', event => {
    const reply = event.data;
    const link = reply?.type === 'receipt-print-result' ? pending.get(reply.request) : null;
    if (!link) return;
    pending.delete(reply.request); delete link.dataset.desktopPrinting;
    if (!reply.ok && reply.message) alert(reply.message);
  });
  document.addEventListener('click', event => {
    const link = event.target.closest(selector);
    if (link && send(link)) event.preventDefault();
  });
  window.DraredorPrinting = {
    reprint() {
      const link = document.querySelector('dialog[open] ' + selector) || document.querySelector(selector);
      if (link && !send(link)) window.open(link.href, '_blank', 'noopener');
    }
  };
})();
