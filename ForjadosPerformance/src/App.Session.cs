/*
 * Holds the game session's side work, the memory state and the frame step. FollowGame keeps the
 * hud on the game's screen; CloseSelected closes the approved apps when a game starts and Resume
 * reopens them when it ends; Priorities lowers approved apps that stay open and writes each change
 * to a file, so the next instance in control can undo it; Reduce and RecoverFx switch the Windows
 * client-area animations with the original kept in fxFile. RenderHudState is the frame step: it
 * reads the FPS, feeds the session, the hud and the benchmark, and stamps what the Roblox check
 * reads (frames arriving, foreground changes, hud size changes).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

partial class App
{
    static string game = "";
    static List<string> signals = new List<string>();
    static int seenTarget;
    /// <summary>
    /// Memory control: armed re-arms below threshold - 5, lastTrim is the last trim (UTC), ramMessage
    /// the memory page status. gaps and lag are the preview sample timings Summary reads.
    /// </summary>
    static bool armed = true;
    static DateTime lastTrim;
    static string ramMessage = "Nenhuma ação de memória nesta sessão.";
    static List<double> gaps = new List<double>(), lag = new List<double>();
    static string latestCores = "";
    /// <summary>
    /// Paths of the approved apps closed for the current match, reopened by Resume.
    /// </summary>
    static List<string> closed = new List<string>();
    /// <summary>
    /// Frame step state read by the Roblox check: stream runs while frames keep arriving,
    /// lastFrameTicks is the Stopwatch time of the newest batch, presents counts batches, raised
    /// flags a foreground change and forced a hud size change; the check clears them.
    /// </summary>
    static readonly Stopwatch stream = new Stopwatch();
    static long lastFrameTicks;
    static int presents, raised, forced;
    static IntPtr front;
    static double hudHeight;
    static string fxFile { get { return dataFile("animacoes22.txt"); } }
    static string priorityFile { get { return dataFile("prioridades22.txt"); } }
    [DllImport("dwmapi.dll")] static extern int DwmIsCompositionEnabled(out bool enabled);

    static class Power
    {
        [DllImport("kernel32.dll")] public static extern uint SetThreadExecutionState(uint flags);
        public const uint Continuous = 0x80000000, Disp = 0x2, Sys = 0x1;
    }

    static bool IsForeground(int pid) { int id; GetWindowThreadProcessId(GetForegroundWindow(), out id); return pid != 0 && id == pid; }
    /// <summary>
    /// Whether the hud window carries the extended style BuildHud adds (tool window, no activate,
    /// click-through).
    /// </summary>
    static string hookState { get { IntPtr h = hud == null ? IntPtr.Zero : new WindowInteropHelper(hud).Handle; return h == IntPtr.Zero ? "sem janela" : (ReadStyle(h, -20).ToInt64() & 0x080000A0) == 0x080000A0 ? "aplicado" : "ausente"; } }
    static string compositor { get { bool on; return DwmIsCompositionEnabled(out on) != 0 ? "indisponível" : on ? "DWM ativo" : "DWM inativo"; } }

    static void RenderHudState()
    {
        if (target != 0) lastFps = Frames.Read();
        if (Frames.fresh) { lastFrameTicks = Stopwatch.GetTimestamp(); Interlocked.Increment(ref presents); if (!stream.IsRunning) stream.Start(); }
        if (lastFps == null) stream.Reset();
        IntPtr now = GetForegroundWindow(); if (hud != null && now != front) { front = now; Interlocked.Exchange(ref raised, 1); }
        UpdateRun(lastFps);
        if (hud != null && hud.ActualHeight != hudHeight) { hudHeight = hud.ActualHeight; Interlocked.Exchange(ref forced, 1); }
        BenchTick(); FrameStatus();
    }
    /// <summary>
    /// Places the hud again and puts it back on top after the foreground or its size changed.
    /// </summary>
    static void UpdateHud() { if (hud != null && hud.IsVisible) FollowGame(); }

    /// <summary>
    /// Places the hud in its corner of the screen holding the game's main window (the primary
    /// screen without one) and keeps it topmost without activating it.
    /// </summary>
    static void FollowGame()
    {
        if (hud == null) return;
        IntPtr main = IntPtr.Zero;
        if (target != 0) try { using (Process p = Process.GetProcessById(target)) main = p.MainWindowHandle; } catch (Exception) { }
        int x, y; Place((main == IntPtr.Zero ? System.Windows.Forms.Screen.PrimaryScreen : System.Windows.Forms.Screen.FromHandle(main)).Bounds, out x, out y);
        // HWND_TOPMOST with SWP_NOSIZE | SWP_NOACTIVATE.
        SetWindowPos(new WindowInteropHelper(hud).Handle, new IntPtr(-1), x, y, 0, 0, 0x11);
    }

    /// <summary>
    /// True for a process with a readable path that is not the panel, not the game, runs in the
    /// panel's session and is not under the Windows folder; path is "" when false before the read.
    /// </summary>
    static bool Allowed(Process p, out string path)
    {
        path = "";
        if (selfId == 0) using (Process me = Process.GetCurrentProcess()) { selfId = me.Id; selfSession = me.SessionId; }
        if (p.Id == selfId || p.Id == target || p.SessionId != selfSession) return false;
        path = ProcessStats.PathFor(p.Id);
        return path != "" && !path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Running processes of one approved path that Allowed accepts.
    /// </summary>
    static IEnumerable<Process> Running(string file)
    {
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file)))
        { string path; if (Allowed(p, out path) && path.Equals(file, StringComparison.OrdinalIgnoreCase)) yield return p; else p.Dispose(); }
    }
    static void CloseSelected()
    {
        foreach (string file in approved.ToList()) foreach (Process p in Running(file)) using (p) try { if (p.CloseMainWindow() && !closed.Contains(file)) closed.Add(file); } catch (Exception) { }
        resume = closed.Count > 0;
        if (resume) Ledger.Log("Partida", "Aplicativos fechados   •   " + string.Join(", ", closed.Select(Path.GetFileName)));
    }
    /// <summary>
    /// At the end of a match, reopens off the UI thread the apps CloseSelected closed and that are
    /// not running again; ChangeJob waits while resuming is set.
    /// </summary>
    static async void Resume()
    {
        if (!resume || resuming) return;
        string[] list = closed.ToArray(); closed.Clear(); resume = false; resuming = true;
        try
        {
            await Task.Run(() => { foreach (string file in list) try { if (File.Exists(file) && !Running(file).Any()) Process.Start(new ProcessStartInfo(file) { WorkingDirectory = Path.GetDirectoryName(file), UseShellExecute = false }); } catch (Exception) { } });
        }
        finally { resuming = false; }
    }

    /// <summary>
    /// During a match, lowers approved apps still running at Normal to BelowNormal, writing pid and
    /// start time to priorityFile before each change. restore puts back to Normal every listed
    /// process that is still the same one and still BelowNormal, then deletes the file.
    /// </summary>
    static void Priorities(bool restore)
    {
        if (preview || !ownsControl || (!restore && (target == 0 || approved.Count == 0))) return;
        try
        {
            string file = priorityFile; if (restore && !File.Exists(file)) return;
            List<string> done = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            if (restore)
            {
                foreach (string line in done) try { string[] f = line.Split(';'); using (Process p = Process.GetProcessById(int.Parse(f[0]))) if (p.StartTime.Ticks.ToString() == f[1] && p.PriorityClass == ProcessPriorityClass.BelowNormal) p.PriorityClass = ProcessPriorityClass.Normal; } catch (Exception) { }
                File.Delete(file); return;
            }
            foreach (string a in approved.ToList()) foreach (Process p in Running(a)) using (p) try
            {
                if (p.PriorityClass != ProcessPriorityClass.Normal) continue;
                done.Add(p.Id + ";" + p.StartTime.Ticks); Ledger.Atomic(file, string.Join("\n", done)); p.PriorityClass = ProcessPriorityClass.BelowNormal;
            } catch (Exception) { }
        }
        catch (Exception ex) { Ledger.Log("Prioridades", ex.Message); }
    }

    /// <summary>
    /// During a match, five ticks in a row with the 1 s CPU average at 90% or more make sampling
    /// thrifty (Pace: 400 ms instead of 200), and five ticks under 75% drop it again. backedOff
    /// logs the first back-off of the session; EndBoost clears all three.
    /// </summary>
    static void Adapt()
    {
        if (target == 0) return;
        hotCount = (thrifty ? Hardware.stableCpu < 75 : Hardware.stableCpu >= 90) ? hotCount + 1 : 0;
        if (hotCount < 5) return;
        hotCount = 0; thrifty = !thrifty;
        if (thrifty && !backedOff) { backedOff = true; Ledger.Log("Sensores", "Coleta adaptativa   •   400 ms com CPU acima de 90%"); }
    }

    /// <summary>
    /// Turns client-area animations off (SPI_SETCLIENTAREAANIMATION) for the session when they are
    /// on, writing the original to fxFile first; an existing file already holds the original.
    /// </summary>
    static void Reduce()
    {
        int on; if (!GetAnimation(0x1042, 0, out on, 0) || on == 0) return;
        try { if (!File.Exists(fxFile)) Ledger.Atomic(fxFile, on.ToString()); changedFx = SetAnimation(0x1043, 0, IntPtr.Zero, 2); }
        catch (Exception ex) { Ledger.Log("Animações", ex.Message); }
    }
    /// <summary>
    /// Writes the original from fxFile back and deletes the file once Windows accepts it.
    /// </summary>
    static void RecoverFx()
    {
        try { int v; if (File.Exists(fxFile) && int.TryParse(File.ReadAllText(fxFile), out v) && SetAnimation(0x1043, 0, new IntPtr(v), 2)) File.Delete(fxFile); }
        catch (Exception ex) { Ledger.Log("Animações", ex.Message); }
        changedFx = File.Exists(fxFile);
    }

    /// <summary>
    /// Collects the per-core text off the UI thread (it blocks about a second) and shows it on the
    /// equipment tab; the next collection is due 2 s after this one ends.
    /// </summary>
    static async void RefreshCores()
    {
        collectingCores = true;
        try { latestCores = await Task.Run(() => Hardware.Cores()); }
        catch (Exception ex) { latestCores = ex.Message; }
        finally { collectingCores = false; nextCores = ProbeData.Now + 2000; }
        if (tab == "equipment" && coresText != null) coresText.Text = latestCores;
    }

    /// <summary>
    /// Redraws the visible home cards from the last published readings when no hardware sample
    /// has arrived for a second, e.g. right after the window comes back from the tray with slow
    /// sampling.
    /// </summary>
    static void Metrics()
    {
        if (tab == "home" && w.IsVisible && w.WindowState != WindowState.Minimized && Stopwatch.GetTimestamp() - Hardware.stamp > Stopwatch.Frequency) DrawLive();
    }
}
