/*
 * Builds parts of the settings pages and runs the live overlay's output. Row builders for optional
 * Windows components, manual power plans and the overlay editor add controls to the shared
 * `panel`. Several actions set `phase`, do slow work on a background task, then always clear
 * `phase` and call `Page(tab)` so the page redraws. `Publish` runs on each frame update: it
 * decides whether text goes to the external display or the built-in `hud` shows instead, and then
 * refreshes the status label. The editor works on local copies of the overlay settings, and the
 * globals change only when Save has written the overlay22.txt file. The power plan helpers keep a
 * two-line backup file so a manual plan change can be undone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

partial class App
{
    /// <summary>
    /// Adds one row per optional component; index 0 offers to stop a service and index 1 to suspend
    /// a task. If a backup file exists for the item, the row offers to restore instead. With
    /// `undoOnly`, items without a backup are skipped. Each button starts disabled and `LoadOpt`
    /// fills in the status later.
    /// </summary>
    static void OptionalRows(bool undoOnly)
    {
        Info("Componentes opcionais", 19); Info("Exigem permissão do Windows. Parar o compartilhamento pode interromper a transmissão na rede até reiniciar o serviço. Suspender a tarefa pode deixar mapas desatualizados até a reversão. Não altera o tipo de inicialização.", 14);
        // `i` copies the loop variable so each button's lambda captures its own index and not the
        // final value 2.
        for (int n = 0; n < 2; n++) { int i = n; bool undo = File.Exists(Optional.Backup(i)); if (!undo && undoOnly) continue; StackPanel l = Line(); panel.Children.Add(l); TextBlock name = Label(Optional.Title(i) + "    •    Consultando", 14, "#EEEEF4", false); name.Width = 510; l.Children.Add(name); Button b = Btn(undo ? "Restaurar" : (i == 0 ? "Parar serviço" : "Suspender tarefa"), () => Option(i, undo), "#2A2B36"); b.IsEnabled = false; l.Children.Add(b); LoadOpt(l, name, b, i, undo); }
    }
    /// <summary>
    /// Reads the status on a worker thread so the page is not blocked, then enables the button. If
    /// reading fails, the item is treated as absent: the label becomes a checkbox, a notice is
    /// added and the action button is removed.
    /// </summary>
    static async void LoadOpt(StackPanel l, TextBlock name, Button b, int i, bool undo)
    {
        // The parent check stops the update when the label is no longer in this row, for example
        // after the page has been rebuilt.
        try { string status = await Task.Run(() => Optional.Status(i)); name.Text = Optional.Title(i) + "    •    " + status + " • " + (undo ? "backup disponível" : "padrão salvo"); b.IsEnabled = true; }
        catch { if (!ReferenceEquals(name.Parent, l)) return; l.Children.Remove(name); l.Children.Insert(0, new CheckBox { Content = Optional.Title(i), Foreground = Color("Text"), Tag = i, FontSize = 14, Width = 510, VerticalContentAlignment = VerticalAlignment.Center }); Info(Optional.Title(i) + " não foi detectado neste Windows. O estado não será alterado.", 13); l.Children.Remove(b); }
    }
    /// <summary>
    /// Runs the PowerShell import script and reports the result as a notice. Any failure keeps the
    /// last good reading and shows the error text. The finally block clears `phase` and redraws in
    /// every case.
    /// </summary>
    static async void ImportDpc()
    {
        await Task.Delay(1500); string note;
        try {
            // The script is looked up in the Jalmevio folder under `Energy.dir`. If it is missing,
            // this throws, so the catch shows the standard message.
            string script = System.IO.Path.Combine(Energy.dir, "Jalmevio", "Compile-LatencyMonX.ps1"); if (!File.Exists(script)) throw new FileNotFoundException("Compile-LatencyMonX.ps1");
            await Task.Run(() => {
                using (Process p = Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -Source Measure -Force", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) {
                // Waits at most 150000 ms (150 s), then kills the process. A failed kill is
                // ignored, and the timeout is still reported.
                if (!p.WaitForExit(150000)) { try { p.Kill(); } catch { } throw new TimeoutException("O importador demorou mais que o esperado."); }
                // A non-zero exit code counts as failure even when the process finished in time.
                if (p.ExitCode != 0) throw new InvalidOperationException("Código " + p.ExitCode);
                }
            });
            note = "Leitura do aplicativo DPC atualizada.";
        } catch (Exception ex) { note = "Mostrando a última leitura válida. " + ex.Message; } finally { phase = null; Page(tab); }
        Say("notice", note);
    }
    /// <summary>
    /// Lets the user pick an .etl trace and runs `Optional.DpcReport` on it off the UI thread; the
    /// notice shows the saved report's path or the report's own message. A cancelled pick does nothing.
    /// </summary>
    static async void OpenEtl()
    {
        var d = new Microsoft.Win32.OpenFileDialog { Title = "Selecione o rastreamento ETL", Filter = "Rastreamento ETL|*.etl", CheckFileExists = true };
        if (d.ShowDialog(w) != true) return;
        string file = d.FileName, note;
        try { note = await Task.Run(() => Optional.DpcReport(file)); } catch (Exception ex) { note = ex.Message; }
        Say("notice", note);
    }
    /// <summary>
    /// Shows the "Restaurando" phase while `Ledger.Restore` runs off the UI thread. The notice
    /// shows only the first log line, or a "nothing to restore" message when the array is empty.
    /// </summary>
    static async void RestoreGroup()
    { phase = "Restaurando"; Page(tab); string note; try { string[] logs = await Task.Run(() => Ledger.Restore()); note = logs.Length > 0 ? "Restaurado\n" + logs[0] : "Não há ajustes para restaurar."; } catch (Exception ex) { note = ex.Message; } finally { phase = null; Page(tab); } Say("notice", note); }
    /// <summary>
    /// Status text is chosen by priority: no RTSS, then overlay off, then no game, then published
    /// or not. The first condition that matches wins.
    /// </summary>
    static void OsdStatus()
    {
        if (osdLabel != null) osdLabel.Text = "    " + (!rtss ? "Janela e sem bordas" : !overlayEnabled ? "Ative o overlay" : target == 0 ? "Aguardando jogo" : published ? "Dados enviados ao RTSS" : "RTSS indisponível • overlay do Windows");
    }
    /// <summary>
    /// Sends null to clear the external text, retrying up to four times with a 2 ms pause and
    /// stopping at the first success. `published` is reset even if all four attempts fail.
    /// </summary>
    static void ReleaseOsd() { if (published) { for (int i = 0; i < 4; i++) { if (Osd.Send(null)) break; Thread.Sleep(2); } published = false; } }
    /// <summary>
    /// The built-in hud hides (opacity 0) while text is published externally or while a known game
    /// is not in the foreground. Otherwise it uses the saved percentage, for example 80 gives 0.8.
    /// </summary>
    static double HudOpacity(int gamePid, int foreground, bool external)
    {
        return external || (gamePid != 0 && gamePid != foreground) ? 0 : hudAlpha / 100.0;
    }
    /// <summary>
    /// Publishes only when every gate holds: this instance owns control, RTSS is present, a game is
    /// tracked, the overlay is enabled and the game is the foreground process. In every other case
    /// any earlier text is cleared.
    /// </summary>
    static void Publish(double? fps)
    {
        int foregroundPid; GetWindowThreadProcessId(GetForegroundWindow(), out foregroundPid);
        // `target == foregroundPid` also means alt-tabbing away from the game withdraws the
        // external text.
        bool external = ownsControl && rtss && target != 0 && overlayEnabled && target == foregroundPid;
        if (!external) ReleaseOsd();
        else
        {
            // The first line always carries FPS, and the session statistics are added only when a
            // session exists.
            string text = "JALMEVIO   |   " + Fmt(fps) + " FPS";
            if (session != null) text += "   AVG " + Fmt(session.Avg) + "   MIN " + Fmt(session.min) + "   MAX " + Fmt(session.max) + "   1% " + Fmt(session.Low);
            text += "\n" + Hardware.gpu + "   " + Fmt(Hardware.load) + "%   " + Fmt(Hardware.temp) + " C   " + Fmt(Hardware.watts) + " W   " + Fmt(Hardware.gpuMHz) + " MHz";
            // Compact mode stops after the GPU line, so the VRAM, CPU and RAM lines appear only in
            // full mode.
            if (!compact) text += "\nVRAM   " + GB(Hardware.videoUsed) + " / " + GB(Hardware.videoGB) + " GB   " + Fmt(Hardware.vramMHz) + " MHz\n" + Hardware.chip + "   " + Fmt(DisplayCpu) + "%   " + Fmt(Hardware.cpuMHz) + " MHz\nRAM   " + GB(Hardware.used) + " / " + GB(Hardware.gb) + " GB   " + Hardware.speed;
            // A failed send clears what was shown before, so stale numbers are not left on screen.
            if (Osd.Send(text)) published = true; else ReleaseOsd();
        }
        // Runs after publishing so the hud opacity reflects this call's `published` result.
        if (hud != null) hud.Opacity = HudOpacity(target, foregroundPid, published);
        OsdStatus();
    }
    /// <summary>
    /// Tests bit `i` of the twelve-bit metric mask; for example, mask 5 shows metrics 0 and 2.
    /// </summary>
    static bool Shows(int i) { return (metricMask & (1 << i)) != 0; }
    static void LoadOverlay()
    {
        // Expects exactly five integer lines: mask 1–4095, scale 75–135, opacity 45–100, corner
        // 0–3 and color 0–3. If any value is out of range, the whole file is ignored. A missing
        // file or a parse error is swallowed too, so the current values stay.
        try { if (preview) return; int[] v = File.ReadAllLines(dataFile("overlay22.txt")).Select(int.Parse).ToArray(); if (v.Length == 5 && v[0] > 0 && v[0] <= 4095 && v[1] >= 75 && v[1] <= 135 && v[2] >= 45 && v[2] <= 100 && v[3] >= 0 && v[3] < 4 && v[4] >= 0 && v[4] < 4) { metricMask = v[0]; hudScale = v[1]; hudAlpha = v[2]; hudCorner = v[3]; hudColor = v[4]; } } catch { }
    }
    /// <summary>
    /// Text is created white and then recolored with the theme key, so `ink` names a theme color,
    /// not a hex value.
    /// </summary>
    static TextBlock OText(string s, int n = 14, string ink = "Text", bool bold = false) { TextBlock t = Label(s, n, "#FFFFFF", bold); t.Foreground = Ink(ink); return t; }
    static Border OCard(StackPanel c) { return new Border { Background = Ink("Tile"), BorderBrush = Ink("Edge"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(17, 14, 17, 13), Margin = new Thickness(0, 0, 10, 12), Child = c }; }
    static void OTitle(StackPanel host, string icon, string title, string key)
    {
        StackPanel l = Line(); l.Margin = new Thickness(0, 0, 0, 10); TextBlock i = OText(icon, 18, key); i.FontFamily = new FontFamily("Segoe MDL2 Assets"); i.Margin = new Thickness(0, 0, 10, 0); l.Children.Add(i); l.Children.Add(OText(title, 17, "Text", true)); host.Children.Add(l);
    }
    static Button OButton(string title, Action act, bool primary = false) { Button b = Btn(title, act, "#2A2B36"); b.Background = primary ? Highlight() : Ink("ButtonBg"); b.Foreground = primary ? Brushes.White : Ink("Text"); b.FontSize = 14; b.Height = 34; return b; }
    /// <summary>
    /// Builds the overlay editor. The toggles, presets, corner, color and layout buttons change
    /// only local copies. Each control adds a redraw action to `draws`, and `draw` runs them all
    /// after any change. Nothing takes effect until Save.
    /// </summary>
    static void OverlayPage()
    {
        StackPanel root = new StackPanel { Tag = "theme" };
        panel.Children.Add(root);
        DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 6, 12) };
        root.Children.Add(head);
        TextBlock summary = OText("", 14, "Muted");
        StackPanel titles = new StackPanel();
        titles.Children.Add(OText("Personalize seu overlay", 22, "Text", true));
        titles.Children.Add(summary);
        StackPanel actions = Line();
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(actions);
        head.Children.Add(titles);

        // Working copies of the saved settings. Editing them leaves the running overlay untouched
        // until Save assigns them back.
        int next = metricMask, corner = hudCorner, tone = hudColor; bool small = compact; string shortcut = hotkey;
        string[] names = { "FPS e média", "1% low", "0,1% low", "Frametime", "Temperatura da CPU", "Temperatura da GPU", "Uso da CPU", "Uso da GPU", "Memória RAM", "Memória de vídeo", "Frequências", "Potência da GPU" };
        UniformGrid board = new UniformGrid { Columns = 3 };
        root.Children.Add(board);
        List<Action> draws = new List<Action>();
        Action draw = delegate
        {
            summary.Text = Enumerable.Range(0, 12).Count(i => (next & (1 << i)) != 0) + " de 12 métricas   •   Janela externa";
            foreach (Action a in draws) a();
        };
        // Orders the metric indexes into three cards (frames, CPU and RAM, video card), so toggles
        // are grouped by device and not by bit order.
        int[][] groups = { new[] { 0, 1, 2, 3 }, new[] { 6, 4, 8, 10 }, new[] { 7, 5, 9, 11 } };
        for (int g = 0; g < 3; g++)
        {
            StackPanel c = new StackPanel();
            board.Children.Add(OCard(c));
            OTitle(c, new[] { "\uE9D9", "\uE950", "\uE7F4" }[g], new[] { "Quadros", "Processador e RAM", "Placa de vídeo" }[g], new[] { "Accent", "Ram", "Blue" }[g]);
            foreach (int i in groups[g])
            {
                int bit = 1 << i;
                Ellipse knob = new Ellipse { Height = 14, Width = 14 };
                Border track = new Border { CornerRadius = new CornerRadius(11), Height = 21, Width = 37, Padding = new Thickness(3), Child = knob };
                DockPanel line = new DockPanel();
                DockPanel.SetDock(track, Dock.Right);
                line.Children.Add(track);
                TextBlock name = OText(names[i], 15);
                line.Children.Add(name);
                Button row = new Button { Content = line, Cursor = Cursors.Hand, Height = 37, Background = Brushes.Transparent };
                row.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='Transparent' CornerRadius='7' Padding='2,0'><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='.74'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
                // XOR flips this metric's bit, so each click toggles it on or off.
                row.Click += (s, e) => { next ^= bit; draw(); };
                c.Children.Add(row);
                draws.Add(delegate
                {
                    bool on = (next & bit) != 0;
                    knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                    knob.Fill = on && theme == 1 ? Brushes.Black : Brushes.White;
                    track.Background = on ? Ink("Accent") : Ink("Edge");
                    name.Foreground = Ink(on ? "Text" : "Muted");
                    // The accessible name carries the on or off state, because the switch itself
                    // is only shapes.
                    AutomationProperties.SetName(row, names[i] + (on ? " ligada" : " desligada"));
                });
            }
        }
        actions.Children.Add(OButton("Só FPS", () => { next = 1; small = true; draw(); }));
        // 1|2|8|64|128 = 203 turns on bits 0, 1, 3, 6 and 7: FPS, 1% low, frametime, CPU use and
        // GPU use.
        actions.Children.Add(OButton("Competitivo", () => { next = 1 | 2 | 8 | 64 | 128; small = true; draw(); }));
        // 4095 sets all twelve bits.
        actions.Children.Add(OButton("Tudo", () => { next = 4095; small = false; draw(); }));

        UniformGrid bottom = new UniformGrid { Columns = 3 };
        root.Children.Add(bottom);
        StackPanel scale = new StackPanel();
        bottom.Children.Add(OCard(scale));
        OTitle(scale, "\uE740", "Dimensões", "Accent");
        // Adds a labelled slider to the size card. The slider snaps to steps of 5, and its readout
        // is refreshed as an integer percentage.
        Func<string, int, int, int, Slider> slider = (title, min, max, val) =>
        {
            DockPanel line = new DockPanel();
            TextBlock value = OText(val + "%", 14, "Text", true);
            DockPanel.SetDock(value, Dock.Right);
            line.Children.Add(value);
            line.Children.Add(OText(title, 14, "Muted", false));
            scale.Children.Add(line);
            Slider s = new Slider { Minimum = min, Maximum = max, Value = val, TickFrequency = 5, IsSnapToTickEnabled = true, IsMoveToPointEnabled = true, Margin = new Thickness(0, 5, 0, 9), Foreground = Ink("Accent") };
            s.ValueChanged += (o, e) => value.Text = (int)s.Value + "%";
            scale.Children.Add(s);
            return s;
        };
        Slider size = slider("Tamanho", 75, 135, hudScale), alpha = slider("Opacidade", 45, 100, hudAlpha);
        StackPanel pos = new StackPanel();
        bottom.Children.Add(OCard(pos));
        OTitle(pos, "\uE8A9", "Posição na tela", "Blue");
        UniformGrid cells = new UniformGrid { Columns = 2, Margin = new Thickness(0, 2, 0, 4) };
        pos.Children.Add(cells);
        // The index doubles as the corner code used by `Place`: bit 0 selects right and bit 1
        // selects bottom.
        string[] words = { "↖   Esquerda", "Direita   ↗", "↙   Esquerda", "Direita   ↘" };
        for (int i = 0; i < 4; i++)
        {
            int index = i;
            Button b = OButton(words[i], () => { corner = index; draw(); });
            cells.Children.Add(b);
            draws.Add(delegate { b.Background = corner == index ? Highlight() : Ink("ButtonBg"); b.Foreground = corner == index ? Brushes.White : Ink("Muted"); });
        }
        StackPanel dots = Line();
        pos.Children.Add(dots);
        TextBlock label = OText("Cor do FPS", 13, "Muted", false);
        label.Margin = new Thickness(0, 0, 13, 0);
        dots.Children.Add(label);
        for (int i = 0; i < 4; i++)
        {
            int index = i;
            Ellipse e = new Ellipse { Fill = Color(fpsColors[i]), Width = 17, Height = 17, Stroke = Ink("Edge"), StrokeThickness = .6 };
            Border ring = new Border { Child = e, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.5), Padding = new Thickness(3) };
            Button b = OButton("", () => { tone = index; draw(); });
            b.Content = ring;
            b.ToolTip = new[] { "Vermelho", "Branco", "Azul", "Verde" }[i];
            b.Background = Brushes.Transparent;
            b.Margin = new Thickness(-8, 0, -8, 0);
            dots.Children.Add(b);
            draws.Add(delegate { ring.BorderBrush = tone == index ? Ink("Text") : Brushes.Transparent; });
        }

        StackPanel options = new StackPanel();
        bottom.Children.Add(OCard(options));
        OTitle(options, "\uE765", "Layout e atalho", "Ram");
        UniformGrid modes = new UniformGrid { Columns = 2 };
        options.Children.Add(modes);
        foreach (bool compactMode in new[] { false, true })
        {
            Button b = OButton(compactMode ? "Compacto" : "Completo", () => { small = compactMode; draw(); });
            modes.Children.Add(b);
            draws.Add(delegate { b.Background = small == compactMode ? Highlight() : Ink("ButtonBg"); b.Foreground = small == compactMode ? Brushes.White : Ink("Muted"); });
        }
        options.Children.Add(OText("Atalho global", 13, "Muted", false));
        // The button's own action does nothing; its Click handler below opens the menu of
        // available shortcuts.
        Button pick = OButton("", () => { }, false);
        pick.Content = shortcut + "    ▾";
        options.Children.Add(pick);
        ContextMenu menu = new ContextMenu { Background = Ink("ButtonBg"), Foreground = Ink("Text"), PlacementTarget = pick, Placement = PlacementMode.Bottom };
        foreach (string value in shortcutsList)
        {
            MenuItem item = new MenuItem { Header = value, Foreground = Ink("Text"), Background = Ink("ButtonBg") };
            // Picking a shortcut changes only the local choice; it is bound when Save runs.
            item.Click += (s, e) => { shortcut = value; pick.Content = value + "    ▾"; };
            menu.Items.Add(item);
        }
        pick.Click += (s, e) => menu.IsOpen = true;
        draw();

        DockPanel footer = new DockPanel();
        root.Children.Add(footer);
        // Checks control, at least one metric, and the shortcut binding before writing anything.
        // The file is written before the globals are assigned, so a failed write leaves the
        // running settings unchanged. Layout mode is assigned here but is not one of the five
        // values in overlay22.txt.
        Button save = OButton("Salvar e atualizar   ✓", delegate
        {
            try
            {
                if (preview || !ownsControl) { Say("notice", "Aguarde o controle do painel."); return; }
                if (next == 0) { Say("notice", "Escolha ao menos uma métrica."); return; }
                // `Bind` is tried only when the shortcut changed, and a failed bind stops the save
                // and shows `bindStatus`.
                if (shortcut != hotkey && !Bind(shortcut)) { Say("notice", bindStatus); return; }
                Ledger.Atomic(dataFile("overlay22.txt"), string.Join("\n", new[] { next, (int)size.Value, (int)alpha.Value, corner, tone }));

                metricMask = next; hudScale = (int)size.Value; hudAlpha = (int)alpha.Value; hudCorner = corner; hudColor = tone; compact = small;
                SaveOpts(); SaveExtras(); SyncHud();
                Say("notice", "Overlay salvo.   •   " + bindStatus);
            }
            catch (Exception ex) { Say("notice", ex.Message); }
        }, true);
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(save);
        Button cpuLog = OButton("Vincular log da CPU", SensorLog.Select, false);
        DockPanel.SetDock(cpuLog, Dock.Right);
        footer.Children.Add(cpuLog);
        Button sensors = OButton("Verificar sensores", delegate
        {
            CpuThermal.Refresh();
            // Frame capture restarts only when a game is tracked, this instance has control, no
            // check or phase is running, and capture is blocked or has no FPS yet.
            if (target != 0 && ownsControl && !checking && phase == null && (Frames.blocked || lastFps == null)) Frames.Restart(target);
            Say("notice", "Nova leitura solicitada.");
        }, false);
        DockPanel.SetDock(sensors, Dock.Right);
        footer.Children.Add(sensors);
        TextBlock status = OText("", 13, "Muted");
        status.TextWrapping = TextWrapping.Wrap;
        footer.Children.Add(status);
        // Kept in a static field so `OverlayState` can refresh this label later without rebuilding
        // the page.
        overlayInfo = status;
        OverlayState();
    }
    /// <summary>
    /// Does nothing unless the overlay tab is open and its status label exists.
    /// </summary>
    static void OverlayState()
    {
        if (tab != "overlayPro" || overlayInfo == null) return;
        overlayInfo.Text = (target == 0 ? "Aguardando jogo   •   Use janela sem bordas se necessário." : GameTitle(game) + "   •   " + Frames.state)
            + "\nCPU   •   " + CpuThermal.Status();
    }
    /// <summary>
    /// Finds the hud's top-left point in device pixels inside `area`, with an 18-pixel margin. The
    /// hud size is scaled by the DPI transform; when there is no presentation source, the identity
    /// transform is used. `Math.Max` keeps the hud from starting left of or above the area when it
    /// is larger than the area.
    /// </summary>
    static void Place(System.Drawing.Rectangle area, out int x, out int y)
    {
        PresentationSource source = PresentationSource.FromVisual(hud); System.Windows.Media.Matrix dpi = source == null ? System.Windows.Media.Matrix.Identity : source.CompositionTarget.TransformToDevice;
        x = (hudCorner & 1) == 0 ? area.Left + 18 : Math.Max(area.Left, area.Right - 18 - (int)(hud.ActualWidth * dpi.M11));
        y = (hudCorner & 2) == 0 ? area.Top + 18 : Math.Max(area.Top, area.Bottom - 18 - (int)(hud.ActualHeight * dpi.M22));
    }
    static void HudMetrics(double? fps)
    {
        // The temperature line holds GPU temperature (bit 5) and GPU use (bit 7).
        tempLine.Text = (Shows(5) ? Fmt(Hardware.temp) + " °C   " : "") + (Shows(7) ? Fmt(Hardware.load) + " %" : "");
        cpuLine.Text = (Shows(6) ? "CPU  " + Fmt(DisplayCpu) + " %    " : "") + (Shows(4) ? Fmt(CpuThermal.Current()) + " °C    " : "") + (Shows(10) ? Fmt(Hardware.cpuMHz) + " MHz" : "");
        // With frequencies off (bit 10), the video line keeps only the text before the first '•'
        // and the RAM line keeps its first two '•'-separated parts.
        if (!Shows(10)) { videoLine.Text = videoLine.Text.Split('•')[0]; ramLine.Text = string.Join(" • ", ramLine.Text.Split('•').Take(2)); }
        // Frametime is 1000 / fps, so 125 fps shows 8 ms. A null or zero fps shows no value, which
        // avoids dividing by zero.
        extraLine.Text = (!Shows(2) ? "" : "0,1% LOW   " + Fmt(session == null ? (double?)null : session.Tail(1000)) + "    ") + (!Shows(3) ? "" : "QUADRO   " + N(fps == null || fps <= 0 ? (double?)null : 1000 / fps, " ms"));
        rate.Foreground = Color(fpsColors[hudColor]);
    }
    static string manualFile { get { return dataFile("plano-manual.bak"); } }
    /// <summary>
    /// While a game is tracked, this defers to `Energy.Change(plan, true)`. Otherwise the backup
    /// records the plan to go back to and the plan just applied. If a backup exists and the active
    /// plan still equals its applied plan, the older original is kept. For example, Balanced → High
    /// gives "Balanced/High", and High → Ultimate then gives "Balanced/Ultimate".
    /// </summary>
    static string ApplyManual(Guid plan)
    {
        if (target != 0) return Energy.Change(plan, true);
        try {
            Guid original = Energy.Active(); if (!Energy.plans.ContainsKey(original)) return "Plano original desconhecido.";
            Guid returnTo = original;
            if (File.Exists(manualFile)) {
                string[] old = File.ReadAllLines(manualFile); Guid savedManual;
                if (old.Length != 2 || !Guid.TryParse(old[0], out returnTo) || !Guid.TryParse(old[1], out savedManual)) return "Backup de energia inválido.";
                // If the active plan no longer matches the saved applied plan, it was changed
                // elsewhere, so the current plan becomes the new one to return to.
                if (original != savedManual) returnTo = original;
            }
            // The backup is written before the switch, so a failure during the change still leaves
            // a restore record.
            Ledger.Atomic(manualFile, returnTo + Environment.NewLine + plan);
            string message = Energy.Change(plan, false);
            // If the switch did not take, the backup's applied field is set back to the active
            // plan.
            if (Energy.Active() != plan) Ledger.Atomic(manualFile, returnTo + Environment.NewLine + original);
            // When the active plan is the one to return to, there is nothing to undo, so the
            // backup is removed.
            if (Energy.Active() == returnTo) File.Delete(manualFile);
            Ledger.Log("Energia manual", message); return message;
        } catch (Exception ex) { Ledger.Log("Energia manual", ex.Message); return ex.Message; }
    }
    /// <summary>
    /// Returns an empty string when there is no backup. It switches back only if the plan this tool
    /// applied is still active. The backup is deleted only after the original plan is confirmed
    /// active, so an outside change keeps the backup.
    /// </summary>
    static string RevertManual()
    {
        if (!File.Exists(manualFile)) return "";
        try {
            string[] p = File.ReadAllLines(manualFile); Guid original, applied;
            if (p.Length != 2 || !Guid.TryParse(p[0], out original) || !Guid.TryParse(p[1], out applied)) return "Backup inválido.";
            if (Energy.Active() == applied) Energy.Change(original, false);
            if (Energy.Active() != original) return "Plano alterado externamente ou indisponível. Backup mantido.";
            File.Delete(manualFile); Ledger.Log("Energia manual", "Restaurada"); return "Plano original restaurado.";
        } catch (Exception ex) { return ex.Message; }
    }
    static void ManualRow()
    {
        if (!File.Exists(manualFile)) return;
        // Restoring is allowed only while no game is tracked, and it asks for confirmation first.
        // The page is redrawn before the notice so the button disappears once the backup is gone.
        panel.Children.Add(Btn("Restaurar plano manual anterior", () => { if (target == 0 && Confirm("Restaurar o plano de energia original?")) { string m = RevertManual(); Page(tab); Say("notice", m); } else if (target != 0) Say("notice", "Aguarde o fim da partida."); }, "#2A2B36"));
    }
    /// <summary>
    /// Adds one run to the CSV. Runs with no frames are skipped, which also avoids dividing by zero
    /// for the average frametime.
    /// </summary>
    static void ExportRun(Run s)
    {
        if (preview || s.frames == 0) return; string file = dataFile("quadros-21.csv");
        // Drops the header, keeps the last 99 data rows and puts the header back, so with the new
        // row the file holds at most 100 runs.
        List<string> rows = File.Exists(file) ? File.ReadAllLines(file).Skip(1).Reverse().Take(99).Reverse().ToList() : new List<string>(); rows.Insert(0, "Data;Jogo;Quadros;Frametime ms;FPS;FPS min;1% low;0,1% low;Acima de 50 ms");
        // The game column is the second ';' field of `s.Csv()`, and the average frametime is `sum
        // / frames`.
        rows.Add(string.Join(";", new object[] { s.start.ToString("s"), s.Csv().Split(';')[1], s.frames, N(s.sum / s.frames, ""), N(s.Avg, ""), N(s.min, ""), N(s.Low, ""), N(s.Tail(1000), ""), s.spikes }));
        Ledger.Atomic(file, string.Join(Environment.NewLine, rows));
    }
    /// <summary>
    /// Opens the data folder through the shell. Nothing opens in preview mode.
    /// </summary>
    static void Folder() { if (!preview) Process.Start(new ProcessStartInfo(Energy.dir) { UseShellExecute = true }); }
}
