using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Draredor.Desktop.Server.Sync;
using SistemaPos.Web.Data;
using SistemaPos.Web.Tenancy;

namespace Draredor.Desktop.Server;

public enum BackupKind { Manual, Daily, BeforeUpdate }

/// <summary>MiraLin.js makes PRG behavior the framework default. The local
/// shell is one native-like surface: document pages still navigate fully (CSRF,
/// sync and filter URLs remain authoritative), while keeping a single script
/// execution context and leaving the form responsible for its normal POST.</summary>
public static class DesktopNavigation
{
    /// <summary>
    /// Turns off MiraLin's own navigation and makes each same-origin visit a full page load; visits
    /// to other origins are dropped. Each nomina or turnos tab set shows the tab marked active, or
    /// its first tab, and hides the other panels; a set without buttons or panels is skipped.
    /// </summary>
    public const string Script = """
(()=>{
  'use strict';
  window.MiraLinNavigation=false;
  window.DraredorLocalDocumentNavigation=true;
  document.addEventListener('miralin:visit',event=>{
    const target=new URL(event.detail.url,location.href);
    if(target.origin===location.origin)location.assign(target.href);
  });
  function initTabs(){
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
  }
  initTabs();
})();
""";
}
