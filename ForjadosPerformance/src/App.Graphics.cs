/*
 * Builds three app pages (light-sampling auto tuning, per-game graphics profiles and memory
 * control), runs a standalone Roblox capture check, and sets the hardware sampling pace. All of it
 * shares static state on App: phase, preview, ownsControl and target gate every action, and
 * report and ramStatus carry results back to the page. Graphics edits run in a fixed order:
 * GameRunning and CheckFile guard the file, Patch and ReplaceValue compute the new text, the user
 * confirms, and SwapFile swaps the file while verifying it before and after. Live and MonitorRam
 * run on each sample; Trim is started by MonitorRam or by the button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
internal partial class App {
    /// <summary>
    /// Builds the light-mode tuning section: a button that starts benchmark B when the saved A
    /// series qualifies, and a second button that saves or reverts the 600 ms choice in modo22.txt.
    /// </summary>
    private static void Tune() {
        Info("Auto Tuning   /   custo de monitoramento", 18);
        Info(statusTune + " O modo leve usa 600 ms em primeiro plano e pode ocultar picos curtos. Para conservar a mudança, cada janela deve melhorar o 1% low em pelo menos 2%, sem mais picos ou queda de FPS médio acima de 1%.", 14);
        StackPanel row = Line();
        panel.Children.Add(row);
        row.Children.Add(Btn("Testar modo leve em B", delegate {
            if (phase != null || lightSaved || preview) return;
            string[] b = SavedBench();
            // Needs at least five saved lines and reads rows 2 to 4 as the A series; each must
            // decode to ten values with index 3 present, otherwise A is measured again first.
            if (b.Length < 5 || b.Skip(2).Take(3).Select(Decode).Any(x => x.Length != 10 || !x[3].HasValue)) { Say("notice", "Meça A com cobertura de 1% low."); return; }
            // B is only worth running when some A row has index 5 above 65 or a positive index 9;
            // otherwise the current interval is kept.
            if (!b.Skip(2).Take(3).Select(Decode).Any(x => (x[5] > 65 && x[5].HasValue) || (x[9] > 0 && x[9].HasValue))) { Say("notice", "A série A não indica pressão de CPU ou picos. Mantenha o intervalo atual."); return; }
            // lightTrial is set only when StartBench really switched phase to "B", so a refused start
            // leaves the normal pace in Pace.
            StartBench("B"); lightTrial = phase == "B"; lightPending = false;
        }, "#2A2B36"));
        // The keep/revert button exists only while a trial result is pending or light mode is
        // already saved; lightSaved picks its label and its action.
        if (lightPending || lightSaved) row.Children.Add(Btn(lightSaved ? "Voltar ao padrão" : "Manter modo leve", delegate {
            if (phase != null || !Confirm(lightSaved ? "Restaurar a frequência padrão?" : "Manter a coleta de 600 ms?")) return;
            // The file is written before lightSaved flips, so a failed write leaves the flag and the
            // stored value in step; Page(tab) rebuilds the section with the new labels.
            try { Ledger.Atomic(dataFile("modo22.txt"), lightSaved ? "0" : "1"); lightSaved = !lightSaved; lightPending = false; statusTune = lightSaved ? "Modo leve salvo." : "Intervalo padrão restaurado."; Page(tab); }
            catch (Exception ex) { Say("notice", ex.Message); }
        }, "#2A2B36"));
    }
    /// <summary>
    /// Runs a self-contained capture against one Roblox window and writes a diagnostic log to
    /// Teste221/Roblox.txt. Returns 2 when there is not exactly one player process, 1 on an
    /// exception, and otherwise the exit code of app.Run, which ends once enough frames arrive or
    /// after 140 s.
    /// </summary>
    private static int VerifyRoblox() {
        Process[] ps;
        string path;
        List<string> output = new List<string>();
        // Explicit shutdown keeps the dispatcher running while the HUD is hidden; only the timer's
        // Shutdown call ends the run.
        Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Energy.dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForjadosPerformance", "Teste221");
        Directory.CreateDirectory(Energy.dir);
        path = Path.Combine(Energy.dir, "Roblox.txt");
        try {
            gameProbe = true; ps = Process.GetProcessesByName("RobloxPlayerBeta");
            // Zero or several instances are refused so that target refers to one unambiguous PID.
            if (ps.Length != 1) { MessageBox.Show("Abra uma janela do Roblox para testar."); return 2; }
            using (Process player = ps[0]) {
                target = player.Id; game = player.ProcessName; output.Add("Roblox • PID " + target + " • " + DateTime.Now.ToString("s"));
                using (Stream uiStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UI")) w = (Window)XamlReader.Load(uiStream);
                using (Stream brandStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Brand")) {
                    // OnLoad decodes the image while the stream is still open, so the using block
                    // can dispose it; Freeze makes the bitmap usable from other threads.
                    BitmapImage x = new BitmapImage(); x.BeginInit(); x.StreamSource = brandStream; x.CacheOption = BitmapCacheOption.OnLoad; x.EndInit(); x.Freeze(); brandImage = x;
                }
                ApplyTheme(); Hardware.Init(); CpuThermal.Start(); if (Hardware.amd) El<System.Windows.Shapes.Path>("mark2").Data = El<System.Windows.Shapes.Path>("mark0").Data;
                Hardware.Start(w.Dispatcher, delegate {});
                session = new Run { title = "Roblox" };
                // Each frame sample from Frames goes to session.Add, so session.count and its
                // percentiles grow while capture follows the target PID.
                Frames.Sample = session.Add; Frames.Restart(target); BuildHud(); hud.Title = "Forjados • Teste Roblox"; hud.Show(); hud.UpdateLayout();
                // tick counts timer ticks; focus and drawn count consecutive ticks and fall back
                // to 0 when their condition breaks; updates and hidden total the ticks with the HUD
                // visible and hidden; thermal holds the clock time of the last temperature read.
                Stopwatch clock = Stopwatch.StartNew(); int tick = 0, focus = 0, updates = 0, hidden = 0, drawn = 0, thermal = 0;
                DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                timer.Tick += delegate {
                    Hardware.interval = IsForeground(target) ? 200 : 1000; Hardware.Publish();
                    // Limits temperature reads to one per second, even though the timer fires
                    // every 200 ms.
                    if (ownsControl && clock.ElapsedMilliseconds - thermal >= 1000) { CpuThermal.Refresh(); thermal = (int)clock.ElapsedMilliseconds; }
                    RenderHudState();
                    // Stops when frames have been stamped, the stream has run 20 s and at least
                    // 100 frames exist, or after a 140 s cap. The log line for this tick is still
                    // appended after Shutdown.
                    bool ready = lastFrameTicks != 0 && stream.Elapsed >= TimeSpan.FromSeconds(20) && session.count >= 100;
                    if (ready || clock.ElapsedMilliseconds >= 140000) app.Shutdown();
                    output.Add("t=" + clock.ElapsedMilliseconds + " focus=" + IsForeground(target) + " visible=" + hud.IsVisible + " stream=" + Frames.Diagnostics + " hook=" + hookState + " frames=" + session.count + " avg=" + session.Avg + " p95=" + session.Percentile(.95) + " p99=" + session.Percentile(.99) + " CPU=" + Nullable(Hardware.cpu) + " GPU=" + Nullable(Hardware.gpu) + " RAM=" + Nullable(Hardware.ram) + " compositor=" + compositor);
                    // The post-increment makes ticks 5, 10, 15 and so on refresh the execution
                    // state, about once a second, to keep the display and system awake.
                    if (tick++ % 5 == 4) Power.SetThreadExecutionState(Power.Continuous | Power.Disp | Power.Sys);
                    // A single | (not ||) makes both exchanges run, so both flags are cleared and
                    // one UpdateHud covers them.
                    if ((System.Threading.Interlocked.Exchange(ref raised, 0) | System.Threading.Interlocked.Exchange(ref forced, 0)) != 0) UpdateHud();
                    // tick was already incremented above, so the focus*100/tick ratios below never
                    // divide by zero.
                    focus = IsForeground(target) ? focus + 1 : 0; updates += hud.IsVisible ? 1 : 0; hidden += hud.IsVisible ? 0 : 1;
                    drawn = Interlocked.Exchange(ref presents, 0) != 0 ? drawn + 1 : 0;
                    if (updates >= 10 && focus * 100 / tick < 50 && hidden >= 10) {
                        hud.Hide();
                        output.Add("visibility=intermittent; throttled foreground updates=" + focus + "/" + tick);
                        return;
                    }
                    // Hides the HUD after ten consecutive ticks with presents while the current
                    // foreground streak is under half of all ticks, e.g. focus 15 of tick 40 gives
                    // 1500/40 = 37.
                    if (drawn >= 10 && focus * 100 / tick < 50) {
                        hud.Hide();
                        output.Add("visibility=obscured; renderer composites without normal driver presents");
                    }
                };
                // Run blocks until Shutdown; the using block and the finally then close capture
                // and write the log.
                timer.Start(); return app.Run();
            }
        } catch (Exception ex) { output.Add(ex.ToString()); return 1; }
        finally {
            // Join waits for the capture to stop before the log is written, and the log is written
            // on every exit path, including the early return 2.
            Frames.Stop(); Frames.Join(); Hardware.Close(); CpuThermal.Stop(); File.WriteAllLines(path, output);
        }
    }
    /// <summary>
    /// Index 0 is the Minecraft options file under roaming AppData, index 2 combines settingsFiles[2]
    /// with Documents, and any other index combines settingsFiles[i] with local AppData.
    /// </summary>
    private static string SettingsFile(int i) {
        if (i == 0) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "options.txt");
        return i == 2 ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), settingsFiles[i]) :
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), settingsFiles[i]);
    }
    /// <summary>
    /// Requires exactly one match, so a missing or duplicated key aborts the edit instead of
    /// changing zero or several lines. Group 1 (the prefix) and group 2 (an optional \r) are kept,
    /// and only the digits change: "renderDistance:12\r" with v=6 becomes "renderDistance:6\r".
    /// </summary>
    private static string ReplaceValue(string s, string pattern, int v) {
        if (Regex.Matches(s, pattern).Count != 1) throw new IOException("Chave ausente ou ambígua. Abra o jogo, salve as opções e confira a versão.");
        return Regex.Replace(s, pattern, m => m.Groups[1].Value + v + m.Groups[2].Value);
    }
    private static string Patch(int i, int p, string source) {
        // Rejects profiles outside 0–3, games outside 0–2 and text containing NUL characters
        // before any pattern runs.
        if (p < 0 || p > 3 || i < 0 || i > 2 || source.IndexOf('\0') >= 0) throw new IOException("Perfil incompatível.");
        if (i == 0) {
            // The profile indexes both tables: p=0 gives render distance 6 with particles 2, and
            // p=3 gives 20 with particles 0.
            int[] d = { 6, 10, 14, 20 }; int[] q = { 2, 1, 1, 0 };
            string s = ReplaceValue(source, "(?m)^(renderDistance:)\\d+(\\r?)$", d[p]);
            return ReplaceValue(s, "(?m)^(particles:)[012](\\r?)$", q[p]);
        }
        if (i == 1) {
            // Matches from the header line lazily up to the next line starting with '[' or the end
            // of the text; there must be exactly one such section.
            var sections = Regex.Matches(source, "(?ms)^\\[ScalabilityGroups\\]\\r?\\n.*?(?=^\\[|\\z)");
            if (sections.Count != 1) throw new IOException("Sem seção ScalabilityGroups única.");
            Match section = sections[0]; string body = section.Value;
            // Only the section body is patched, so keys with the same name elsewhere stay
            // untouched. For p=1, shadows and effects become 0 and view distance 2.
            foreach (string key in new[] { "ShadowQuality", "EffectsQuality", "ViewDistanceQuality" })
                body = ReplaceValue(body, "(?m)^(sg\\." + key + "=)[0-3](\\r?)$", key == "ViewDistanceQuality"
                    ? new[] { 0, 2, 2, 3 }[p] : new[] { 0, 0, 1, 3 }[p]);
            // Splices the edited body back in, so every byte outside the section is kept exactly.
            return source.Substring(0, section.Index) + body + source.Substring(section.Index + section.Length);
        }
        // The XML parse only confirms the structure; DTDs are prohibited and no resolver is set,
        // so no external content is fetched. The edit itself is a text replace, which keeps the
        // file's formatting.
        var xml = new XmlDocument { XmlResolver = null };
        using (var reader = XmlReader.Create(new StringReader(source), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit })) xml.Load(reader);
        foreach (string key in new[] { "ShadowQuality", "ReflectionQuality" }) {
            if (xml.SelectSingleNode("/Settings/graphics/" + key + "/@value") == null) throw new IOException("Formato GTA V não reconhecido.");
            // Shadows and reflections get 0, 0, 1 or 2 for profiles 0 to 3.
            source = ReplaceValue(source, "(<" + key + "\\s+value=\")[0-3](\"\\s*/>)", new[] { 0, 0, 1, 2 }[p]);
        }
        return source;
    }
    /// <summary>
    /// Accepts only an existing file of at most 2 MiB that is not read-only, offline or a reparse
    /// point, and rejects the whole path if any ancestor directory is a reparse point.
    /// </summary>
    private static void CheckFile(string path) {
        FileInfo info = new FileInfo(path);
        if (!info.Exists || info.Length > 2097152 || (info.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
            throw new IOException("Arquivo ausente, protegido ou incompatível.");
        for (DirectoryInfo d = info.Directory; d != null; d = d.Parent)
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Diretório redirecionado.");
    }
    /// <summary>
    /// Writes the new bytes to a unique temp file next to the target, then checks that the target
    /// still holds old before File.Replace swaps them (a null backup keeps no copy). Reading the
    /// result back confirms the write; the finally removes the temp file if Replace did not consume
    /// it.
    /// </summary>
    private static void SwapFile(string path, byte[] old, byte[] next, string backup) {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temp, next);
            if (!File.ReadAllBytes(path).SequenceEqual(old)) throw new IOException("O arquivo mudou.");
            File.Replace(temp, path, backup);
            if (!File.ReadAllBytes(path).SequenceEqual(next)) throw new IOException("Não foi possível confirmar a gravação.");
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Returns true at the first running process that matches game i; using disposes each Process,
    /// including on the early return.
    /// </summary>
    private static bool GameRunning(int i) {
        foreach (Process p in Process.GetProcesses()) using (p) {
            string n = p.ProcessName.ToLowerInvariant();
            if (i == 0 && (n == "javaw" || n == "java")) return true;
            if (i == 1 && n.StartsWith("fortnite")) return true;
            if (i == 2 && (n.StartsWith("gta5") || n.StartsWith("fivem") || n == "playgtav")) return true;
        }
        return false;
    }
    /// <summary>
    /// Applies profile p to game i, or with undo restores the backup. Two sidecar files follow the
    /// edit: .forjados-original is the pre-edit copy made by File.Replace, and .forjados-aplicado
    /// holds the bytes that were written. Every error ends up as text in report.
    /// </summary>
    private static void Modify(int i, int p, bool undo) {
        try {
            // && binds tighter than ||, so this is i>2 || (p>3 && !undo); an out-of-range p is
            // ignored when restoring.
            if (i > 2 || p > 3 && !undo) throw new IOException("Use o menu do jogo para este perfil.");
            if (preview || !ownsControl || target != 0 || GameRunning(i))
                throw new IOException("Feche o jogo e use a instância ativa para editar um formato compatível.");
            string path = SettingsFile(i); CheckFile(path); string backup = path + ".forjados-original", applied = path + ".forjados-aplicado";
            byte[] old = File.ReadAllBytes(path), next;
            if (undo) {
                CheckFile(backup); CheckFile(applied);
                // Restores only while the file still equals the applied marker, so changes made by
                // the game or the user are never overwritten.
                if (!File.ReadAllBytes(applied).SequenceEqual(old)) throw new IOException("Houve alteração externa. Preserve os arquivos e revise o backup ao lado do original.");
                next = File.ReadAllBytes(backup);
            } else {
                // A second apply while either sidecar exists would overwrite the only pre-edit
                // copy, so it is refused.
                if (File.Exists(backup) || File.Exists(applied)) throw new IOException("Restaure primeiro o backup existente.");
                // throwOnInvalid makes non-UTF-8 content throw before any patch. The BOM is
                // stripped for patching and added back by hand because this encoding writes none.
                var utf = new UTF8Encoding(false, true);
                string text = utf.GetString(old);
                bool bom = text.StartsWith("\uFEFF");
                next = utf.GetBytes((bom ? "\uFEFF" : "") + Patch(i, p, bom ? text.Substring(1) : text));
            }
            // Identical bytes mean nothing to swap, so no dialog, backup or marker is created.
            if (old.SequenceEqual(next)) { report.Text = "O arquivo já contém os valores escolhidos."; return; }
            string diff = Diff(old, next);
            // No is the default button, so dismissing the dialog never writes.
            if (MessageBox.Show(w, (undo ? "Restaurar " : "Aplicar ") + graphicsGames[i] + "?\n" + path + "\n" + diff + "\nO backup fica ao lado do arquivo. Confira a sincronização em nuvem.",
                    "Perfil gráfico", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // Checks again because the game may have started while the dialog was open.
            if (GameRunning(i)) throw new IOException("Jogo ativo.");
            if (!undo) {
                // CreateNew fails if a marker exists; writing it before the swap gives a later
                // undo the bytes to compare against.
                using (var marker = new FileStream(applied, FileMode.CreateNew, FileAccess.Write)) marker.Write(next, 0, next.Length);
                // On failure the marker is removed only when no backup was produced; if a backup
                // exists, both stay so that undo still works.
                try { SwapFile(path, old, next, backup); }
                catch { if (!File.Exists(backup)) File.Delete(applied); throw; }
            } else {
                // Preserve the original if verification fails before both markers are removed.
                SwapFile(path, old, next, null); File.Delete(applied); File.Delete(backup);
            }
            report.Text = undo ? "Original restaurado." : "Gravação verificada. Teste a mesma cena no Benchmark.";
            Ledger.Log("Config", graphicsGames[i] + " " + report.Text);
        } catch (Exception ex) { report.Text = ex.Message; }
    }
    /// <summary>
    /// Pairs lines by position and lists up to four changed pairs as "old → new"; Zip drops lines
    /// past the end of the shorter text.
    /// </summary>
    private static string Diff(byte[] a, byte[] b) {
        var changes = Encoding.UTF8.GetString(a).Split('\n').Zip(Encoding.UTF8.GetString(b).Split('\n'),
            (x, y) => x == y ? "" : x.Trim() + " → " + y.Trim()).Where(x => x != "").Take(4);
        return string.Join("\n", changes);
    }
    /// <summary>
    /// Builds the graphics page. refresh reloads the saved note for the selected game and shows
    /// file status for indexes 0–2 or a menu hint for later ones, plus the hint for the selected
    /// profile.
    /// </summary>
    private static void GraphicsPage() {
        Info("Escolha um jogo e um perfil. A edição direta exige arquivo local reconhecido, jogo fechado e confirmação das diferenças. Para os demais jogos, use as recomendações no menu do próprio jogo.", 14);
        StackPanel row = Line(); panel.Children.Add(row);
        ComboBox games = new ComboBox { ItemsSource = graphicsGames, SelectedIndex = 0, Width = 220, Height = 34 };
        ComboBox presets = new ComboBox { ItemsSource = graphicsPresets, SelectedIndex = 0, Width = 220, Height = 34 };
        row.Children.Add(games); row.Children.Add(presets);
        report = Block("COMPATIBILIDADE   /   GRÁFICOS");
        var notes = Field(panel, "Preferência pessoal por jogo • anote qualidade, resolução e limite", "", 150, 540);
        Action refresh = delegate {
            int i = games.SelectedIndex;
            try {
                string pf = dataFile("preferencia22-" + i + ".txt"); notes.Text = File.Exists(pf) ? File.ReadAllText(pf) : "";
                // Indexes 3 and up map to the menu-hint array at i-3; only 0–2 have an editable
                // file.
                report.Text = (i < 3 ? (File.Exists(SettingsFile(i)) ? "Localizado   •   " : "Não encontrado   •   ") + SettingsFile(i)
                    : "Configuração pelo menu do jogo   •   " + new[] { "Gráficos do GTA em FiveM", "Qualidade gráfica manual", "Qualidade dos materiais", "Vídeo avançado", "Qualidade e memória de vídeo" }[i - 3]) + "\n" +
                    new[] { "Reduza sombras, efeitos e distância de renderização.", "Reduza efeitos e preserve a distância de visão.",
                        "Use qualidade média e revise os tempos de quadro.", "Eleve detalhes gradualmente e confira a VRAM.", "Salve sua preferência e aplique os valores dentro do jogo." }[presets.SelectedIndex];
            } catch (Exception ex) { report.Text = ex.Message; }
        };
        refresh();
        games.SelectionChanged += delegate { refresh(); };
        presets.SelectionChanged += delegate { refresh(); };
        ActionButton("Salvar preferência", false, delegate {
            try { Ledger.Atomic(dataFile("preferencia22-" + games.SelectedIndex + ".txt"), notes.Text); report.Text = "Anotação salva localmente."; }
            catch (Exception ex) { report.Text = ex.Message; }
        });
        ActionButton("Revisar e aplicar", false, delegate { Modify(games.SelectedIndex, presets.SelectedIndex, false); });
        // Restore always passes profile 0 with undo, because the backup decides the content.
        ActionButton("Restaurar arquivo", false, delegate { Modify(games.SelectedIndex, 0, true); });
        ActionButton("GPU por aplicativo", false, delegate { SystemPage("display-advancedgraphics"); });
    }
    /// <summary>
    /// With the window minimized or hidden and neither overlay nor preview active, the interval is
    /// 1000 ms without a game, 600 in trial or light mode, and 400 otherwise. With the window shown
    /// it is 600 in trial or light mode, 400 when thrifty, and otherwise 200.
    /// </summary>
    private static void Pace() {
        Hardware.interval = ((w.WindowState == WindowState.Minimized || !w.IsVisible) && !overlayEnabled && !preview) ? target == 0 ? 1000 : lightTrial || lightSaved ? 600 : 400 : lightTrial || lightSaved ? 600 : thrifty ? 400 : 200;
    }
    /// <summary>
    /// Runs once per sample: sets the pace, records preview timing statistics and redraws only the
    /// visible tab.
    /// </summary>
    private static void Live() {
        Pace();
        if (preview) {
            long stamp = samples.ElapsedMilliseconds;
            // The first sample has no predecessor, so only gaps between consecutive samples are
            // recorded.
            if (prevSample != 0) gaps.Add(stamp - prevSample);
            prevSample = stamp; if (Hardware.utility) pdhCount++; if (Hardware.load != null && Hardware.temp != null) gpuCount++;
        }
        if (tab == "memory" && w.IsVisible && w.WindowState != WindowState.Minimized) RamLabels();
        if (tab == "home" && (preview || (w.IsVisible && w.WindowState != WindowState.Minimized))) {
            DrawLive();
            if (!preview && ownsControl && !pressure) Say("live", ModeText);
        }
        // Converts Stopwatch ticks from the hardware timestamp to milliseconds, the delivery delay
        // behind entrega_p95 in Summary.
        if (preview) lag.Add((Stopwatch.GetTimestamp() - Hardware.stamp) * 1000.0 / Stopwatch.Frequency);
    }
    /// <summary>
    /// Needs at least ten gaps. With n=20 sorted gaps, the median is index 10 and p95 is index 19,
    /// which equals the maximum; lag uses the same 95% index over its own list.
    /// </summary>
    private static string Summary() {
        if (gaps.Count < 10) throw new Exception("Amostras insuficientes");
        double[] o = gaps.OrderBy(x => x).ToArray();
        return string.Format(" | intervalos={0} mediana={1} ms p95={2} ms max={3} ms entrega_p95={4:0.0} ms PDH={5} GPU={6}", o.Length,
            o[o.Length / 2], o[(int)(.95 * o.Length)], o.Last(), lag.OrderBy(x => x).ElementAt((int)(.95 * lag.Count)), pdhCount, gpuCount);
    }
    /// <summary>
    /// Works with hysteresis: with threshold 85, RAM must drop below 80 to re-arm, and a trim then
    /// needs at least three busy readings, confirmed pressure, no game and ten minutes since the
    /// last trim. Disarming gives one trim per rise.
    /// </summary>
    private static void MonitorRam() {
        if (Hardware.ram < threshold - 5) armed = true;
        if (!preview && ownsControl && autoTrim && armed && ramBusy >= 3 && RealPressure() && target == 0 && (DateTime.UtcNow - lastTrim).TotalMinutes >= 10) { armed = false; Trim(); }
    }
    private static void RamLabels() {
        if (tab != "memory" || ramNow == null) return;
        ramNow.Text = (Hardware.gb - Hardware.used).ToString("0.0") + " GB"; Perf p;
        // GetPerformanceInfo counts cache, commit and limit in pages, so each value is multiplied
        // by the page size in GiB (bytes / 1073741824).
        if (GetPerformanceInfo(out p, (uint)Marshal.SizeOf(typeof(Perf)))) { double unit = p.page.ToUInt64() / 1073741824.0;
            cacheNow.Text = (p.cache.ToUInt64() * unit).ToString("0.0") + " GB";
            commitNow.Text = (p.commit.ToUInt64() * unit).ToString("0.0") + " / " + (p.limit.ToUInt64() * unit).ToString("0.0") + " GB"; }
        ramStatus.Text = ramMessage;
    }
    /// <summary>
    /// Empties the working sets of listed, allowed, minimized apps and never the game. lastTrim is
    /// set before the loop, so the ten-minute wait starts even when nothing is trimmed.
    /// </summary>
    private static void Trim() {
        if (preview) return;
        if (!RealPressure() || target != 0) { Say("notice", "Sem pressão confirmada ou jogo ativo. Nenhuma intervenção."); return; }
        int count = 0; long recovered = 0; lastTrim = DateTime.UtcNow;
        foreach (Process p in Process.GetProcesses()) using (p) try {
            // Only minimized processes whose allowed name is in minimizeList are touched.
            string name; if (p.Id == target || !IsIconic(p.MainWindowHandle) || !Allowed(p, out name) || !minimizeList.Contains(name)) continue;
            long before = p.WorkingSet64; IntPtr handle = OpenProcess(0x1100, false, p.Id); if (handle == IntPtr.Zero) continue;
            // Minimized and running state are checked again after the handle opens, because either
            // can change in between; recovered counts only drops, never growth.
            try { if (!p.HasExited && IsIconic(p.MainWindowHandle) && EmptyWorkingSet(handle)) { count++; p.Refresh(); recovered += Math.Max(0, before - p.WorkingSet64); } }
            finally { CloseHandle(handle); }
        } catch (Exception) { }
        Hardware.Compact(); Ledger.Log("Memória", "Apps minimizados " + count + " • " + Size(recovered));
        ramMessage = "Última ação às " + DateTime.Now.ToString("HH:mm") + "   •   Painel + " + count + " apps minimizados   •   Redução observada nos apps: " + Size(recovered);
        if (ramStatus != null) ramStatus.Text = ramMessage;
    }
    /// <summary>
    /// Builds the memory page: three value cards, mode and threshold buttons, and a checklist of
    /// apps.
    /// </summary>
    private static void MemoryPage() {
        UniformGrid grid = new UniformGrid { Rows = 1 }; List<TextBlock> values = new List<TextBlock>();
        foreach (string title in new[] { "RAM DISPONÍVEL", "CACHE DO WINDOWS", "MEMÓRIA COMPROMETIDA" }) {
            StackPanel p = new StackPanel(); p.Children.Add(Label(title, 12, "#A3A6BB", true));
            TextBlock t = Label("—", 22, "#FFFFFF", true); values.Add(t); p.Children.Add(t); grid.Children.Add(Card(p, "#1B1C25", 16));
        }
        ramNow = values[0]; cacheNow = values[1]; commitNow = values[2]; panel.Children.Add(grid);
        Info("Controle de memória", 21);
        Info("Libere páginas do painel e de aplicativos escolhidos quando estiverem minimizados. A memória pode voltar a crescer e a reabertura pode ficar mais lenta.", 14);
        StackPanel row = Line(); panel.Children.Add(row);
        row.Children.Add(Btn(lite ? "Coleta leve  ✓" : "Ativar coleta leve", delegate { lite = !lite; Save(); Page(tab); }, lite ? "#185449" : "#292A32"));
        row.Children.Add(Btn(autoTrim ? "Automático  ✓" : "Ativar automático", delegate { autoTrim = !autoTrim; SaveExtras(); Page(tab); }, autoTrim ? "#185449" : "#292A32"));
        // item copies the loop value so each button's handler keeps its own percentage.
        foreach (int v in new[] { 80, 85, 90, 95 }) { int item = v; row.Children.Add(Btn(v + "%", delegate { threshold = item; SaveExtras(); Page(tab); }, threshold == item ? accent : "#292A32")); }
        Info("Exige RAM baixa e pressão adicional ou uso crítico. Pausa durante jogos. A ação automática aguarda 10 minutos e uma queda de 5 pontos antes de repetir.", 13);
        Dictionary<string, long> working = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Saved names start at 0 so apps that are not running still appear, shown as "Inativo".
        foreach (string n in minimizeList) working[n] = 0;
        // Running allowed processes overwrite their entry with the current working set; keys
        // compare without case.
        foreach (Process x in Process.GetProcesses()) using (x) { string n; if (Allowed(x, out n)) try { working[n] = x.WorkingSet64; } catch (Exception) { } }
        StackPanel list = new StackPanel();
        foreach (KeyValuePair<string, long> item in working.OrderByDescending(x => x.Value)) {
            string path = item.Key; CheckBox box = new CheckBox { Content = Path.GetFileName(path) + "    /    " + (item.Value > 0 ? Size(item.Value) : "Inativo"), ToolTip = path,
                IsChecked = minimizeList.Contains(path), Margin = new Thickness(6), Foreground = Brushes.White };
            // Each toggle is saved at once, and the next Trim uses the updated list.
            box.Click += delegate { if (box.IsChecked == true) minimizeList.Add(path); else minimizeList.Remove(path); SaveExtras(); };
            list.Children.Add(box);
        }
        if (working.Count == 0) list.Children.Add(Label("Somente o painel está disponível.", 14, "#EEEEF4", false));
        panel.Children.Add(Card(new ScrollViewer { Content = list, MaxHeight = 118, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, "#1B1C24", 9));
        ramStatus = Label(ramMessage, 13, "#A4CFCD", false); panel.Children.Add(ramStatus);
        // Calling MonitorRam here evaluates the automatic trim as soon as the page opens.
        ActionButton("Otimizar agora", true, Trim); ActionButton("Atualizar lista", false, delegate { Page(tab); }); MonitorRam();
    }
}
