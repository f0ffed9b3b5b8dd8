/*
 * Starts the panel. Main picks the mode from the first command-line word: "--selftest" checks the
 * statistics, the CPU window, the RTSS writer and the overlay in a test folder; "--preview FOLDER"
 * shows the window with data kept in FOLDER, times the samples and writes screenshots there;
 * "--roblox" runs the Roblox capture check; anything else, or "--tray" to start hidden, runs the
 * panel. Each mode returns its exit code. A second start of this version only brings the first
 * window forward.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

partial class App
{
    static StackPanel panel;
    static string tab = "home";
    /// <summary>
    /// Tab keys, each the name of its menu button, and the heading Page shows for each, by position.
    /// </summary>
    static readonly string[] menu = { "home", "games", "power", "windows", "memory", "diagnostic", "benchmark", "history", "overlayPro", "graphics", "equipment", "systemLab", "profiles", "recovery", "apps", "cache", "settings", "account" };
    static readonly string[] titles = { "Início", "Biblioteca de jogos", "Energia", "Windows", "Memória", "Diagnóstico", "Benchmark", "Overlay e histórico", "Personalizar overlay", "Perfis gráficos", "Equipamento", "Laboratório do sistema", "Perfis do painel", "Recuperação", "Aplicativos", "Limpeza", "Configurações", "Conta" };
    static readonly Stopwatch samples = Stopwatch.StartNew();
    static long lastPlot = -1000;

    [STAThread]
    static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0] : "";
        if (mode == "--roblox") return VerifyRoblox();
        if (mode == "--selftest") return SelfTest();
        preview = mode == "--preview";
        if (preview)
        {
            if (args.Length < 2) return 2;
            Energy.dir = Path.GetFullPath(args[1]);
        }
        else
        {
            // The open request is per version; an older version still running keeps control and
            // this one starts in read mode until it exits.
            bool first; signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ForjadosPerformance_2.2.2_Abrir", out first);
            if (!first) { signal.Set(); return 0; }
            Acquire();
        }
        Energy.Init(); LoadSettings(); LoadTheme(); LoadOverlay();
        // Like DetectGame on gaining control: priorities and animations an earlier run left changed
        // go back (Energy.Init already restored its plan).
        if (ownsControl) { Priorities(true); RecoverFx(); }
        Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        LoadWindow(); panel = El<StackPanel>("controls");
        Hardware.Init(); if (Hardware.amd) El<System.Windows.Shapes.Path>("mark2").Data = El<System.Windows.Shapes.Path>("mark0").Data;
        Decorate();
        foreach (string item in menu) { El<Button>(item).Click += delegate { Page(item); }; }
        El<Button>("toggle").Click += delegate { auto = !auto; Save(); Page(tab); };
        El<Button>("hud").Click += delegate { overlayEnabled = !overlayEnabled; SaveExtras(); SyncHud(); if (tab == "history") Page(tab); };
        El<Button>("profile").Click += delegate { Page("account"); };
        Hotkeys();
        CpuThermal.Start(); ProbeData.Start();
        Hardware.Start(w.Dispatcher, delegate { Live(); RenderHudState(); });
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; timer.Tick += delegate { Tick(); }; timer.Start();
        User(); SyncHud(); Page("home");
        int code = 0;
        if (preview)
        {
            // Samples run for six seconds before the summary and the screenshots.
            string output = Energy.dir + Path.DirectorySeparatorChar;
            DispatcherTimer done = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            done.Tick += delegate {
                done.Stop();
                try { File.WriteAllText(output + "resumo.txt", "Prévia" + Summary()); Shot(output + "home.png"); PreviewThemes(output); CheckProfile(output); }
                catch (Exception ex) { File.WriteAllText(output + "falha.txt", ex.ToString()); code = 1; }
                app.Shutdown(code);
            };
            w.Show(); done.Start();
        }
        else
        {
            tray = new Forms.NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe), Text = "Forjados Performance", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
            tray.ContextMenuStrip.Items.Add("Abrir", null, delegate { Open(); });
            tray.ContextMenuStrip.Items.Add("Sair", null, delegate { quit = true; w.Close(); });
            tray.DoubleClick += delegate { Open(); };
            listener = ThreadPool.RegisterWaitForSingleObject(signal, delegate { w.Dispatcher.BeginInvoke(new Action(Open)); }, null, -1, false);
            // With background on, closing only hides to the tray; the tray's exit ends the panel.
            w.Closing += (s, e) => { if (background && !quit) { e.Cancel = true; Hide(); } };
            if (Array.IndexOf(args, "--tray") >= 0) new WindowInteropHelper(w).EnsureHandle(); else w.Show();
        }
        w.Closed += delegate { app.Shutdown(code); };
        try { code = app.Run(); }
        finally
        {
            timer.Stop(); if (listener != null) listener.Unregister(null); if (tray != null) tray.Dispose();
            Stop(); Hardware.Close(); ProbeData.Stop(); CpuThermal.Stop(); Frames.Join();
        }
        return code;
    }

    /// <summary>
    /// Loads the window and the brand image from the embedded resources, as VerifyRoblox does.
    /// </summary>
    static void LoadWindow()
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("UI")) w = (Window)XamlReader.Load(s);
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Brand"))
        { BitmapImage x = new BitmapImage(); x.BeginInit(); x.StreamSource = s; x.CacheOption = BitmapCacheOption.OnLoad; x.EndInit(); x.Freeze(); brandImage = x; }
    }

    /// <summary>
    /// Runs the self-checks in the Teste folder beside the Roblox one, in preview so nothing in
    /// Windows changes. Returns 0 when all pass; otherwise writes the failure to falha.txt there.
    /// </summary>
    static int SelfTest()
    {
        Energy.dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForjadosPerformance", "Teste");
        Directory.CreateDirectory(Energy.dir); preview = true;
        try { TestStats(); CpuWindow.Check(); Osd.Verify(); LoadWindow(); ApplyTheme(); SelfCheck(); return 0; }
        catch (Exception ex) { File.WriteAllText(Path.Combine(Energy.dir, "falha.txt"), ex.ToString()); return 1; }
    }
}
