// MiraLin (web): remembers the last page visited. The desktop serves its own copy of this file.
(()=>{
  'use strict';
  try{localStorage.setItem('miralin:visit',location.pathname+location.search);}catch{}
  // Tab sets ([data-nomina-tab]/[data-turnos-tab]) show the active tab, or the first, and hide the other panels.
  for(const kind of ['nomina','turnos']){
    const buttons=[...document.querySelectorAll(`[data-${kind}-tab]`)];
    const panels=[...document.querySelectorAll(`[data-${kind}-panel]`)];
    if(!buttons.length||!panels.length)continue;
    const activate=name=>{
      for(const button of buttons){const active=button.dataset[`${kind}Tab`]===name;button.classList.toggle('is-active',active);button.setAttribute('aria-selected',String(active));}
      for(const panel of panels)panel.hidden=panel.dataset[`${kind}Panel`]!==name;
    };
    for(const button of buttons)button.addEventListener('click',()=>activate(button.dataset[`${kind}Tab`]));
    activate((buttons.find(button=>button.classList.contains('is-active'))||buttons[0]).dataset[`${kind}Tab`]);
  }
})();
