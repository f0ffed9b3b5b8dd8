/*
 * Runs the game-tuning panel: it detects games, switches the power plan while one runs, draws live
 * hardware and frame readings, and records before/after frame benchmarks. Tick is the periodic
 * step that detects the game, adjusts pacing and refreshes the visible text and charts. Page
 * rebuilds the "controls" panel for the chosen tab, and Benchmark and FrameStatus fill the
 * benchmark tab. BenchTick advances a benchmark series through shared static state (phase,
 * capture, rounds, runIndex, focusStart). After three valid windows it writes them to benchFile,
 * and RenderBench turns that file's rows into an A/B table.
 */
using System; using System.IO; using System.Collections.Generic; using System.Linq; using System.Runtime.InteropServices; using System.Diagnostics; using System.Text.RegularExpressions; using System.Threading; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Threading; using System.Windows.Input; using System.ServiceProcess; using System.Windows.Shapes; using System.Windows.Media.Imaging; using System.Windows.Media.Animation;

partial class App
{
    /// <summary>
    /// Joins the values with tabs, writing null as an empty field and numbers with the "R" format
    /// in invariant culture so Decode gets the same doubles back; { 1.5, null, 2 } becomes
    /// "1.5\t\t2".
    /// </summary>
    static string Encode(double?[] data)
    {
        return string.Join("\t", Array.ConvertAll(data, x => x == null ? "" : x.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    }

    static double?[] Decode(string line)
    {
        // Any field that fails to parse becomes null, and that includes the empty field Encode
        // writes for null.
        return Array.ConvertAll(line.Split('\t'), x => { double d; return double.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? (double?)d : null; });
    }

    static string RenderBench(string[] rows)
    {
        // A saved file holds two header rows (game, scene) and then three A windows, giving 5
        // rows, or three A plus three B windows, giving 8 rows; any other count is treated as
        // having no complete A reference.
        if (rows.Length != 5 && rows.Length != 8) return "Ainda não há uma referência A completa.";
        var values = new List<double?[]>();
        foreach (var row in rows.Skip(2)) values.Add(Decode(row));
        // Every decoded window must have one value per entry of benchLabels, or the file is rejected
        // rather than misaligned.
        if (values.Any(x => x.Length != benchLabels.Length)) return "Arquivo de medições inválido.";
        // A is the median of the first three windows and B the median of whatever follows; with 5
        // rows the B list is empty.
        var before = Median(values.Take(3).ToList()); var after = Median(values.Skip(3).ToList());
        // The delta is only computed when both medians of a row exist, otherwise null is passed
        // for it.
        return rows[0] + "   •   " + rows[1] + "\n" + string.Join("\n", benchLabels.Select((l, i) => l + "     A   " + N(before[i], "") + "        B   " + N(after[i], "") + "        Δ   " + N(after[i] != null && before[i] != null ? after[i] - before[i] : null, "")));
    }

    static void BenchTick()
    {
        // A null phase means no series is running; this method is polled and does nothing until
        // StartBench sets one.
        if (phase == null) return;
        long now = ProbeData.Now;
        int foreground;
        GetWindowThreadProcessId(GetForegroundWindow(), out foreground);
        // The series belongs to one game; if the detected game is lost or differs from the one the
        // series began with, the whole series is discarded.
        if (target == 0 || subject != game) { CancelBench("Jogo alterado. Série descartada."); return; }
        // Losing focus or frame-rate data only resets the focus timer while waiting, but during an
        // active window it invalidates the series.
        if (foreground != target || lastFps == null)
        {
            if (capture != null) { CancelBench("Foco ou captura interrompidos. Repita a série."); return; }
            focusStart = 0; return;
        }
        if (focusStart == 0) focusStart = now;
        // Measuring starts only after 5000 ms of unbroken focus, so loading and alt-tab stutter
        // stay out of the window.
        if (now - focusStart < 5000) return;
        if (capture == null) { capture = new Capture(); since = now; lastCaptureStamp = -1; }
        // Hardware is read once per new Hardware.stamp, so polling faster than the hardware
        // refresh does not duplicate samples.
        if (lastCaptureStamp != Hardware.stamp) { lastCaptureStamp = Hardware.stamp; capture.Read(); }
        if (Frames.fresh) capture.run.Record(lastFps);
        statusBench = phase + "   •   janela " + runIndex + "/3   •   " + ((now - since) / 1000) + " / 30 s";
        if (benchLine != null) benchLine.Text = statusBench;
        // A window lasts 30000 ms from the moment its capture was created.
        if (now - since < 30000) return;
        Run run = capture.run;
        // A window is accepted only with at least 100 frames, a frame-time sum between 27000 and
        // 33000 (a 10% band around the 30000 ms window), and at least 50 processor samples.
        if (run.frames < 100 || run.sum < 27000 || run.sum > 33000 || capture.cpu.Count < 50) { CancelBench("Cobertura insuficiente ou cadeias inconsistentes. Repita a série."); return; }
        rounds.Add(capture.Values()); capture = null;
        // The counter is incremented here; saving begins only after the third window is accepted.
        if (++runIndex <= 3) return;
        try
        {
            // For phase A the rows start fresh with game and scene; for B they reuse the saved
            // header plus the three A windows, so the file ends with 8 rows.
            var rows = phase == "A" ? new List<string> { subject, scenario } : SavedBench().Take(5).ToList();
            // B must be measured against the same game and scene text as the saved A, otherwise
            // the comparison is refused.
            if (phase == "B" && (rows.Count != 5 || rows[0] != subject || rows[1] != scenario)) { CancelBench("A referência mudou."); return; }
            rows.AddRange(rounds.Select(Encode));
            // The file is written before rendering, so the table shown always matches what is on
            // disk.
            Ledger.Atomic(benchFile, string.Join(Environment.NewLine, rows)); resultBench = RenderBench(rows.ToArray()); TrialDone(rows.ToArray());
            // CancelBench is also the normal way to end a completed series; here it receives a
            // success message.
            Ledger.Log("Benchmark", phase + " concluído"); CancelBench("Série concluída. Três janelas válidas."); if (tab == "benchmark") Page(tab);
        }
        catch (Exception ex) { CancelBench("Falha ao gravar série. " + ex.Message); }
    }

    static void Benchmark()
    {
        // Builds the benchmark tab inside the panel Page has just cleared. The scene field is
        // pre-filled from the saved header's second row.
        liveFrame = Block("QUADROS   /   SESSÃO ATUAL");
        Info("Forjados Benchmark", 22);
        Info("Use uma cena repetível em loop, com o mesmo jogo, resolução, limite de FPS e qualidade. Cada série mede três janelas consecutivas de 30 s após 5 s em foco. Repita depois do ajuste. Uma nova série A válida substitui o par salvo.", 14);
        string[] saved = SavedBench(); scene = Field(panel, "Cena, resolução e qualidade", saved.Length > 1 ? saved[1] : "", 90, 490);
        var actions = Line(); panel.Children.Add(actions);
        actions.Children.Add(Btn("Medir A   •   Antes", () => StartBench("A"), accent));
        actions.Children.Add(Btn("Medir B   •   Depois", () => StartBench("B"), "#2A2B36"));
        actions.Children.Add(Btn("Abrir registros", Folder, "#2A2B36"));
        actions.Children.Add(Btn("Cancelar", () => CancelBench("Série cancelada."), "#2A2B36"));
        benchLine = Label(statusBench, 14, "#EEEEF4", false); panel.Children.Add(benchLine);
        Info("Medianas   /   B menos A", 19); resultBench = RenderBench(saved);
        Info(resultBench, 15);
        Info("Consulte o Diagnóstico para comparar o tempo de boot dos seis últimos eventos disponíveis.", 13);
        Info("Picos são intervalos acima de 50 ms. Mínimo usa a menor leitura recente. 0,1% low exige pelo menos 1.000 quadros por janela. Um traço indica falta de amostra.", 13);
        // FrameStatus runs last because it writes into liveFrame, which is created at the top of
        // this method.
        Tune(); FrameStatus();
    }
    static void FrameStatus()
    {
        // Only updates while the benchmark tab is shown and its label exists.
        if (tab != "benchmark" || liveFrame == null) return;
        // The suggested frame cap appears only after 3000 frames with a 1% low of at least 20, and
        // it is rounded down to a multiple of 5, so a 1% low of 67.4 suggests 65 FPS.
        liveFrame.Text = session == null ? "Aguardando jogo detectado" : GameTitle(game) + "   •   PID " + target + "   •   FPS " + Fmt(lastFps) + "   •   Média " + N(session.Avg, "") + "   •   Mín. " + Fmt(session.min) + "   •   Máx. " + Fmt(session.max) + "\nPior quadro do lote  " + N(recentPeak, " ms") + "    •    1% low  " + N(session.Low, "") + "    •    0,1% low  " + N(session.Tail(1000), "") + "    •    Picos  " + session.spikes + ((session.frames >= 3000 && session.Low >= 20) ? "\nLimite inicial para testar   •   " + (Math.Floor(session.Low.Value / 5) * 5) + " FPS (1% low arredondado para baixo)" : "");
    }
    static void TestStats()
    {
        // Self-check: with 999 frames of 10 the 0.1% tail must stay empty, because it needs 1000
        // frames.
        Run run = new Run(); run.Add(Enumerable.Repeat(10.0, 999).ToList()); if (run.Tail(1000) != null) throw new Exception("Amostra curta");
        // Adding one frame of 100 must give a tail of 10, one spike and the pinned 1% low value.
        run.Add(new List<double> { 100 }); if (run.Tail(1000) != 10 || run.spikes != 1 || Math.Abs(run.Low.Value - 52.63157894736842) > 0.001) throw new Exception("Percentil");
        double?[] v = new Capture { run = run }.Values(), back = Decode(Encode(v));
        // After an Encode/Decode round trip, field 4 must still be 10 and field 6 must still be
        // null, which checks both number and null handling.
        if (back[4] != 10 || back[6] != null) throw new Exception("Benchmark");
        if (Median(new List<double?[]> { v, back, v })[4] != 10) throw new Exception("Benchmark");
    }

    static bool Acquire()
    {
        // A named mutex in the Local namespace with a zero timeout lets only one instance per
        // session take control without blocking; the others stay in read mode.
        try { if (control == null) control = new Mutex(false, @"Local\ForjadosPerformance_1"); ownsControl = control.WaitOne(0); }
        catch (AbandonedMutexException) { ownsControl = true; }
        return ownsControl;
    }

    static bool IsGame(string name, string path)
    {
        name = name.ToLowerInvariant();
        // Explicit matches (known names, library paths, IsFive) are checked before the exclusion
        // words, so a listed game whose name contains "launcher" or "helper" still counts.
        if (name == "league of legends" || known.Contains(name) || (name.StartsWith("fivem_") && name.EndsWith("_gtaprocess"))) return true;
        if (library.ContainsKey(path) || IsFive(name)) return true;
        // Helper processes from game folders are rejected by name fragment before the folder
        // checks below.
        if (new[] { "launcher", "crash", "service", "installer", "helper", "webview", "unins", "redist", "wallpaper", "benchmark", "updater" }.Any(name.Contains)) return false;
        // Steam and Xbox folder paths are enough, but under an Epic folder only executables ending
        // in "-shipping" count.
        return path.IndexOf(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase) >= 0 || path.IndexOf(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) >= 0 || (path.IndexOf(@"\Epic Games\", StringComparison.OrdinalIgnoreCase) >= 0 && name.EndsWith("-shipping"));
    }

    /// <summary>
    /// Looks up a named element in w and casts it; a wrong type throws InvalidCastException.
    /// </summary>
    static T El<T>(string key) where T : FrameworkElement { return (T)w.FindName(key); }
    static System.Windows.Media.Brush Color(string hex) { return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex); }

    static void Say(string key, string text)
    {
        // The text is assigned only when it changes, since Tick calls this every tick for many
        // labels.
        TextBlock block = El<TextBlock>(key); if (block.Text != text) block.Text = text;
    }

    /// <summary>
    /// Writes one value per line in a fixed order: selected, auto, lite, custom.
    /// </summary>
    static void Save() { File.WriteAllLines(cfg, new[] { selected.ToString(), auto.ToString(), lite.ToString(), custom }); }
    /// <summary>
    /// Plan GUIDs missing from Energy.plans show a generic label instead of failing.
    /// </summary>
    static string Plan(Guid id) { return Energy.plans.ContainsKey(id) ? Energy.plans[id] : "Plano do sistema"; }

    static void Stop()
    {
        // The running series is cancelled first, because its checks depend on the game state
        // cleared below.
        if (phase != null) CancelBench("Partida encerrada. Série descartada.");
        ReleaseOsd(); lastFps = null; EndBoost(); Resume(); FinishRun(); Frames.Stop();
        target = 0; game = "";
        // The power plan is restored only by the instance holding the mutex, and never in preview.
        if (!preview && ownsControl && !Energy.Restore()) Say("notice", "Não foi possível restaurar o plano. Verifique as opções de energia do Windows.");
    }

    static void Decorate()
    {
        ApplyTheme();
    }

    static void Info(string msg, int size)
    {
        El<StackPanel>("controls").Children.Add(new TextBlock
        {
            Text = msg,
            FontSize = size,
            FontWeight = size > 16 ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Color(size > 16 ? "#FFFFFF" : "#C1C2CD"),
            Margin = new Thickness(0, 0, 0, 9),
            TextWrapping = TextWrapping.Wrap
        });
    }

    static void ActionButton(string name, bool on, Action action)
    {
        Button button = new Button
        {
            Content = name, Background = Color(on ? "#AA2037" : "#262730"),
            Margin = new Thickness(0, 6, 10, 0)
        };
        button.Click += (s, e) => action();
        // Buttons go into the current row, which Page replaces on each render and appends at the
        // end of the controls.
        row.Children.Add(button);
    }

    static void Page(string name)
    {
        tab = name;
        El<ScrollViewer>("scroll").ScrollToTop();
        // The tab name must be in menu, because IndexOf returning -1 would make the titles lookup
        // throw.
        Say("heading", titles[Array.IndexOf(menu, name)]);
        El<Border>("detail").Visibility = name == "home" ? Visibility.Collapsed : Visibility.Visible;

        foreach (string item in menu)
            El<Button>(item).Background = name == item ? Highlight() : System.Windows.Media.Brushes.Transparent;
        foreach (string item in menu)
            El<Button>(item).Foreground = item == name ? System.Windows.Media.Brushes.White : Ink("Text");

        StackPanel c = El<StackPanel>("controls");
        c.Children.Clear();
        // The generic Section is used only for tabs without a dedicated page builder below.
        if (!IsExtra(name) && !new[] { "diagnostic", "benchmark", "profiles", "recovery" }.Contains(name) && name != "home" && name != "account" && name != "history" && name != "memory" && name != "power" && name != "games" && name != "windows")
            Section(name, c);
        row = new StackPanel { Orientation = Orientation.Horizontal };
        El<Button>("toggle").Content = auto ? "Automático  •  Ligado" : "Automático  •  Desligado";
        El<Button>("toggle").Background = auto ? Highlight() : Ink("ButtonBg");
        El<Button>("toggle").Foreground = auto ? System.Windows.Media.Brushes.White : Ink("Text");

        string notice = "";
        if (name == "home")
            notice = "Forjados Performance    /    2.2.2      •      " + (background ? "Fechar mantém o painel na bandeja. Use o menu do ícone para sair." : "O perfil de energia anterior é restaurado ao sair do jogo.");
        else if (new[] { "apps", "settings", "account", "cache" }.Contains(name)) Tool(name);
        else if (name == "history") HistoryPage();
        else if (name == "power") { DrawPower(); notice = "Verificação automática pelo Windows. A escolha para jogos é independente do plano ativo."; }
        else if (name == "games")
        {
            Games();
            notice = "Remover da biblioteca não exclui arquivos. Detecção automática de Steam, Xbox e FiveM mantida.";
        }
        else if (IsExtra(name)) OpenExtra(name);
        else if (name == "diagnostic") Diagnostics();
        else if (name == "benchmark") Benchmark();
        else if (name == "profiles") Profiles();
        else if (name == "recovery") Recovery();
        else if (name == "windows") { Changes(); WindowsPage(); }
        else { MemoryPage(); notice = "O cache do Windows inclui memória reutilizável. Os valores não devem ser somados."; }

        c.Children.Add(row);
        Tint(c);
        Say("notice", notice);
        // The entry animation runs only outside preview, with motion enabled and Windows
        // client-area animation turned on.
        if (!preview && motion && SystemParameters.ClientAreaAnimation)
        {
            var move = new TranslateTransform();
            c.RenderTransform = move;
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(22, 0, TimeSpan.FromMilliseconds(310)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            c.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.10, 1, TimeSpan.FromMilliseconds(225)));
        }
    }

    static void Chart(int i, double? value)
    {
        Canvas cv = El<Canvas>("plot" + i);
        // A redraw is skipped when the ring already shows this value, the chart is RAM (a bar, not
        // a history) or the value is null, and the width stored in Tag is unchanged.
        if (ringReady[i] && ringLast[i] == value && (i == 1 || value == null) && cv.Tag is double && (double)cv.Tag == cv.ActualWidth) return;
        cv.Tag = cv.ActualWidth; cv.Children.Clear();
        if (!ringReady[i] || ringLast[i] != value) { ringReady[i] = true; ringLast[i] = value; Ring(i, value, PlotColor(i)); }
        // RAM is drawn as a bar and adds nothing to the history.
        if (i == 1 && value != null) { RamBar(cv, value.Value); return; }
        List<double> values = series[i];
        // A null reading clears the history, so the line restarts from empty instead of bridging
        // the gap.
        if (value == null) { values.Clear(); return; }
        values.Add(value.Value);
        if (values.Count > 52) values.RemoveAt(0);
        string color = PlotColor(i);
        // Percent charts use a fixed 100 ceiling, and the frame-rate chart uses at least 60 or the
        // highest value kept.
        double ceiling = i == 3 ? Math.Max(60, values.Max()) : 100;
        PointCollection points = new PointCollection();
        for (int k = 0; k < values.Count; k++)
            points.Add(new Point(2 + k * Math.Max(2, (cv.ActualWidth - 5) / 51), 43 - Math.Min(1, values[k] / ceiling) * 39));
        if (points.Count > 1)
        {
            PointCollection fill = new PointCollection(points);
            // The fill is closed down to the baseline at y 46 so the gradient sits under the line.
            fill.Add(new Point(points.Last().X, 46));
            fill.Add(new Point(2, 46));
            cv.Children.Add(new Polygon { Points = fill, Fill = new LinearGradientBrush(((SolidColorBrush)Color(color)).Color, Colors.Transparent, 90), Opacity = 0.32 });
            cv.Children.Add(new Polyline { Points = points, Stroke = Color(color), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round });
        }
        Ellipse marker = new Ellipse { Width = 5, Height = 5, Fill = Color(color) };
        System.Windows.Controls.Canvas.SetLeft(marker, points.Last().X - 2);
        System.Windows.Controls.Canvas.SetTop(marker, points.Last().Y - 2);
        cv.Children.Add(marker);
    }

    static void Tick()
    {
        DetectGame();
        // Fast sampling is kept while a game runs or while a visible window shows a tab with live
        // readings.
        ProbeData.Pace(preview || target != 0 || (w.IsVisible && w.WindowState != WindowState.Minimized && (tab == "diagnostic" || tab == "benchmark" || tab == "equipment" || tab == "systemLab" || tab == "apps")));
        Evaluate(); Adapt(); Pace(); if (target != 0) Frames.Recover(target);
        if (tab == "power")
        {
            // The power page is fully rebuilt when the active plan or the game changes, and
            // otherwise only its status text is refreshed.
            if (activeSeen != Energy.Active() || seenTarget != target) Page(tab);
            else PowerStatus();
        }
        UpdateGames(); FollowGame(); UpdateEquipment(); OverlayState(); Priorities(false);
        bool tray = w.WindowState == WindowState.Minimized && lite;
        MonitorRam();
        // Pressure uses hysteresis: with a threshold of 85 it turns on at 85% RAM and stays on
        // until RAM drops below 80 or lite mode is turned off.
        if (lite && Hardware.ram >= threshold) pressure = true; if (!lite || Hardware.ram < threshold - 5) pressure = false;
        // Ticks come every 1 s while a game or the overlay is active, 3 s when minimized in lite
        // mode, 2 s under memory pressure, and 1 s otherwise.
        if (!preview) timer.Interval = TimeSpan.FromSeconds(target != 0 || overlayEnabled ? 1 : tray ? 3 : pressure ? 2 : 1);
        // Minimized in lite mode, all on-screen updates below are skipped.
        if (tray) return;
        Metrics();
        Say("live", !preview && !ownsControl ? "Em leitura" : pressure ? "RAM alta" : ModeText);
        Say("hero", !preview && !ownsControl ? "Modo de leitura" : (!auto ? "Modo de leitura" : (target == 0 ? "Pronto para jogar" : GameTitle(game))));
        Say("hint", !preview && !ownsControl ? "A versão anterior ainda controla o jogo. A troca será automática quando ela sair." : (!auto ? "A troca automática de plano está pausada." : (target == 0 ? "O perfil será ativado ao detectar um jogo." : "Perfil de jogo em uso   •   " + Plan(Energy.Active()))));
        Say("current", "Agora   /   " + Plan(Energy.Active()));
        if (tab == "home" && Frames.blocked) Say("notice", "FPS indisponível. O PresentMon precisa de permissão para registrar desempenho no Windows.");
    }

    static void DrawLive()
    {
        double? fps = lastFps;
        Say("sub0", (Hardware.gb - Hardware.used).ToString("0.0") + " GB livres   •   " + (lite ? "Modo leve ativo" : "Modo normal"));
        Say("desc0", Hardware.chip + "   •   " + Fmt(Hardware.cpuMHz) + " MHz");
        Say("desc1", Hardware.used.ToString("0.0") + " de " + Hardware.gb.ToString("0.0") + " GB   •   " + Hardware.speed);
        Say("desc2", Hardware.gpu + "   •   " + Fmt(Hardware.watts) + " W");
        Say("desc3", Frames.state);
        Say("val0", DisplayCpu.ToString(rapid ? "0.0" : "0") + " %");
        Say("val1", DisplayRam.ToString(rapid ? "0.0" : "0") + " %");
        Say("val2", Fmt(Hardware.load) + " %");
        Say("heat2", Fmt(Hardware.temp) + " °C");
        Say("heat0", Fmt(CpuThermal.Current()) + " °C");
        Say("heatLabel0", CpuThermal.Caption);
        El<TextBlock>("heat0").ToolTip = CpuThermal.Status();
        Say("val3", fps == null ? "— FPS" : fps.Value.ToString("0") + " FPS");
        // The text updates on every call, but charts redraw at most every 850 ms while a game runs
        // and every 550 ms otherwise; preview always redraws.
        if (!preview && samples.ElapsedMilliseconds - lastPlot < (target != 0 ? 850 : 550)) return;
        lastPlot = samples.ElapsedMilliseconds;
        Chart(0, DisplayCpu); Chart(1, DisplayRam); Chart(2, Hardware.load); Chart(3, fps);
    }

    static void Shot(string path)
    {
        // Layout is forced first so ActualWidth and ActualHeight reflect the current state; a zero
        // size makes the bitmap constructor throw.
        w.UpdateLayout();
        Border shell = El<Border>("shell");
        int width = (int)shell.ActualWidth;
        int height = (int)shell.ActualHeight;
        RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(shell) { Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream stream = File.Create(path))
            encoder.Save(stream);
    }
}
