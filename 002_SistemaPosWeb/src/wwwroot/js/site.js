(()=>{
'use strict';
const pageEvents=new AbortController();
const signal=pageEvents.signal;
// Saved POS cart key; the POS page reads window.posCartKey.
const cartKey='thanpos:pos-cart:'+location.host;
window.posCartKey=cartKey;
// Only a receipt rendered with data-open="true" is opened on load.
const receiptModal=document.querySelector('dialog[data-receipt-modal][data-open="true"]');
const menuKey='miralin:menu-open';
const body=document.body;
const sidebar=document.querySelector('.sidebar');
const toggle=document.querySelector('[data-menu-toggle]');
const small=()=>matchMedia('(max-width:760px)').matches;
const openDialog=dialog=>{if(dialog&&!dialog.open)dialog.showModal();};

// Menu: body.menu-closed on wide screens, .sidebar.open on small ones.
const syncToggle=()=>{
  const open=small()?!!sidebar?.classList.contains('open'):!body.classList.contains('menu-closed');
  toggle?.setAttribute('aria-expanded',String(open));
  toggle?.setAttribute('aria-label',open?'Cerrar menú':'Abrir menú');
};
try{if(localStorage.getItem(menuKey)==='false')body.classList.add('menu-closed');}catch{}
toggle?.addEventListener('click',()=>{
  if(small())sidebar?.classList.toggle('open');
  else{const closed=body.classList.toggle('menu-closed');try{localStorage.setItem(menuKey,String(!closed));}catch{}}
  syncToggle();
},{signal});
syncToggle();

// Today's date in the header.
const headerTime=document.querySelector('.header-date time');
if(headerTime){
  const now=new Date();
  headerTime.textContent=now.toLocaleDateString('es-CO',{weekday:'long',day:'numeric',month:'long'});
  headerTime.dateTime=now.toISOString().slice(0,10);
}

// Toasts hide after a few seconds or on click.
for(const toast of document.querySelectorAll('.toast')){
  const hide=()=>{toast.classList.add('is-hiding');setTimeout(()=>toast.remove(),300);};
  setTimeout(hide,5000);toast.addEventListener('click',hide,{signal});
}

// Dialogs: [data-open-dialog="id"] opens #id, [data-close-dialog] closes its dialog.
document.addEventListener('click',event=>{
  const target=event.target instanceof Element?event.target:null;if(!target)return;
  const close=target.closest('[data-close-dialog],[data-close-vet-dialog]');
  if(close){close.closest('dialog')?.close();return;}
  const opener=target.closest('[data-open-dialog]');
  if(opener){openDialog(document.getElementById(opener.dataset.openDialog));return;}
  if(target.closest('[data-open-patient]')){openDialog(document.getElementById('patient-dialog'));return;}
  // Servicios/Espacios buttons.
  const space=target.closest('[data-open-service-space]');
  if(space){openDialog(document.getElementById(space.dataset.openServiceSpace==='chair'?'service-chair-dialog':'service-space-dialog'));return;}
  const editSpace=target.closest('[data-edit-service-space]');
  if(editSpace){
    const set=(id,value)=>{const input=document.getElementById(id);if(input)input.value=value||'';};
    set('edit-service-space-id',editSpace.dataset.id);set('edit-service-space-original',editSpace.dataset.name);set('edit-service-space-name',editSpace.dataset.name);
    openDialog(document.getElementById('service-edit-space-dialog'));return;
  }
  const editChair=target.closest('[data-edit-service-chair]');
  if(editChair){
    const set=(id,value)=>{const input=document.getElementById(id);if(input)input.value=value||'';};
    set('edit-service-chair-id',editChair.dataset.id);set('edit-service-chair-name',editChair.dataset.name);set('edit-service-chair-space',editChair.dataset.space);
    openDialog(document.getElementById('service-edit-chair-dialog'));
  }
},{signal});

// Forms marked as loading/processing disable their submit buttons once submitted.
document.addEventListener('submit',event=>{
  const form=event.target;
  if(event.defaultPrevented||!(form instanceof HTMLFormElement)||!form.matches('[data-loading-form],[data-processing-form]'))return;
  form.classList.add('is-processing');
  // Disabled after the submit so the clicked button's name and value are still sent.
  setTimeout(()=>{for(const button of form.querySelectorAll('button[type=submit],button:not([type]),input[type=submit]'))button.disabled=true;},0);
},{signal});

// Client-side sorting for .sort-header[data-sort-column] when the page has no handler of its own.
const cellValue=text=>{const digits=text.replace(/[^\d,-]/g,'').replace(',','.');return /\d/.test(digits)&&/^[\s$\d.,%-]+$/.test(text)?Number(digits):NaN;};
const compare=(a,b)=>{const x=cellValue(a),y=cellValue(b);return !isNaN(x)&&!isNaN(y)?x-y:a.localeCompare(b,'es',{numeric:true,sensitivity:'base'});};
document.addEventListener('click',event=>{
  const header=event.target instanceof Element?event.target.closest('.sort-header[data-sort-column]'):null;
  if(!header||event.defaultPrevented)return;
  const table=header.closest('table');if(!table?.tBodies[0])return;
  event.preventDefault();
  const column=Number(header.dataset.sortColumn);
  const direction=table.dataset.sortColumn===String(column)&&table.dataset.sortDirection==='1'?-1:1;
  table.dataset.sortColumn=column;table.dataset.sortDirection=direction;
  const rows=[...table.tBodies[0].rows].filter(row=>!row.querySelector('td[colspan]'));
  rows.sort((a,b)=>compare((a.cells[column]?.textContent||'').trim(),(b.cells[column]?.textContent||'').trim())*direction).forEach(row=>table.tBodies[0].appendChild(row));
  for(const other of table.querySelectorAll('.sort-header')){other.classList.toggle('is-sorted',other===header);const icon=other.querySelector('span');if(icon)icon.textContent=other===header?(direction===1?'↑':'↓'):'↕';}
},{signal});

// Veterinaria lists: [data-vet-search], [data-vet-sort] and [data-vet-count] over [data-vet-row] rows.
const vetRows=name=>[...document.querySelectorAll(`[data-vet-row="${name}"]`)];
const vetCount=name=>{const count=document.querySelector(`[data-vet-count="${name}"]`);if(count)count.textContent=vetRows(name).filter(row=>!row.hidden).length+' registro(s)';};
for(const input of document.querySelectorAll('[data-vet-search]')){
  const name=input.dataset.vetSearch;
  input.addEventListener('input',()=>{const term=input.value.trim().toLocaleLowerCase('es');for(const row of vetRows(name))row.hidden=!!term&&!row.textContent.toLocaleLowerCase('es').includes(term);vetCount(name);},{signal});
  vetCount(name);
}
for(const button of document.querySelectorAll('[data-vet-sort]')){
  button.addEventListener('click',()=>{
    const name=button.dataset.vetSort,key=button.dataset.key,rows=vetRows(name);if(!rows.length)return;
    const direction=button.dataset.direction==='1'?-1:1;button.dataset.direction=direction;
    rows.sort((a,b)=>compare(a.dataset[key]||'',b.dataset[key]||'')*direction).forEach(row=>row.parentElement.appendChild(row));
  },{signal});
}

// Build compact navigation from the sections rendered for this user's permissions.
const sections=[...document.querySelectorAll('.sidebar details.sidebar-section')];
const cleanPath=value=>value.replace(/\/+$/,'')||'/';
const here=cleanPath(location.pathname);
let activeLink=null,best=-1;
for(const link of document.querySelectorAll('.sidebar a.nav-item[href]')){
  const url=new URL(link.href,location.href);if(url.origin!==location.origin)continue;
  const target=cleanPath(url.pathname);
  const matches=target===here||(target==='/'&&here==='/PuntoVenta')||(target!=='/'&&here.startsWith(target+'/'));
  if(matches&&target.length>best){activeLink=link;best=target.length;}
}
if(activeLink){activeLink.classList.add('active');activeLink.setAttribute('aria-current','page');}
for(const section of sections)section.open=!!activeLink&&section.contains(activeLink);
const rail=document.querySelector('[data-rail-sections]');
if(rail){
  rail.replaceChildren();
  for(const section of sections){
    const label=section.querySelector('.section-summary-label'),summary=section.querySelector('summary');
    if(!label||!summary)continue;
    const button=document.createElement('button');
    button.type='button';button.title=label.textContent.trim();button.setAttribute('aria-label',button.title);
    button.classList.toggle('is-active',section.contains(activeLink));
    const icon=label.querySelector('svg');if(icon)button.append(icon.cloneNode(true));
    button.addEventListener('click',()=>{
      const closed=small()?!sidebar?.classList.contains('open'):body.classList.contains('menu-closed');
      if(closed)toggle?.click();
      for(const other of sections)other.open=other===section;
      summary.focus({preventScroll:true});
    },{signal});
    rail.append(button);
  }
}
receiptModal?.showModal();
})();
