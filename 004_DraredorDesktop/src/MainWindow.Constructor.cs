using System.Runtime.CompilerServices;
using Draredor.Desktop.Brand;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace Draredor.Desktop;

internal sealed partial class MainWindow : Form
{
    // Mono's Windows Forms has no Control.DeviceDpi nor DpiChanged; there the window stays at 96 DPI.
    // It also lays out a form that sizes itself (AutoSize) at nothing, so there dialogs keep their ClientSize.
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// The main window (training false) or the practice window (true), each with its own server.
    /// </summary>
    public MainWindow(bool training)
    {
        // The server is created first because the title and the toolbar items disabled below both
        // read its IsNetworkClient flag.
        server = new LocalProcess(training);
        deviceBrowsers = new HashSet<CoreWebView2>();
        usbSettingsGate = new object();
        usbAnnounced = new HashSet<string>();
        usbVolumeRoots = new Dictionary<string, string>();
        // The timers are created and wired here but none is started in the constructor. Sync ticks
        // every 2 s, and USB and device checks every 5 s.
        syncTimer = new WinFormsTimer { Interval = 2000 };
        usbTimer = new WinFormsTimer { Interval = 5000 };
        deviceTimer = new WinFormsTimer { Interval = 5000 };
        syncTimer.Tick += Refresh;
        usbTimer.Tick += Usb;
        deviceTimer.Tick += DeviceTimerTick;

        Text = training ? "Draredor · Capacitación" : server.IsNetworkClient ? "Draredor · Caja en red local" : "Draredor";
        Icon = BrandAssets.CreateIcon();
        Font = new Font("Segoe UI", 9.5F);
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 250, 247);

