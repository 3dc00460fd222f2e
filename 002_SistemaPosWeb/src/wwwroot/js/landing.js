(()=>{
'use strict';
const $=(selector,root=document)=>root.querySelector(selector);
const $$=(selector,root=document)=>[...root.querySelectorAll(selector)];
const open=dialog=>{if(dialog&&!dialog.open)dialog.showModal();};

// Platform dialogs: [data-platform-open="key"] opens dialog#platform-key; the close button or a click on the backdrop closes it.
document.addEventListener('click',event=>{
  const target=event.target instanceof Element?event.target:null;if(!target)return;
  const opener=target.closest('[data-platform-open]');
  if(opener){open(document.getElementById('platform-'+opener.dataset.platformOpen));return;}
  if(target.closest('[data-platform-close]')){target.closest('dialog')?.close();return;}
  if(target.matches('dialog.landing-platform-dialog'))target.close();
});

// Sales demo over the markup of _LandingDemo.
const demo=$('[data-sales-demo]');if(!demo)return;
const money=value=>'$'+String(Math.round(Math.max(0,value))).replace(/\B(?=(\d{3})+(?!\d))/g,'.');
const number=input=>{const value=parseFloat(String(input?.value??'').replace(',','.'));return isFinite(value)&&value>0?value:0;};
const fold=text=>text.normalize('NFD').replace(/[\u0300-\u036f]/g,'').toLowerCase().trim();
const products=new Map($$('[data-demo-add]',demo).map(button=>{
  const info=$('.landing-demo-product-info',button);
  const stockLabel=$('.landing-demo-picture small',button);
  const product={button,key:button.dataset.demoAdd,name:$('strong',info).textContent.trim(),category:$('small',info).textContent.trim(),
    code:$(':scope>span:not(.landing-demo-product-bottom)',info)?.textContent.trim()||'',price:Number($('b',button).textContent.replace(/\D/g,''))||0,
    stock:parseInt(stockLabel?.textContent,10)||Infinity,stockLabel};
  return [product.key,product];
}));
const lines=new Map();// key -> quantity
const el={search:$('[data-demo-search]',demo),noResults:$('[data-demo-no-results]',demo),lines:$('[data-demo-lines]',demo),empty:$('[data-demo-empty]',demo),
  customer:$('[data-demo-customer]',demo),vat:$('[data-demo-vat]',demo),vatRate:$('[data-demo-vat-rate]',demo),vatIncluded:$('[data-demo-vat-included]',demo),
  tipMode:$('[data-demo-tip-mode]',demo),tipPercent:$('[data-demo-tip-percent]',demo),tipAmount:$('[data-demo-tip-amount]',demo),
  delivery:$('[data-demo-delivery]',demo),deliveryAmount:$('[data-demo-delivery-amount]',demo),cash:$('[data-demo-cash]',demo),received:$('[data-demo-received]',demo),
  change:$('[data-demo-change]',demo),charge:$('[data-demo-charge]',demo),hint:$('[data-demo-payment-hint]',demo),receipt:$('[data-demo-receipt]',demo)};
let category='';

const filter=()=>{
  const term=fold(el.search?.value||'');let shown=0;
  for(const product of products.values()){
    const visible=(!category||product.category===category)&&(!term||fold(product.name+' '+product.code+' '+product.category).includes(term));
    product.button.hidden=!visible;if(visible)shown++;
  }
  if(el.noResults)el.noResults.hidden=shown>0;
};
const method=()=>$('input[name="landing-demo-payment"]:checked',demo)?.value||'Efectivo';
const totals=()=>{
  let subtotal=0,count=0;
  for(const [key,quantity] of lines){subtotal+=products.get(key).price*quantity;count+=quantity;}
  const rate=el.vat?.checked?number(el.vatRate):0,included=!!el.vatIncluded?.checked;
  const vat=rate?(included?subtotal-subtotal/(1+rate/100):subtotal*rate/100):0;
  const mode=el.tipMode?.value||'none';
  const tip=!lines.size?0:mode==='percent'?subtotal*number(el.tipPercent)/100:mode==='manual'?number(el.tipAmount):0;
  const delivery=lines.size&&el.delivery?.checked?number(el.deliveryAmount):0;
  const total=Math.round(subtotal+(included?0:vat)+tip+delivery);
  return {subtotal,count,rate,included,vat:Math.round(vat),tip:Math.round(tip),delivery:Math.round(delivery),total};
};
const setText=(selector,text)=>{const node=$(selector,demo);if(node)node.textContent=text;};
const showRow=(selector,visible)=>{const node=$(selector,demo);if(node)node.hidden=!visible;};
const make=(tag,className,text)=>{const node=document.createElement(tag);if(className)node.className=className;if(text!=null)node.textContent=text;return node;};
const button=(text,label,action,key)=>{const node=make('button',action==='remove'?'landing-demo-remove':'',text);node.type='button';node.setAttribute('aria-label',label);node.dataset.demoLine=action;node.dataset.key=key;return node;};

const render=()=>{
  el.lines.replaceChildren(...[...lines].map(([key,quantity])=>{
    const product=products.get(key),item=make('li','landing-demo-line'),info=make('div');
    info.append(make('strong',null,product.name),make('small',null,money(product.price)+' c/u'));
    const qty=make('div','landing-demo-qty');
    qty.append(button('−','Quitar un '+product.name,'dec',key),make('span',null,quantity),button('+','Agregar un '+product.name,'inc',key));
    item.append(info,qty,make('strong',null,money(product.price*quantity)),button('×','Eliminar '+product.name,'remove',key));
    return item;
  }));
  for(const product of products.values())if(product.stockLabel&&isFinite(product.stock))product.stockLabel.textContent=(product.stock-(lines.get(product.key)||0))+' disponibles';
  el.empty.hidden=lines.size>0;el.lines.hidden=!lines.size;
  const t=totals(),cash=method()==='Efectivo',received=number(el.received);
  setText('[data-demo-subtotal]',money(t.subtotal));
  showRow('[data-demo-vat-row]',t.rate>0&&lines.size>0);
  setText('[data-demo-vat-label]','('+t.rate+'%'+(t.included?', incluido':'')+')');
  setText('[data-demo-vat-value]',money(t.vat));
  showRow('[data-demo-tip-row]',t.tip>0);setText('[data-demo-tip-value]',money(t.tip));
  showRow('[data-demo-delivery-row]',t.delivery>0);setText('[data-demo-delivery-value]',money(t.delivery));
  setText('[data-demo-total]',money(t.total));
  if(el.cash)el.cash.hidden=!cash;
  if(el.change)el.change.textContent=money(received-t.total);
  const short=cash&&received<t.total;
  if(el.charge)el.charge.disabled=!lines.size||short;
  if(el.hint)el.hint.textContent=!lines.size?'':short?'Faltan '+money(t.total-received)+' por recibir.':cash?'Cambio: '+money(received-t.total)+'.':'Pago con '+method().toLowerCase()+'.';
  const fields=el.tipMode?.value;
  showRow('[data-demo-tip-percent-field]',fields==='percent');showRow('[data-demo-tip-amount-field]',fields==='manual');
  showRow('[data-demo-delivery-field]',!!el.delivery?.checked);
};
const change=(key,delta)=>{
  const product=products.get(key);if(!product)return;
  const quantity=Math.min((lines.get(key)||0)+delta,product.stock);
  if(quantity>0)lines.set(key,quantity);else lines.delete(key);
  render();
};
const reset=()=>{lines.clear();if(el.received)el.received.value='';render();};

demo.addEventListener('click',event=>{
  const target=event.target instanceof Element?event.target:null;if(!target)return;
  const add=target.closest('[data-demo-add]');if(add){change(add.dataset.demoAdd,1);return;}
  const line=target.closest('[data-demo-line]');
  if(line){const action=line.dataset.demoLine;change(line.dataset.key,action==='inc'?1:action==='dec'?-1:-Infinity);return;}
  const chip=target.closest('[data-demo-category]');
  if(chip){category=chip.dataset.demoCategory;for(const other of $$('[data-demo-category]',demo))other.setAttribute('aria-pressed',String(other===chip));filter();return;}
  if(target.closest('[data-demo-reset]')){reset();return;}
  if(target.closest('[data-demo-charge]')){charge();return;}
  if(target.closest('[data-demo-receipt-close]')){el.receipt?.close();return;}
  if(target.closest('[data-demo-print]')){document.body.classList.add('landing-printing');window.print();document.body.classList.remove('landing-printing');return;}
  if(target.closest('[data-demo-new]')){el.receipt?.close();reset();}
});
el.search?.addEventListener('input',filter);
demo.addEventListener('input',event=>{if(event.target!==el.search)render();});
demo.addEventListener('change',render);

const charge=()=>{
  const t=totals();if(!lines.size)return;
  const pay=method(),received=number(el.received),receipt=el.receipt;if(!receipt)return;
  if(pay==='Efectivo'&&received<t.total)return;
  $('[data-demo-receipt-date]',receipt).textContent='Fecha: '+new Date().toLocaleString('es-CO');
  $('[data-demo-receipt-customer]',receipt).textContent='Cliente: '+(el.customer?.value||'Consumidor final');
  $('[data-demo-receipt-lines]',receipt).replaceChildren(...[...lines].map(([key,quantity])=>{
    const product=products.get(key),row=make('tr');
    row.append(make('td',null,product.name),make('td',null,quantity),make('td',null,money(product.price*quantity)));
    return row;
  }));
  const rows=[['Subtotal',t.subtotal]];
  if(t.rate)rows.push(['IVA '+t.rate+'%'+(t.included?' (incluido)':''),t.vat]);
  if(t.tip)rows.push(['Propina voluntaria',t.tip]);
  if(t.delivery)rows.push(['Domicilio',t.delivery]);
  rows.push(['Total',t.total,'is-total'],['Medio de pago',pay]);
  if(pay==='Efectivo')rows.push(['Recibido',received],['Cambio',received-t.total]);
  $('[data-demo-receipt-totals]',receipt).replaceChildren(...rows.map(([label,value,className])=>{
    const row=make('div',className);row.append(make('span',null,label),make('span',null,typeof value==='number'?money(value):value));return row;
  }));
  setText('[data-demo-summary]',t.count+' producto(s) · '+money(t.total)+' · '+pay);
  open(receipt);
};

filter();render();
})();
