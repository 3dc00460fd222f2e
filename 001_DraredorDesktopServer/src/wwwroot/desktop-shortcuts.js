// Keyboard shortcut of the desktop point of sale: F2 goes to the product search.
(() => {
  'use strict';
  addEventListener('keydown', event => {
    if (event.key !== 'F2' || document.querySelector('dialog[open]')) return;
    const search = document.getElementById('product-search');
    if (!search) return;
    event.preventDefault(); search.focus(); search.select();
  });
})();
