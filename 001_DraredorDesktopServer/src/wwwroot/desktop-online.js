// Shows the progress of a running synchronization with the web, from /desktop/api/sync-status.
(() => {
  'use strict';
  const chip = document.createElement('div');
  chip.className = 'desktop-online-status'; chip.setAttribute('role', 'status'); chip.hidden = true;
  document.body.append(chip);
  const poll = async () => {
    try {
      const response = await fetch('/desktop/api/sync-status', { headers: { Accept: 'application/json' } });
      if (response.ok) {
        const status = await response.json();
        const running = (status.progress || []).filter(item => item.phase !== 'ready');
        chip.hidden = !running.length && !status.cancelling;
        chip.textContent = status.cancelling ? 'Cancelando la sincronización…' : running.map(item => item.message).join(' · ');
      }
    } catch { }
    setTimeout(poll, 5000);
  };
  poll();
})();
