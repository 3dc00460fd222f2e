// PIN lock of the desktop: lock now, unlock or switch cashier with a PIN, and the inactivity
// check. The server decides whether the session is locked; this script only asks it.
(() => {
  'use strict';
  const token = document.querySelector('meta[name=desktop-access-token]')?.content || '';
  const post = (handler, values = {}) => {
    const body = new URLSearchParams(values);
    body.set('__RequestVerificationToken', token);
    return fetch('/DesktopAccess?handler=' + handler, { method: 'POST', body, headers: { Accept: 'application/json' } });
  };
  window.DraredorAccess = {
    async lock() { try { await post('Lock'); } finally { location.href = '/DesktopAccess'; } }
  };
  for (const button of document.querySelectorAll('[data-desktop-lock]'))
    button.addEventListener('click', () => window.DraredorAccess.lock());

  const form = document.querySelector('form[data-desktop-unlock]');
  form?.addEventListener('submit', async event => {
    event.preventDefault();
    const response = await fetch(form.action, { method: 'POST', body: new FormData(form), headers: { Accept: 'application/json' } });
    const result = response.ok ? await response.json()
      : { ok: false, message: response.status === 429 ? 'Demasiados intentos. Espera un minuto.' : 'No se pudo desbloquear. Actualiza la página.' };
    if (result.ok) { location.href = '/PuntoVenta'; return; }
    form.querySelector('[data-desktop-unlock-message]').textContent = result.message;
    form.elements.pin.value = '';
    form.elements.pin.focus();
  });

  if (location.pathname.toLowerCase() === '/desktopaccess') return;
  // Input since the last beat counts as activity; a locked answer sends the cashier to the PIN.
  let active = false;
  for (const type of ['pointerdown', 'keydown', 'wheel', 'touchstart'])
    addEventListener(type, () => { active = true; }, { passive: true });
  const beat = async () => {
    const sent = active; active = false;
    try {
      const response = await post('Activity', { active: String(sent) });
      if (response.status === 423 || (response.ok && (await response.json()).resumed)) { location.href = '/DesktopAccess'; return; }
    } catch { }
    setTimeout(beat, 20000);
  };
  setTimeout(beat, 20000);
})();
