/*
 * Backs up to authorized USB memories and serves the menu and toolbar handlers of the main window.
 * The list of authorized devices lives in a settings file, and each read-modify-write of it
 * happens under usbSettingsGate. Windows device-change messages and usbTimer lead to checks that
 * can show a banner offering a copy. Accepting the offer runs SaveBackupToUsbAsync, which makes a
 * local backup and then copies it to the memory while a progress dialog is shown. A pending device
 * task is recorded during the copy, so an interrupted copy is left as waiting. The fields
 * usbOffered, usbAnnounced, usbCopying, usbCopyCancellation and usbVolumeRoots are shared by the
 * banner, the copy flow, WndProc and the settings window. The remaining handlers point the
 * embedded browser at local pages or open other windows.
 */
using System.Globalization;
using System.Windows.Forms;
using System.IO.Compression;
using System.Text;
using System.Runtime.InteropServices;
using Draredor.Desktop.Brand;
using Draredor.Desktop.Network;
#pragma warning disable WFO5001
namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// A missing file gives a new settings object, while a file that exists but reads as null
    /// throws. Either way the result must have a non-null Devices list in which every Id is exactly
    /// 64 hex digits, or InvalidDataException is thrown. A single bad entry rejects the whole file.
    /// </summary>
    UsbBackupSettings ReadUsbSettings()
    {
        lock (usbSettingsGate) {
            var settings = File.Exists(UsbSettingsFile)
                ? NetworkFiles.Read<UsbBackupSettings>(UsbSettingsFile) ?? throw new InvalidDataException("No se pudo leer la autorización USB.")
                : new UsbBackupSettings();
            if (settings.Devices == null || settings.Devices.Any(d => d.Id.Length != 64 || !d.Id.All(Uri.IsHexDigit))) {
                throw new InvalidDataException("Revisa las memorias autorizadas.");
            }
            return settings;
        }
    }
    /// <summary>
    /// Read, change and write all run under one lock, so two changes cannot interleave.
    /// ReadUsbSettings takes the same lock again on the same thread, which a C# lock allows. If the
    /// read throws, neither the change nor the write runs, so a file that fails validation is never
    /// overwritten.
    /// </summary>
    void ChangeUsbSettings(Action<UsbBackupSettings> change)
    {
        lock (usbSettingsGate) {
            var settings = ReadUsbSettings();
            change(settings);
            NetworkFiles.Write(UsbSettingsFile, settings);
        }
    }
    /// <summary>
    /// Monitoring is only for a real local window. A training window or a network client stops the
    /// timer and hides any offer that is showing.
    /// </summary>
    void StartUsbMonitoring()
    {
        if (server.Training || server.IsNetworkClient) {
            usbTimer.Stop();
            usbNotice?.Hide();
            return;
        }
        usbTimer.Start();
    }

    /// <summary>
    /// The banner is built on first use and reused afterwards. Each call replaces usbOffered, so
    /// the save button always copies the most recently offered volume.
    /// </summary>
    void ShowUsbOffer(UsbVolume volume)
    {
        usbOffered = volume;
        if (usbNotice == null) {
            usbNotice = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.FromArgb(232, 245, 236), Padding = new Padding(8) };
            var layout = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            var text = new Label { Name = "usb-message", AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(5, 8, 10, 4) };
            var save = new Button { Text = "Guardar copia en USB", AutoSize = true };
            save.FlatStyle = FlatStyle.Flat;
            var later = new Button { Text = "Ahora no", AutoSize = true };
            later.FlatStyle = FlatStyle.Flat;
            // usbOffered is read when the button is clicked, not when the banner is built, and it
            // is captured before the await.
            save.Click += async (_, _) => { var selected=usbOffered; usbNotice.Hide(); if(selected!=null) await SaveBackupToUsbAsync(selected); };
            later.Click += (_, _) => usbNotice.Hide();
            layout.Controls.AddRange([text, save, later]);
            usbNotice.Controls.Add(layout);
            workspace.Controls.Add(usbNotice);
        }
        ((Label)usbNotice.Controls[0].Controls["usb-message"]!).Text = $"Memoria autorizada conectada: {volume.Label} ({volume.Root}).";
        usbNotice.Show();
        usbNotice.BringToFront();
    }

    /// <summary>
    /// usbCopying keeps a second copy from starting while one runs. Training and network-client
    /// modes never copy.
    /// </summary>
    async Task SaveBackupToUsbAsync(UsbVolume selected)
    {
        if (usbCopying || server.Training || server.IsNetworkClient) {
            return;
        }
        PendingDeviceTask? pending = null;
        var userCancelled = false;
        var copyInProgress = true;
        // The id goes into usbAnnounced. WndProc removes it when that volume's drive letter is
        // reported as removed.
        usbAnnounced.Add(selected.Id);
        usbCopying = true;
        usbNotice?.Hide();
        using var cancellation = new CancellationTokenSource();
        usbCopyCancellation = cancellation;
        // AutoSize is turned off on Mono; the fixed ClientSize applies there instead.
        var dialog = new Form { Text = "Respaldo en USB", ClientSize = new Size(500, 230), MinimumSize = new Size(480, 230), AutoSize = !OnMono, AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new("Segoe UI", 10F), BackColor = Color.FromArgb(245,250,247), Icon=BrandAssets.CreateIcon() };
        try {
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(24), ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new(SizeType.Percent,100F));
            for (var i=0;i<3;i++) layout.RowStyles.Add(new(SizeType.AutoSize));
            dialog.Controls.Add(layout);
            var message = new Label { Text = "Creando un respaldo actualizado de todos los negocios de este equipo…", AutoSize = true, MaximumSize=new(440,0) };
            var progress = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee, Height = 12 };
            var close = new Button { Text = "Cancelar", AutoSize = true };
            close.FlatStyle = FlatStyle.Flat;
            // The button has two roles. While the copy runs it cancels the token and marks the
            // cancel as the user's. Afterwards it closes the dialog.
            close.Click += (_, _) => {
                if (copyInProgress) {
                    userCancelled = true;
                    cancellation.Cancel();
                } else {
                    dialog.Close();
                }
            };
            layout.Controls.Add(message);layout.Controls.Add(progress);layout.Controls.Add(close);
            // Any close during the copy cancels it, but only a close by the user counts as a user
            // cancel. Other closes leave userCancelled false, so the finally block keeps the task
            // as waiting. The close is not stopped, and the form is disposed, which is why later
            // UI updates check IsDisposed.
            dialog.FormClosing += (_, eventArgs) => {
                if (copyInProgress) {
                    if (eventArgs.CloseReason == CloseReason.UserClosing) {
                        userCancelled = true;
                    }
                    cancellation.Cancel();
                }
            };
            dialog.Show(this);
            try {
                // The offer may be stale by now, so authorization and presence are checked again
                // before any work starts.
                var settings = ReadUsbSettings();
                if (!settings.Devices.Any(d => d.Id == selected.Id)) {
                    throw new IOException("Esta memoria ya no está autorizada.");
                }
                var currentVolumes = await Task.Run(UsbVolumes.Read);
                if (!currentVolumes.Any(d => d.Id == selected.Id)) {
                    throw new IOException("La memoria se desconectó. Vuelve a conectarla.");
                }
                // The task is saved as copying before the backup starts, so it is on record if the
                // process stops partway.
                pending = new PendingDeviceTask { Kind="usb", Scope=PendingDeviceTasks.Scope(server.DataRoot), UsbId=selected.Id, Title="Respaldo USB · "+selected.Label, State="copying", Attempts=1 };
                DeviceTasks.Save(pending);
                var archive = await server.BackupAsync(cancellation.Token);
                // The archive path is stored on the task as soon as the local backup exists.
                pending.LocalArchive = archive;DeviceTasks.Save(pending);
                var source = new FileInfo(Path.GetFullPath(archive));
                var root = Path.GetFullPath(Path.Combine(server.DataRoot, "Backups")) + Path.DirectorySeparatorChar;
                // The archive must sit under DataRoot\Backups and be named Draredor-*.draredor. The
                // trailing separator on root stops a sibling folder such as "Backups2" from
                // passing the prefix test.
                if (!source.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                    !source.Exists || !source.Name.StartsWith("Draredor-", StringComparison.Ordinal) || source.Extension != ".draredor") {
                    throw new IOException("No se encontró el respaldo protegido generado.");
                }
                // The server's mode can change during the backup await; the archive stays local
                // and nothing is copied.
                if (server.IsNetworkClient) {
                    throw new IOException("La conexión del equipo cambió. El respaldo quedó guardado en este equipo.");
                }
                // Progress created on the UI thread posts each report back to it. Percent is
                // clamped, so 120 shows as 100 and -5 as 0. Reports that arrive after the dialog
                // was closed are dropped.
                var feedback = new Progress<(int Percent,string Text)>(state => {
                    if (dialog.IsDisposed) return;
                    progress.Style = ProgressBarStyle.Continuous;
                    progress.Value = Math.Clamp(state.Percent,0,100);
                    message.Text = state.Text;
                });
                // The copy runs on a pool thread. In the code below, Item1 is the file name shown
                // under Draredor\Respaldos, and when Item2 is false a note about the last-copy
                // date in preferences is added.
                var saved = await Task.Run(() => UsbCopyAsync(selected, source, cancellation.Token, feedback), cancellation.Token);
                // pending is cleared after Complete, so the finally block does not save the
                // finished task again as waiting.
                DeviceTasks.Complete(pending.Id);
                pending = null;
                if (!dialog.IsDisposed) { progress.Style = ProgressBarStyle.Continuous; progress.Value = 100; message.Text = $"Copia verificada en {selected.Root}Draredor\\Respaldos\\{saved.Item1}. También conservamos el respaldo local."+(saved.Item2?"":" No se pudo actualizar la fecha de última copia en las preferencias."); close.Text="Listo"; }
            } catch (OperationCanceledException) {
                if (!dialog.IsDisposed) { message.Text = "Copia cancelada. Puedes consultar los respaldos que se hayan generado en este equipo."; progress.Style = ProgressBarStyle.Continuous;close.Text="Cerrar"; }
            } catch (Exception ex) {
                if (!dialog.IsDisposed) { message.Text = ex is UnauthorizedAccessException ? "No se puede escribir en la memoria. Revisa sus permisos o protección contra escritura." : ex.Message + " Revisa la conexión y el espacio de la memoria. Los respaldos locales se conservan."; progress.Style = ProgressBarStyle.Continuous; close.Text="Cerrar"; }
            } finally {
                // A non-null pending here means the copy failed or was cancelled after the task
                // was saved. A user cancel removes the task. Anything else stores it as waiting,
                // with Next set 15 seconds from now and an error text. Storage errors are ignored
                // so the flags below are still reset.
                if (pending != null) {
                 try {
                  if (userCancelled) { DeviceTasks.Complete(pending.Id);}
                    else { pending.State="waiting"; pending.Next=DateTimeOffset.UtcNow.AddSeconds(15); pending.Error="Copia interrumpida. Se reintentará al recuperar la memoria autorizada."; DeviceTasks.Save(pending); }
                 } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                // Resetting these lets the next offer or button start a new copy.
                copyInProgress=false;usbCopying=false;usbCopyCancellation=null;
            }
            // The method waits until the user closes the result dialog, so the outer finally
            // disposes it only after that. RunContinuationsAsynchronously keeps that disposal from
            // running inside the FormClosed handler itself.
            if (!dialog.IsDisposed && dialog.Visible) {
                var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                dialog.FormClosed += (_, _) => finished.TrySetResult();
                await finished.Task;
            }
        } finally {
            dialog.Dispose();
        }
    }

    /// <summary>
    /// These are the Win32 WM_DEVICECHANGE message and its DBT_DEVICEARRIVAL and
    /// DBT_DEVICEREMOVECOMPLETE event codes.
    /// </summary>
    const int WmDeviceChange=0x0219, DbtDeviceArrival=0x8000, DbtDeviceRemoveComplete=0x8004;
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        // The base handler runs first, so the form's normal message handling is unchanged; only
        // device-change messages that carry a payload go further.
        if (message.Msg != WmDeviceChange || message.LParam == IntPtr.Zero || IsDisposed) return;
        var eventCode=message.WParam.ToInt64();
        if(eventCode!=DbtDeviceArrival && eventCode!=DbtDeviceRemoveComplete) return;
        // LParam points to a DEV_BROADCAST_HDR: the size is at offset 0 and the device type at
        // offset 4. Type 2 is DBT_DEVTYP_VOLUME, and 18 bytes covers the volume structure up to
        // its unit mask.
        if (Marshal.ReadInt32(message.LParam) < 18 || Marshal.ReadInt32(message.LParam,4)!=2) return;
        if(eventCode==DbtDeviceRemoveComplete){
         // The volume unit mask sits at offset 12, and bit 0 stands for drive A. A root of "E:\"
         // gives 'E'-'A' = 4, so its id is dropped when bit 4 (value 16) is set. usbVolumeRoots
         // comes from the settings window's last Reload.
         var mask=(uint)Marshal.ReadInt32(message.LParam,12);
         foreach(var pair in usbVolumeRoots){
          if(pair.Value.Length>0 && (((int)mask & (1 << (char.ToUpperInvariant(pair.Value[0])-'A')))!=0)) usbAnnounced.Remove(pair.Key);
         }
         // If the offered memory's letter was just removed, the banner is hidden.
         if(usbOffered!=null && !usbAnnounced.Contains(usbOffered.Id)) usbNotice?.Hide();
        }
        // Both arrival and removal queue UsbCheckAsync on the message loop instead of running it
        // inside WndProc. The returned task is discarded.
        if(IsHandleCreated && !server.Training && !server.IsNetworkClient) BeginInvoke(new Action(()=>_=UsbCheckAsync()));
    }
    /// <summary>
    /// Only one settings window exists at a time; a second request activates the open one.
    /// </summary>
    void ShowUsbBackupSettings()
    {
        if (server.Training || server.IsNetworkClient) return;
        var existing=usbSettingsWindow;
        if(existing!=null && !existing.IsDisposed){usbSettingsWindow.Activate();return;}
        var dialog = new Form { Text = "Draredor · Memorias USB autorizadas", ClientSize = new Size(620, 490), MinimumSize=new Size(570,460), StartPosition = FormStartPosition.CenterParent, Font = new("Segoe UI", 10F), BackColor=Color.FromArgb(245,250,247), Icon=BrandAssets.CreateIcon() };
        usbSettingsWindow=dialog;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var layout = new TableLayoutPanel { Dock=DockStyle.Top, AutoSize=true, Padding=new(24), ColumnCount=1 };
        layout.ColumnStyles.Add(new(SizeType.Percent,100F)); scroll.Controls.Add(layout); dialog.Controls.Add(scroll);
        layout.Controls.Add(new Label { Text="Tu respaldo también puede ir contigo", AutoSize=true, MaximumSize=new(550,0), Font=new("Segoe UI", 15F, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text="Autoriza una memoria y Draredor te ofrecerá guardar una copia cuando la conectes. El respaldo incluye todos los negocios de este equipo y sus fotos: conserva la memoria en un lugar seguro.", AutoSize=true, MaximumSize=new(550,0), Margin=new(0,12,0,15) });
        layout.Controls.Add(new Label { Text="Unidades USB o extraíbles conectadas", AutoSize=true });
        var connected = new ComboBox { Dock=DockStyle.Top, DropDownStyle=ComboBoxStyle.DropDownList, Margin=new(0,6,0,10) };
        layout.Controls.Add(connected);
        var actions = new FlowLayoutPanel { Dock=DockStyle.Top, AutoSize=true };
        var refresh = new Button { Text="Buscar memorias", AutoSize=true };
        var authorize = new Button { Text="Autorizar memoria", AutoSize=true };
        var copy = new Button { Text="Guardar copia ahora", AutoSize=true };
        actions.Controls.AddRange([refresh, authorize, copy]);
        layout.Controls.Add(actions);
        layout.Controls.Add(new Label { Text="Memorias autorizadas en este equipo", AutoSize=true, Margin=new(0,18,0,6) });
        var allowed = new ListBox { Dock=DockStyle.Top, Height=110, HorizontalScrollbar=true };
        layout.Controls.Add(allowed);
        var forget = new Button { Text="Retirar autorización seleccionada", AutoSize=true, Margin=new(0,8,0,10) };
        layout.Controls.Add(forget);
        var status = new Label { AutoSize=true, MaximumSize=new(550,0), Text="Buscando unidades…" };
        layout.Controls.Add(status);
        var loading = false;
        // Drives are read off the UI thread and settings are read fresh, and both lists are filled
        // from them. usbVolumeRoots is rebuilt for WndProc. On an IOException or
        // InvalidDataException the drive list is emptied, copy is disabled and the reason is
        // shown. Refresh is enabled again in every case.
        async Task Reload()
        {
            loading=true;
            refresh.Enabled=false;
            try{
                var drives = await Task.Run(UsbVolumes.Read);
                var settings = ReadUsbSettings();
                connected.BeginUpdate();
                connected.Items.Clear(); connected.Items.AddRange(drives.Cast<object>().ToArray());
                connected.EndUpdate();
                allowed.BeginUpdate();
                allowed.Items.Clear(); allowed.Items.AddRange(settings.Devices.OrderBy(d=>d.Label).Cast<object>().ToArray());
                allowed.EndUpdate();
                usbVolumeRoots.Clear();foreach(var row in drives)usbVolumeRoots[row.Id]=row.Root;
                if (connected.Items.Count > 0) connected.SelectedIndex = 0;
                authorize.Enabled = connected.SelectedItem is UsbVolume;
                // Copy is enabled only when the selected drive's id is in the authorized list.
                copy.Enabled = connected.SelectedItem is UsbVolume selected && settings.Devices.Any(d=>d.Id==selected.Id);
                status.Text = drives.Count == 0 ? "No hay unidades USB o extraíbles conectadas." : settings.Devices.Count == 0 ? "Elige una unidad y autorízala para activar este equipo." : "Si conectas una memoria autorizada, Draredor te lo hará saber.";
            }catch(IOException){
                connected.BeginUpdate();
                connected.Items.Clear();
                connected.EndUpdate();
                status.Text="Revisa el permiso del equipo para leer las memorias e intenta de nuevo.";
                copy.Enabled=false;
            }catch(InvalidDataException ex){
                connected.BeginUpdate();
                connected.Items.Clear();
                connected.EndUpdate();
                status.Text=ex.Message;
                copy.Enabled=false;
            }finally{
                loading=false;
                refresh.Enabled=true;
            }
        }
        refresh.Click += async (_, _) => await Reload();
        // Each change of selection rereads the settings, so an authorization made elsewhere is
        // reflected here.
        connected.SelectedIndexChanged += (_, _) => { authorize.Enabled=connected.SelectedItem is UsbVolume; var current=ReadUsbSettings();copy.Enabled=connected.SelectedItem is UsbVolume selected && current.Devices.Any(d=>d.Id==selected.Id); };
        allowed.SelectedIndexChanged += (_, _) => forget.Enabled=allowed.SelectedItem!=null;
        authorize.Click += async (_, _) => {
            if(!(connected.SelectedItem is UsbVolume row))return;
            // The limit is 512 MiB, 536,870,912 bytes. A volume with an unknown FreeBytes skips
            // this check.
            if(row.FreeBytes is long free && free < 512L*1024*1024){
             MessageBox.Show(dialog,"Esta memoria está casi llena. Autorízala cuando tenga espacio para guardar el respaldo actual.","Draredor",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
            }
            var output=new StringBuilder();
            try{
             // A missing root throws DirectoryNotFoundException, which is caught as an
             // IOException, so the status reads "No se pudo verificar esta memoria: …".
             if(!Directory.Exists(row.Root))throw new DirectoryNotFoundException();
             var settings=ReadUsbSettings();
             // An id that is already authorized is not added twice; the lists are just refreshed.
             if(settings.Devices.Any(d=>d.Id==row.Id)){await Reload();return;}
             const int maxDevices=4;
             // The limit is checked against the list as read here; a fifth memory is refused with
             // a message telling the user to remove one.
             if(settings.Devices.Count>=maxDevices)throw new InvalidOperationException($"Este equipo ya tiene {maxDevices} memorias autorizadas. Retira una que ya no uses antes de agregar otra.");
             // The invariant culture keeps the stored date as yyyy-MM-dd whatever the system's
             // regional settings.
             var authorization=new AuthorizedUsb{Id=row.Id,Label=row.Label, AuthorizedOn=DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)};
             ChangeUsbSettings(s=>s.Devices.Add(authorization));
             MessageBox.Show(dialog,$"{row.Root} está autorizada.","Draredor",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }catch(UnauthorizedAccessException){
             output.AppendLine("");
             output.AppendLine("No se pudo activar esta memoria. Revisa que no esté protegida contra escritura y sea de confianza.");
            }catch(InvalidOperationException ex){
             output.AppendLine("");output.Append(ex.Message);
            }catch(IOException ex){
             output.AppendLine("");
             output.AppendLine("No se pudo verificar esta memoria: " + ex.Message);
            }catch(InvalidDataException ex){
             output.AppendLine("");
             output.AppendLine(ex.Message);
            } finally {
             // Reload rewrites status, so any error text collected above is put back after it.
             // With no error, Reload's own text stays.
             await Reload();
             status.Text=output.Length>0 ? output.ToString() : status.Text;
            }
        };
        forget.Click += async (_, _) => {
            if(!(allowed.SelectedItem is AuthorizedUsb row))return;
            if(MessageBox.Show(dialog,$"¿Retirar {row.Label}? Podrás autorizarla de nuevo después.","Retirar autorización",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)==DialogResult.OK){
             // A file that fails validation shows its own message; any other failure shows a
             // generic message plus the error. The lists are reloaded in both cases.
             try{ChangeUsbSettings(s=>s.Devices.RemoveAll(d=>d.Id==row.Id));}catch(InvalidDataException ex){MessageBox.Show(dialog,ex.Message,"Draredor",MessageBoxButtons.OK,MessageBoxIcon.Warning);}catch(Exception ex){MessageBox.Show(dialog,"No se pudo actualizar la lista: "+ex.Message,"Draredor",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
             await Reload();
            }
        };
        // This goes through the same guarded copy flow as the banner, then reloads so the lists
        // match the result.
        copy.Click += async (_, _) => {
            if (connected.SelectedItem is not UsbVolume selected) { status.Text="Conecta una memoria autorizada y elígela en la lista."; return; }
            await SaveBackupToUsbAsync(selected);
            await Reload();
        };
        // The first load waits until the window is shown, so the drive scan does not delay it
        // appearing.
        dialog.Shown += async (_, _) => { try { await Reload(); } catch (IOException) { status.Text = "Revisa las unidades autorizadas e intenta de nuevo."; } catch (InvalidDataException ex) { status.Text = ex.Message; } };
        // Clearing the field lets the next request build a new window. The USB timer is started
        // again on close.
        dialog.FormClosed += (_, _) => { usbSettingsWindow=null; usbTimer.Start(); };
        dialog.Show(this);
    }

    List<PendingDeviceTask> ReadDeviceTasks() => DeviceTasks.Read();
    /// <summary>
    /// Unknown states are returned unchanged.
    /// </summary>
    internal static string Label(string state)=>state switch{"waiting"=>"Esperando conexión","ready"=>"Lista para revisar","review"=>"Revisión necesaria","preparing"=>"Preparando","sending"=>"Enviando a Windows","copying"=>"Copiando",_=>state};
    /// <summary>
    /// Times are shifted to a fixed UTC-5 offset, with no daylight-saving rule, so 15:00 UTC shows
    /// as 10:00. Text that does not parse shows as "Sin sincronizar".
    /// </summary>
    internal static string Time(string value)=>DateTimeOffset.TryParse(value,out var time)?time.ToOffset(TimeSpan.FromHours(-5)).ToString("dd/MM/yyyy HH:mm"):"Sin sincronizar";

    void NavigateHome(object? sender, EventArgs eventArgs)
    {
        NavigateHome();
    }


    void RestoreHistory(object? sender, EventArgs eventArgs)
    {
        // Navigation happens only once the local server has an address and WebView2 is
        // initialized; otherwise the click does nothing.
        if (server.Address is not null && browser.CoreWebView2 is not null) browser.CoreWebView2.Navigate(new Uri(server.Address,"/DesktopRestore").AbsoluteUri);
    }

    // The same handler stands in MainWindow.DeviceTasks, which the toolbar uses.
    void OpenDeviceTasksItem(object? sender, EventArgs eventArgs)
    {
        ShowDeviceTasks();
    }

    void DeviceDiagnostics(object? sender, EventArgs eventArgs)
    {
        ShowEquipmentDiagnostics();
    }

    void RestoreDataFromSettingssample(object? sender, EventArgs eventArgs)
    {
        var current = browser.Source;
        // Only pages that IsLocal accepts and whose host ends in .localhost get the samples page;
        // other pages ignore the click.
        if (current is not null && IsLocal(current.AbsoluteUri) && current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) {
            browser.CoreWebView2.Navigate(new Uri(current, "/DesktopSamples").AbsoluteUri);
        }
    }

    void OpenUsbBackupSettings(object? sender, EventArgs eventArgs)
    {
        ShowUsbBackupSettings();
    }

    void OpenRestoreFolder(object? sender, EventArgs eventArgs)
    {
        OpenFolder(server.DataRoot);
    }

    void UpdateApplication(object? sender, EventArgs eventArgs)
    {
        UpdateApplication();
    }

    void SyncCenter(object? sender, EventArgs eventArgs)
    {
        // The sync center needs the server address and an initialized browser, like the restore
        // history page.
        if (server.Address is not null && browser.CoreWebView2 is not null) browser.CoreWebView2.Navigate(new Uri(server.Address,"/DesktopSyncCenter").AbsoluteUri);
    }

    void SettleDraredorOnline(object? sender, EventArgs eventArgs)
    {
        var current = browser.Source;
        // The click does nothing on a page that is not local; a local page outside a business gets
        // a hint instead.
        if (current is null || !IsLocal(current.AbsoluteUri)) return;
        if (!current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) {
            MessageBox.Show(this, "Abre tu negocio para activar Online.", "Online", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        browser.CoreWebView2.Navigate(new Uri(current, "/DesktopOnline").AbsoluteUri);
    }

    void UseSyncBinding(object? sender, EventArgs eventArgs)
    {
        var current = browser.Source;
        // The checks are the same as for Online: a local page is required, and a business host
        // ending in .localhost.
        if (current is null || !IsLocal(current.AbsoluteUri)) return;
        if (!current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) {
            MessageBox.Show(this, "Abre tu negocio para configurar su sincronización.", "Sincronización", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        browser.CoreWebView2.Navigate(new Uri(current, "/DesktopSync").AbsoluteUri);
    }

    async void NewProductShortcut(object? sender, EventArgs eventArgs)
    {
        var current = browser.Source;
        // The shortcut works only on /PuntoVenta, and the script leaves the page alone while any
        // dialog element is open.
        if (current is null || !IsLocal(current.AbsoluteUri) || current.AbsolutePath != "/PuntoVenta") return;
        await browser.CoreWebView2.ExecuteScriptAsync(
            "if(!document.querySelector('dialog[open]'))location.assign('/Productos/Crear');");
    }

    async void LockVisibleData(object? sender, EventArgs eventArgs)
    {
        var current = browser.Source;
        // Only pages of an open business can be locked.
        if (current is null || !IsLocal(current.AbsoluteUri) || !current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return;
        // When the page has no DraredorAccess object, it falls back to the access page.
        await browser.CoreWebView2.ExecuteScriptAsync(
            "if(window.DraredorAccess){window.DraredorAccess.lock();}else{location.href='/DesktopAccess';}");
    }

    void OpenTraining(object? sender, EventArgs eventArgs)
    {
        // Only one training window is kept; a later click brings the existing one forward.
        if (trainingWindow is { IsDisposed: false }) {
            trainingWindow.Activate();
            return;
        }
        // The training window is a separate MainWindow in training mode, which skips the USB
        // features above.
        trainingWindow = new MainWindow(true);
        trainingWindow.Show(this);
    }

    void BackupHistory(object? sender, EventArgs eventArgs)
    {
        // This opens the backup history page of the local server, under the same readiness checks
        // as the other server pages.
        if (server.Address is not null && browser.CoreWebView2 is not null) browser.CoreWebView2.Navigate(new Uri(server.Address,"/DesktopBackups").AbsoluteUri);
    }

    async void BackupData(object? sender, EventArgs eventArgs)
    {
        await BackupAsync();
    }

    async void RestoreBackup(object? sender, EventArgs eventArgs)
    {
        await RestoreAsync(null);
    }

    async void ShowRecoveryCode(object? sender, EventArgs eventArgs)
    {
        // The file picker starts in DataRoot\Backups, where local backups are made. Any failure
        // while reading the chosen file is reported through ShowError.
        using var file=new OpenFileDialog{Title="Elegir una copia para consultar su código",Filter="Respaldo protegido Draredor (*.draredor)|*.draredor",InitialDirectory=Path.Combine(server.DataRoot,"Backups")};
        if(file.ShowDialog(this)!=DialogResult.OK)return;
        try{await ShowBackupRecoveryCodeAsync(file.FileName);}catch(Exception ex){ShowError(ex);}
    }
}
#pragma warning restore WFO5001
