/*
 * Runs the desktop window's embedded browser against a local server. Startup starts the server and
 * creates a WebView2 environment whose data lives under the server's data root, with a host rule
 * that sends every *.localhost name to 127.0.0.1. It then opens a home page chosen from training
 * mode, a saved network connection or the desktop page. Each browser core, main or popup, goes
 * through ConfigureBrowser, which tags local requests with the server token, refuses everything
 * else and hands outside links to the system shell. Backup, restore, logout and server restart
 * disable controls while they run, restore them in finally, and navigate home again.
 */
using System.Diagnostics;
using System.Text.Json;
using Draredor.Desktop.Brand;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// The 36-pixel bar height is scaled from the 96-DPI baseline, so at 144 DPI the bar is 54
    /// pixels high. A visible loading overlay is raised again so the resized bar does not cover it.
    /// </summary>
    private void LayoutToolsHandle()
    {
        var scale = WindowDpi() / 96f;
        toolsHandleBar.Height = (int)(36 * scale);
        toolbar.SetBounds(0, 0, toolsHandleBar.ClientSize.Width, toolsHandleBar.Height);
        if (appLoading.Visible) appLoading.BringToFront();
    }

    /// <summary>
    /// The server starts first because the environment's data folder sits under server.DataRoot,
    /// and NavigateHome only navigates once the server has an address and the core exists. The
    /// toolbar stays disabled until the browser is ready.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            await server.StartAsync();
            webEnvironment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(server.DataRoot, "Browser"),
                new CoreWebView2EnvironmentOptions("--host-resolver-rules=MAP *.localhost 127.0.0.1"));
            await browser.EnsureCoreWebView2Async(webEnvironment);
            ConfigureBrowser(browser.CoreWebView2);
            // Each completed navigation hides the loading overlay and keeps a visible sync-pause
            // panel above the page.
            browser.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                appLoading.Hide();
                if (syncPause.Visible) syncPause.BringToFront();
            };
            NavigateHome();
            syncTimer.Start();
            toolbar.Enabled = true;
            StartUsbMonitoring();
            StartDeviceMonitoring();
            // The update check runs unawaited and is skipped in training mode.
            if (!server.Training) _ = CheckForUpdatesOnStartupAsync();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // The already started server is stopped before the window closes.
            server.Stop();
            MessageBox.Show(this, "Este equipo necesita Microsoft Edge WebView2 Runtime. Instálalo y vuelve a abrir la versión de escritorio.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex)
        {
            ShowError(ex);
            Close();
        }
    }

    /// <summary>
    /// Runs unawaited from InitializeAsync, so only the network, cancellation, data and IO failures
    /// named in the filter are silenced. The IsDisposed check covers a window that closed while the
    /// check was pending.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        try
        {
            using var updates = new DesktopUpdates();
            var release = await updates.CheckAsync(CancellationToken.None);
            if (release is null || IsDisposed) return;
            var answer = MessageBox.Show(this,
                $"Hay una nueva versión de Draredor ({release.Version}).\n\n{release.Notes ?? "Mejoras y correcciones para tu negocio."}\n\n¿Deseas instalarla ahora?",
                "Actualización disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer == DialogResult.Yes) UpdateApplication();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException)
        {
            // Si internet falla, la aplicación sigue funcionando sin avisar de actualizaciones.
        }
    }

    private bool IsLocal(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "http" &&
        (uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) &&
        uri.Port == server.Address?.Port;

    /// <summary>
    /// Main and popup cores are configured identically and each is added to deviceBrowsers.
    /// </summary>
    private void ConfigureBrowser(CoreWebView2 core)
    {
        deviceBrowsers.Add(core);
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // The "*" filter over all contexts routes every request through the handler below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            // webEnvironment is set before any core is configured. Local requests carry the server
            // token header, and any other request gets an empty 403 response instead of reaching
            // the network.
            if (IsLocal(e.Request.Uri)) e.Request.Headers.SetHeader("X-Draredor-Desktop", server.Token);
            else e.Response = webEnvironment!.CreateWebResourceResponse(Stream.Null, 403, "Local mode", "");
        };
        core.NavigationStarting += (_, e) =>
        {
            // Navigations that leave the local server are cancelled and passed to OpenExternal,
            // which drops any scheme other than https, mailto or tel.
            if (IsLocal(e.Uri) || e.Uri == "about:blank") return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Handled stops WebView2 from opening its own window. The deferral keeps the request
            // open until OpenPopupAsync sets NewWindow.
            e.Handled = true;
            if (!IsLocal(e.Uri)) { OpenExternal(e.Uri); return; }
            var deferral = e.GetDeferral();
            _ = OpenPopupAsync(e, deferral);
        };
        // Every permission request from a page is denied.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.WebMessageReceived += async (_, e) =>
        {
            // All three message handlers run for every message, and each one filters by sender
            // path. Here the path match is case-sensitive. Restart is also ignored in training
            // mode and on a network client.
            if (!IsLocal(e.Source) || new Uri(e.Source).AbsolutePath != "/DesktopNetwork" || server.Training || server.IsNetworkClient) return;
            try
            {
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                if (document.RootElement.TryGetProperty("action", out var action) && action.GetString() == "restart-network-host") await RestartLocalServerAsync();
            }
            catch (Exception ex) { ShowError(ex); }
        };
        core.WebMessageReceived += async (_, e) => await HandleReceiptPrintAsync(core, e);
        core.WebMessageReceived += async (_, e) =>
        {
            // Backup actions are accepted only from the /DesktopBackups page, matched without
            // regard to case.
            if (!IsLocal(e.Source) || !new Uri(e.Source).AbsolutePath.Equals("/DesktopBackups", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                using var message = JsonDocument.Parse(e.WebMessageAsJson);
                if (!message.RootElement.TryGetProperty("action", out var action) ||
                    action.GetString() is not ("restore-backup" or "backup-recovery-code")) return;
                // A missing or non-string "name" makes GetProperty or GetString throw, and the
                // catch below shows that error.
                var name = message.RootElement.GetProperty("name").GetString();
                // The name must be a bare file name shaped like "Draredor-….draredor". This stops path
                // segments from selecting a file outside Backups.
                if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name ||
                    !name.StartsWith("Draredor-", StringComparison.Ordinal) ||
                    !name.EndsWith(".draredor", StringComparison.OrdinalIgnoreCase)) return;
                // The trailing separator keeps the prefix check from matching a sibling folder
                // such as Backups2. For example, the name Draredor-a.draredor resolves to
                // <root>\Backups\Draredor-a.draredor and passes.
                var backupRoot = Path.GetFullPath(Path.Combine(server.DataRoot, "Backups")) + Path.DirectorySeparatorChar;
                var archive = Path.GetFullPath(Path.Combine(backupRoot, name));
                if (!archive.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(archive))
                    throw new IOException("No se encontró el respaldo. Actualiza la lista y vuelve a intentarlo.");
                if (action.GetString() == "backup-recovery-code")
                    await ShowBackupRecoveryCodeAsync(archive);
                else
                    await RestoreAsync(archive);
            }
            catch (Exception ex) { ShowError(ex); }
        };
    }

    /// <summary>
    /// The outer finally completes the deferral whether or not the popup was built, so the
    /// new-window request never stays pending. NewWindow must be assigned before that completion.
    /// </summary>
    private async Task OpenPopupAsync(CoreWebView2NewWindowRequestedEventArgs args, CoreWebView2Deferral deferral)
    {
        try
        {
            try
            {
                var popup = new Form
                {
                    Text = "Draredor · Comprobante",
                    Width = 1000, Height = 800, StartPosition = FormStartPosition.CenterParent,
                    Icon = BrandAssets.CreateIcon()
                };
                var view = new WebView2 { Dock = DockStyle.Fill };
                popup.Controls.Add(view);
                await view.EnsureCoreWebView2Async(webEnvironment);
                ConfigureBrowser(view.CoreWebView2);
                args.NewWindow = view.CoreWebView2;
                // The popup's WebView2 is disposed together with its form.
                popup.FormClosed += (_, _) => view.Dispose();
                popup.Show(this);
            }
            catch (Exception ex) { ShowError(ex); }
        }
        finally { deferral.Complete(); }
    }

    private async void NavigateHome()
    {
        try
        {
            if (server.Address is not null && browser.CoreWebView2 is not null)
                browser.CoreWebView2.Navigate(server.Training ? await server.TrainingEntryAsync()
                    // A joined till opens its business on the main till, which refuses it the equipment pages.
                    : NetworkConnection.Load(server.DataRoot) is { } joined ? $"http://{joined.Slug}.localhost:{server.Address.Port}/PuntoVenta"
                    : new Uri(server.Address, "/Desktop").AbsoluteUri);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Installation proceeds only when the update dialog returns OK with an installer path.
    /// </summary>
    private void UpdateApplication()
    {
        using var updater = new UpdateWindow();
        if (updater.ShowDialog(this) != DialogResult.OK || updater.InstallerPath is null) return;
        try
        {
            // UseShellExecute is false so that ArgumentList and the added environment variable are
            // passed to the installer.
            var startInfo = new ProcessStartInfo(updater.InstallerPath)
            {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(updater.InstallerPath)!
            };
            // The installer receives this process id to wait on, plus the data root through
            // DRAREDOR_LOCAL_DATA. The window closes right after launch so that this process can
            // exit.
            startInfo.ArgumentList.Add("--update");
            startInfo.ArgumentList.Add("--wait-for");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.Environment["DRAREDOR_LOCAL_DATA"] = server.DataRoot;
            // Disposing the Process object releases only the handle, not the installer process.
            using var installation = Process.Start(startInfo) ?? throw new IOException("No se pudo abrir el instalador.");
            Close();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Logout first submits the page's own logout form. ExecuteScriptAsync returns the JSON text of
    /// the result, so success reads as the string "true".
    /// </summary>
    private async Task LogoutAsync()
    {
        var core = browser.CoreWebView2;
        if (core is null) return;
        try
        {
            const string submitLogoutForm =
                """
                (()=>{
                  const form=document.querySelector('form.header-logout-form')||document.querySelector('form[action*="/Account/Login"][action*="handler=Logout"]');
                  if(!form)return false;
                  form.requestSubmit();return true;
                })()
                """;
            if (await core.ExecuteScriptAsync(submitLogoutForm) == "true") return;

            // Si la página no muestra el formulario de cierre de sesión, se borra la
            // sesión del WebView y se vuelve a la pantalla de ingreso.
            core.CookieManager.DeleteAllCookies();
            // On a business subdomain the fallback returns to that business's login page; anywhere
            // else it goes home.
            if (browser.Source is { } current && IsLocal(current.AbsoluteUri) && current.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            {
                core.Navigate(new Uri(current, "/Account/Login").AbsoluteUri);
                return;
            }
            NavigateHome();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// The server writes the archive into its own folder, and the dialog offers an extra copy.
    /// Copying is skipped when the chosen path is the archive itself, and an existing file is
    /// overwritten. The recovery code is shown even if the dialog is cancelled.
    /// </summary>
    private async Task BackupAsync()
    {
        toolbar.Enabled = false;
        try
        {
            var archive = await server.BackupAsync();
            using var dialog = new SaveFileDialog
            {
                Title = "Guardar una copia protegida del respaldo",
                Filter = "Respaldo protegido Draredor (*.draredor)|*.draredor",
                DefaultExt = "draredor", AddExtension = true, FileName = Path.GetFileName(archive)
            };
            if (dialog.ShowDialog(this) == DialogResult.OK && !string.Equals(Path.GetFullPath(dialog.FileName), archive, StringComparison.OrdinalIgnoreCase))
                File.Copy(archive, dialog.FileName, true);
            await ShowBackupRecoveryCodeAsync(archive);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { toolbar.Enabled = true; }
    }

    /// <summary>
    /// With no archive given, the user picks one, starting in the Backups folder.
    /// </summary>
    private async Task RestoreAsync(string? archive = null)
    {
        if (archive is null)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Seleccionar respaldo protegido Draredor",
                Filter = "Respaldo protegido Draredor (*.draredor)|*.draredor",
                InitialDirectory = Path.Combine(server.DataRoot, "Backups")
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            archive = dialog.FileName;
        }
        if (MessageBox.Show(this, "Se reemplazarán TODOS los negocios de este equipo por los del respaldo. Se conservará una copia de los datos actuales. ¿Continuar?",
            "Restaurar respaldo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        toolbar.Enabled = false;
        // Un WebView2 sigue usando el catálogo anterior aunque los archivos ya se
        // hayan restaurado. Se borran los datos del perfil antes de reabrir.
        browser.Enabled = false;
        try
        {
            // The current data is backed up first, which keeps the copy promised in the
            // confirmation message.
            await server.BackupAsync();
            string? restoreRecoveryCode = null;
            // When the server requires verification, the user is asked for a recovery code and the
            // restore is retried. Cancelling returns, and finally still restarts the server and
            // navigates home.
            while (true)
            {
                try
                {
                    await server.RestoreAsync(archive, restoreRecoveryCode);
                    break;
                }
                catch (BackupVerificationRequiredException verification)
                {
                    restoreRecoveryCode = AskBackupRecoveryCode(verification.Message);
                    if (restoreRecoveryCode is null) return;
                }
            }
            // Browsing data is cleared only after a successful restore.
            await browser.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            try
            {
                // The server is started again only if it has no address. If restarting or
                // navigating fails, the window closes.
                if (server.Address is null) await server.StartAsync();
                NavigateHome();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                Close();
            }
            toolbar.Enabled = true;
            browser.Enabled = true;
        }
    }

    private static void OpenFolder(string path)
    {
        // The folder is created when missing so the opener has something to show.
        Directory.CreateDirectory(path);
        // Outside Windows the desktop's opener shows the folder.
        Process.Start(new ProcessStartInfo(Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer.exe" : "xdg-open") { ArgumentList = { path }, UseShellExecute = true });
    }

    private static void OpenExternal(string url)
    {
        // Any other scheme, or text that is not a valid absolute URL, is ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "mailto" or "tel")
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void ShowError(Exception ex)
        => MessageBox.Show(this, ex.Message, "Draredor · Versión de escritorio", MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// The server is stopped and restarted with sync paused and the controls disabled. Finally
    /// re-enables everything and restarts USB and device monitoring even if the restart failed.
    /// </summary>
    private async Task RestartLocalServerAsync()
    {
        // Se reinicia el servidor local con los mismos datos.
        syncTimer.Stop();
        toolbar.Enabled = false;
        browser.Enabled = false;
        // NavigationCompleted also hides this overlay once the home page loads.
        appLoading.Show();
        appLoading.BringToFront();
        try
        {
            server.Stop();
            await server.StartAsync();
            NavigateHome();
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            browser.Enabled = true;
            toolbar.Enabled = true;
            appLoading.Hide();
            syncTimer.Start();
            StartUsbMonitoring();
            StartDeviceMonitoring();
        }
    }
}