        browser = new WebView2 { Dock = DockStyle.Fill };
        loadingText = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 13F),
            ForeColor = Color.FromArgb(49, 79, 61),
            Text = training ? "Preparando el negocio de práctica…" : "Abriendo Draredor…"
        };
        appLoading = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 250, 247) };
        appLoading.Controls.Add(loadingText);
        backgroundSync = new ProgressBar { Dock = DockStyle.Top, Height = 8, Style = ProgressBarStyle.Marquee };
        var cancelSync = new Button { Text = "Cancelar sincronización", AutoSize = true, Dock = DockStyle.Bottom, FlatStyle = FlatStyle.Flat };
        cancelSync.Click += Cancel;
        syncPause = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(40), BackColor = Color.FromArgb(245, 250, 247) };
        syncPause.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12F),
            Text = "Sincronizando tus negocios. Podrás seguir en un momento."
        });
        // Docked children are laid out starting from the last one added. The cancel button and
        // progress bar therefore take the bottom and top edges, and the message label fills what
        // remains.
        syncPause.Controls.Add(backgroundSync);
        syncPause.Controls.Add(cancelSync);
        workspace = new Panel { Dock = DockStyle.Fill };
        workspace.Controls.Add(browser);
        workspace.Controls.Add(syncPause);
        workspace.Controls.Add(appLoading);
        // The loading panel, the sync pause panel and the browser all fill the workspace. Bringing
        // the loading panel to the front keeps it covering the other two.
        appLoading.BringToFront();

        // With Dock None and AutoSize off, the toolbar gets its size and position only from
        // LayoutToolsHandle. Enabled is false, so every item starts disabled.
        toolbar = new ToolStrip
        {
            Dock = DockStyle.None, AutoSize = false, GripStyle = ToolStripGripStyle.Hidden, Renderer = new DesktopToolbarRenderer(),
            Padding = new Padding(6, 0, 6, 0), Enabled = false
        };
        var newProduct = Button("Nuevo producto", NewProductShortcut);
        newProduct.Visible = false;
        devicePending = Button("Pendientes", OpenDeviceTasks);
        devicePending.Visible = false;
        var backups = new ToolStripSplitButton("Respaldos");
        backups.ButtonClick += BackupHistory;
        backups.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("Respaldar ahora", BackupData), Item("Restaurar un respaldo…", RestoreBackup),
            Item("Ver el código de una copia…", ShowRecoveryCode), Item("Restaurar negocios", RestoreHistory),
            Item("Memorias USB…", OpenUsbBackupSettings), Item("Abrir la carpeta de datos", OpenRestoreFolder)
        });
        var printing = new ToolStripDropDownButton("Impresión");
        printing.DropDownItems.AddRange(new ToolStripItem[] { Item("Elegir impresora…", ChoosePrinter), Item("Reimprimir último comprobante", Reprint) });
        var equipment = new ToolStripDropDownButton("Equipo");
        var trainingItem = Item("Capacitación", OpenTraining);
        trainingItem.Visible = !training;
        equipment.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("Centro de sincronización", SyncCenter), Item("Productos de prueba", RestoreDataFromSettingssample),
            new ToolStripSeparator(),
            Item("Administrar caja principal", NetworkShare), Item("Conectar a una caja principal…", Client),
            Item("Tareas pendientes", OpenDeviceTasks), Item("Diagnóstico del equipo", DeviceDiagnostics),
            new ToolStripSeparator(),
            trainingItem, Item("Actualizar Draredor…", UpdateApplication)
        });
        var exit = Button("Salir", ExitApp);
        exit.Alignment = ToolStripItemAlignment.Right;
        var logout = Button("Cerrar sesión", Logout);
        logout.Alignment = ToolStripItemAlignment.Right;
        toolbar.Items.AddRange(new ToolStripItem[]
        {
            Button("Inicio", NavigateHome), Button("Ventas", Sales), newProduct, Button("Cambiar cajero", GoHome),
            Button("Bloquear", LockVisibleData), new ToolStripSeparator(),
            Button("Online", SettleDraredorOnline), Button("Sincronización", UseSyncBinding), backups, printing, equipment,
            devicePending, exit, logout
        });
        // The practice server refuses these pages, and a joined till leaves them to the main one.
        foreach (var item in toolbar.Items.OfType<ToolStripItem>().Where(item => item.Text is "Online" or "Sincronización" or "Respaldos"))
            item.Enabled = !training && !server.IsNetworkClient;
        // Items are matched by their visible Text, so renaming one of these captions drops it from
        // its filter. Only a joined till disables these two entries; the practice window keeps
        // them.
        foreach (var item in equipment.DropDownItems.OfType<ToolStripItem>().Where(item => item.Text is "Productos de prueba" or "Administrar caja principal"))
            item.Enabled = !server.IsNetworkClient;
        toolsHandleBar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(247, 251, 249) };
        toolsHandleBar.Controls.Add(toolbar);
        Controls.Add(workspace);
        // The top bar is added after the workspace, so it is docked first and the workspace fills
        // the space below it.
        Controls.Add(toolsHandleBar);

        // newProduct is a local, so it reaches the navigation handler through the NavigationScope
        // object.
        browser.NavigationCompleted += new NavigationScope { newProduct = newProduct, owner = this }.OnNavigationCompleted;
        Load += Loaded;
        FormClosing += WindowClosing;
        FormClosed += WindowClosed;
        Resize += WindowResized;
        // The DpiChanged and DeviceDpi references live in their own non-inlined methods. On Mono,
        // where those members are missing, the JIT then compiles them only if they are called.
        if (!OnMono) ListenForDpiChanges();
        // This runs once here so the toolbar has a size before the first Resize or DPI event.
        LayoutToolsHandle();
    }

    private static ToolStripButton Button(string text, EventHandler click)
    {
        var button = new ToolStripButton(text);
        button.Click += click;
        return button;
    }

    private static ToolStripMenuItem Item(string text, EventHandler click) => new(text, null, click);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ListenForDpiChanges() => DpiChanged += FormDpiChanged;

    private int WindowDpi() => OnMono ? 96 : ReadDeviceDpi();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int ReadDeviceDpi() => DeviceDpi;
}
