// Cash count when closing a shift: counts bills and coins or takes the total, and posts the
// fields that the server's DesktopCashCount checks with the close.
(() => {
  'use strict';
  const context = JSON.parse(document.getElementById('desktop-cash-context')?.textContent || 'null');
  const form = document.querySelector('form input[name="ShiftId"]')?.form;
  if (!context || !form || form.elements.ShiftId.value !== context.id) return;
  const pieces = [['B100000', 'Billete $100.000', 10000000], ['B50000', 'Billete $50.000', 5000000], ['B20000', 'Billete $20.000', 2000000],
    ['B10000', 'Billete $10.000', 1000000], ['B5000', 'Billete $5.000', 500000], ['B2000', 'Billete $2.000', 200000], ['B1000', 'Billete $1.000', 100000],
    ['M1000', 'Moneda $1.000', 100000], ['M500', 'Moneda $500', 50000], ['M200', 'Moneda $200', 20000], ['M100', 'Moneda $100', 10000], ['M50', 'Moneda $50', 5000]];
  const money = cents => (cents / 100).toLocaleString('es-CO', { style: 'currency', currency: 'COP', maximumFractionDigits: 2 });
  const hidden = (name, value) => { const input = document.createElement('input'); input.type = 'hidden'; input.name = name; input.value = value; form.append(input); return input; };
  hidden('DesktopCashClose', 'true');
  hidden('DesktopExpected', String(context.expectedCashCents));
  hidden('DesktopShiftVersion', context.version);
  const counted = hidden('DesktopPieces', '{}');
  const box = document.createElement('div'); box.className = 'desktop-cash-count';
  box.innerHTML = '<fieldset><legend>Forma de conteo</legend><label><input type="radio" name="DesktopCountMode" value="total" checked> Total contado</label> <label><input type="radio" name="DesktopCountMode" value="denominations"> Billetes y monedas</label></fieldset>' +
    '<div class="desktop-cash-pieces" hidden>' + pieces.map(([key, label]) => `<label>${label}<input type="number" min="0" max="1000000" step="1" value="0" data-piece="${key}"></label>`).join('') + '</div>' +
    '<p class="desktop-cash-difference"></p><label><input type="checkbox" name="DesktopCountConfirmed" value="true" required> Revisé el conteo del efectivo</label>';
  const amount = form.elements.ClosingAmount;
  amount.closest('label').after(box);
  const grid = box.querySelector('.desktop-cash-pieces'), difference = box.querySelector('.desktop-cash-difference');
  const update = () => {
    const byPieces = form.elements.DesktopCountMode.value === 'denominations';
    grid.hidden = !byPieces; amount.readOnly = byPieces;
    if (byPieces) {
      const counts = {}; let total = 0;
      for (const input of grid.querySelectorAll('[data-piece]')) {
        const count = Math.max(0, Math.trunc(Number(input.value) || 0));
        if (count) { counts[input.dataset.piece] = count; total += count * pieces.find(p => p[0] === input.dataset.piece)[2]; }
      }
      counted.value = JSON.stringify(counts); amount.value = (total / 100).toFixed(2);
    }
    const cents = Math.round((Number(amount.value) || 0) * 100), off = cents - context.expectedCashCents;
    difference.textContent = 'Esperado ' + money(context.expectedCashCents) + ' · ' + (off === 0 ? 'Cuadra' : (off > 0 ? 'Sobrante ' : 'Faltante ') + money(Math.abs(off)));
    difference.classList.toggle('is-off', off !== 0);
    // An observation is required when the count does not match.
    if (form.elements.Note) form.elements.Note.required = off !== 0;
  };
  form.addEventListener('input', update); form.addEventListener('change', update); update();
})();
