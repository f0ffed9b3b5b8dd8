/*
 * Builds the panel's game library, power plan, Windows options and hardware sensor pages, and runs
 * the game detection that drives each session. DetectGame picks the best-scoring visible process
 * and stops any earlier session. It then applies the plan that GamePlan chooses and starts frame
 * capture and BeginBoost; EndBoost undoes that session state. Bind registers the overlay hotkey on
 * the window handle once Hotkeys receives it, and KeyHandler toggles the overlay on each press.
 * Every page builder appends to the shared panel and is rebuilt through Page, so each toggle saves
 * its setting first and then redraws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

internal partial class App
{
    static void Games()
    {
        var actions = Line();
        panel.Children.Add(actions);
        actions.Children.Add(Btn("＋  Adicionar jogos", delegate {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Jogos Windows|*.exe", Multiselect = true };
            if (dlg.ShowDialog(w) != true) return;
            int added = 0;
            foreach(var file in dlg.FileNames)
                if (!library.ContainsKey(file) && !file.Equals(exe, StringComparison.OrdinalIgnoreCase)) { library[file] = Guid.Empty; added++; }
            SaveGames(); Page(tab); Say("notice", added + " adicionados. Os jogos repetidos foram ignorados.");
        }, accent));
        actions.Children.Add(Btn("Atualizar lista", delegate { Page(tab); }, "#2A2B36"));

        gameLabel = Label("", 15, "#73DFC3", true);
        // UpdateGames runs right after the label exists so it shows the current detection state
        // straight away.
        actions.Children.Add(gameLabel); UpdateGames();

        Info("Biblioteca   /   " + library.Count, 20);
        if (library.Count == 0) Info("Adicione um ou mais arquivos .exe. Jogos reconhecidos da Steam e do Xbox continuam com detecção automática.", 15);
        foreach (var item in library)
        {
            string path = item.Key;
            var card = new StackPanel();
            var head = Line();
            var title = Label(Path.GetFileNameWithoutExtension(path), 20, "#FFFFFF", true);
            title.MaxWidth = 360; head.Children.Add(title);
            bool exists = File.Exists(path);
            head.Children.Add(Label((exists ? "     ●  Instalado" : "     Arquivo ausente"), 13, exists ? "#65DABD" : "#FFB077", false));
            card.Children.Add(head);
            var location = Label(path, 12, "#A7AABD", false); location.ToolTip = path;
            location.Margin = new Thickness(0, 5, 0, 7); card.Children.Add(location);

            var buttons = Line(); card.Children.Add(buttons);
            // Does nothing in preview; the game starts in its own folder, and launch errors become
            // a notice instead of propagating.
            var open = Btn("Abrir jogo", delegate { if (preview) return; try { if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false }); } catch(Exception ex) { Say("notice", "Falha ao iniciar: " + ex.Message); } }, accent);
            open.IsEnabled = exists; buttons.Children.Add(open);
            // Guid.Empty sits at index 0 so combo box indexes match this list; a saved plan that
            // no longer exists gives IndexOf -1, which Math.Max turns into the default entry.
            var plans = new List<Guid> { Guid.Empty }; plans.AddRange(Energy.plans.Keys);
            var box = new ComboBox { Width = 208, Height = 32, Margin = new Thickness(4, 0, 14, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Plano de energia para a próxima sessão" };
            foreach(var p in plans) box.Items.Add(p == Guid.Empty ? "Do perfil ou padrão" : Plan(p));
            box.SelectedIndex = Math.Max(0, plans.IndexOf(item.Value));
            box.SelectionChanged += delegate { if (box.SelectedIndex >= 0) { library[path] = plans[box.SelectedIndex]; SaveGames(); Say("notice", "Plano salvo para a próxima partida."); } };
            buttons.Children.Add(box);
            buttons.Children.Add(PolicyBox(path));
            // Also drops the game's custom policy, so no stored policy remains for a path that is
            // no longer listed.
            buttons.Children.Add(Btn("Remover da lista", delegate { library.Remove(path); customPolicies.Remove(path); StorePolicies(); SaveGames(); Page(tab); }, "#2A2B36"));
            if (IsFive(Path.GetFileNameWithoutExtension(path))) card.Children.Add(Label("O painel acompanha o processo gráfico do FiveM quando ele substitui o inicializador.", 13, "#C6C8D6", false));
            panel.Children.Add(Card(card, "#1B1C25", 16));
        }
    }
    /// <summary>
    /// Does nothing until the games page has created gameLabel.
    /// </summary>
    static void UpdateGames()
    {
        if (gameLabel != null) gameLabel.Text = target == 0 ? "   Nenhum jogo detectado" : "   Monitorando " + GameTitle(game) + "  •  PID " + target;
    }
    static void DrawPower()
    {
        // Snapshots the active plan and target so the whole page shows one state; activeSeen also
        // decides which manual button is marked current.
        activeSeen = Energy.Active(); seenTarget = target;
        var status = new UniformGrid { Rows = 1, Columns = 3 }; panel.Children.Add(status);
        foreach(string title in new[] { "ATIVO NO WINDOWS", "PADRÃO PARA JOGOS", "AUTOMAÇÃO" })
        {
            var box = new StackPanel();
            box.Children.Add(Label(title, 12, "#ADB1BE", false));
            // Automation reads as waiting while control is not owned (outside preview), then
            // paused when auto is off, then waiting or in match depending on whether a game is
            // tracked.
            string detail = title == "ATIVO NO WINDOWS" ? Plan(activeSeen) :
                title == "AUTOMAÇÃO" ? (!ownsControl && !preview) ? "Aguardando" : !auto ? "Pausada" : target == 0 ? "Aguardando jogo" : "Em partida" : Plan(selected);
            box.Children.Add(Label(detail, 20, title == "ATIVO NO WINDOWS" ? "#5AE3B5" : "#F8F8FA", true));
            status.Children.Add(Card(box, "#1B1C25", 16));
        }
        Info("Alterar agora no Windows", 20);
        Info(target == 0 ? "O plano escolhido aqui permanece ativo após fechar o painel. Você pode voltar ao anterior a qualquer momento." : "A troca vale até o fim desta partida. Depois, o painel restaura o plano anterior.", 14);
        var manual = new WrapPanel(); panel.Children.Add(manual);
        foreach(var p in Energy.plans)
        {
            Guid id = p.Key; bool current = id == activeSeen;
            var b = Btn(current ? "✓  " + p.Value + "  ·  ativo" : "Usar " + p.Value, delegate { if (preview || !ownsControl) return; string message = ApplyManual(id); Page("power"); Say("notice", message); }, current ? "#145647" : "#2B2C38");
            // The current plan cannot be reapplied, and manual changes need control of the panel
            // unless in preview; the click handler checks the same condition again.
            b.IsEnabled = !current && (preview || ownsControl); manual.Children.Add(b);
        }
        Info("Ao detectar um jogo", 20);
        Info("Salva a preferência para a próxima partida. O plano individual da biblioteca tem prioridade. Alto desempenho pode aumentar consumo e temperatura.", 14);
        var wrap = new WrapPanel(); panel.Children.Add(wrap);
        foreach(var p in Energy.plans)
        {
            Guid id = p.Key;
            // Only stores the preference; the Windows plan itself changes at the next game
            // detection, unless the library or policy plan takes priority in GamePlan.
            wrap.Children.Add(Btn((selected == id ? "✓  " : "") + p.Value, delegate { selected = id; Save(); Page(tab); Say("notice", "Preferência salva. Plano atual do Windows: " + Plan(Energy.Active())); }, selected == id ? accent : "#282A35"));
        }
        energyState = Label("", 14, "#B4C6DF", false); energyState.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(energyState); PowerStatus();
    }
    /// <summary>
    /// Does nothing unless the power page has created energyState.
    /// </summary>
    static void PowerStatus() { if (energyState != null) energyState.Text = target == 0 ? (auto ? "O Windows só muda automaticamente ao detectar o jogo." : "Automação pausada. O plano de jogo está salvo.") : "Em uso por " + GameTitle(game) + "   /   " + Plan(Energy.Active()); }

    /// <summary>
    /// Picks the session plan: the library entry for the profile key wins if it names a known plan,
    /// then the chosen policy's plan, then the global selection; an entry not found in Energy.plans
    /// falls through.
    /// </summary>
    static Guid GamePlan()
    {
        Guid own;
        if (library.TryGetValue(profileKey, out own) && Energy.plans.ContainsKey(own)) return own;
        if (playing >= 0 && Energy.plans.ContainsKey(policies[playing].plan)) return policies[playing].plan;
        return selected;
    }
    static void DetectGame()
    {
        if (preview || checking || optionalBusy) return;
        // On first gaining control, restores earlier priorities, power plan and visual effects,
        // binds the hotkey and redraws before any detection takes place.
        if (!ownsControl) { if (!Acquire()) return; Priorities(true); Energy.Restore(); RecoverFx(); Bind(hotkey); SyncHud(); Page(tab); }
        if (!auto) return;
        int fore; GetWindowThreadProcessId(GetForegroundWindow(), out fore);
        // Skips the scan while the tracked game stays in the foreground, except for the
        // special-cased names below, which can hand over to a different process that must still be
        // picked up.
        if (target != 0 && fore == target && !game.Equals("FiveM", StringComparison.OrdinalIgnoreCase) && !game.Equals("PlayGTAV", StringComparison.OrdinalIgnoreCase) && !IsFive(game)) return; // O jogo segue aberto

        int found = 0, best = 0; string name = "", profile = "";
        var visible = new HashSet<int>();
        // Collects process IDs that own a visible window with no owner window (GetWindow with 4 is
        // GW_OWNER); if enumeration fails, detection is skipped for this round.
        if (!EnumWindows(delegate(IntPtr h, IntPtr arg) {
            if (IsWindowVisible(h) && GetWindow(h, 4) == IntPtr.Zero) { int id; GetWindowThreadProcessId(h, out id); if (id > 0) visible.Add(id); }
            return true;
        }, IntPtr.Zero)) return;

        foreach (Process p in Process.GetProcesses())
        using (p) try
        {
            // A process counts only if it has such a window or is the current target; the target
            // is kept without a window only while its name still matches game, so a reused PID
            // with another name must qualify again.
            if (p.Id != target && !visible.Contains(p.Id)) continue;
            string candidate = p.ProcessName; bool guardedTarget = p.Id == target && game == candidate;
            if (!guardedTarget && !visible.Contains(p.Id)) continue;
            if (candidate.Equals("PlayGTAV", StringComparison.OrdinalIgnoreCase) && target != 0 && !game.Equals("PlayGTAV", StringComparison.OrdinalIgnoreCase)) continue;
            if (candidate.Equals("PelleTec", StringComparison.OrdinalIgnoreCase)) continue;
            string path = ProcessStats.PathFor(p.Id); if (!guardedTarget && !IsGame(candidate, path)) continue;
            string key = library.ContainsKey(path) ? path : ""; if (IsFive(candidate) && key == "") key = library.Keys.FirstOrDefault(x => IsFive(Path.GetFileNameWithoutExtension(x))) ?? "";
            // The current target starts at 20 and others at 1, plus 8 for a library entry and 50
            // for foreground. A foreground library game with no target scores 59 and beats a
            // background target at 20 or 28; the +70 boosts let a handed-over process win even in
            // the background.
            int score = (guardedTarget ? 20 : 1) + (key == "" ? 0 : 8); if (fore == p.Id) score += 50;
            if ((candidate.Equals("GTA5", StringComparison.OrdinalIgnoreCase) || candidate.Equals("GTA5_Enhanced", StringComparison.OrdinalIgnoreCase)) && game.Equals("PlayGTAV", StringComparison.OrdinalIgnoreCase)) score += 70;
            if (IsFive(candidate) && !candidate.Equals("FiveM", StringComparison.OrdinalIgnoreCase) && (target==0 || game.Equals("FiveM", StringComparison.OrdinalIgnoreCase))) score += 70;
            // Evitar que o FiveM seja confundido com um jogo no último
            // instante e troque o mesmo processo de gerenciador apenas
            // porque retomou o foco.
            if (candidate.Equals("FiveM", StringComparison.OrdinalIgnoreCase) && IsFive(game) && !game.Equals("FiveM", StringComparison.OrdinalIgnoreCase)) score = 1;
            // Only a strictly higher score replaces the pick, so ties keep the first process
            // found; errors from a process that exits mid-scan are swallowed by the empty catch.
            if (score > best) { best = score; found = p.Id; name = candidate; profile = key; }
        } catch (Exception) { }

        // Keeping the same process changes nothing; otherwise the old session is stopped before
        // the new one starts.
        if (found == target) return;
        if (target != 0) Stop();
        if (found != 0)
        {
            // profileKey and playing must be set before GamePlan and BeginBoost, because both read
            // them.
            target = found; game = name; profileKey = profile; playing = ChoiceFor(profile);
            bool changed = Energy.Apply(GamePlan());
            Frames.Restart(target); StartRun(); BeginBoost(); CloseSelected();
            if (!changed) Say("notice", "O Windows não confirmou a troca. Em uso: " + Plan(Energy.Active()));
        }
        UpdateGames();
    }

    static bool Bind(string value)
    {
        // Unknown values fall back to Ctrl + F9; "Desligado" registers nothing and only
        // unregisters the current hotkey.
        if (!shortcutsList.Contains(value)) value = "Ctrl + F9";
        if (preview) return true;
        // Without the window handle nothing is registered and the caller gets false.
        if (hookHwnd == IntPtr.Zero) return false;
        bool disabled = value == "Desligado";
        // Alternates between two IDs so the new hotkey is registered before the old one is
        // dropped; if registration fails, the old one stays active and hotkey keeps its value.
        int nextId = shortcutId == 4410 ? 4411 : 4410;
        if (!disabled)
        {
            // MOD_NOREPEAT (0x4000) plus MOD_CONTROL or MOD_ALT by the value's prefix; the key is
            // the last space-separated token, so "Ctrl + F9" gives F9 through KeyInterop.
            uint mod = 0x4000 | (value.StartsWith("Ctrl") ? 0x2u : value.StartsWith("Alt") ? 0x1u : 0u);
            var key = (Key)Enum.Parse(typeof(Key), value.Split(' ').Last());
            if (!RegisterHotKey(hookHwnd, nextId, mod, (uint)KeyInterop.VirtualKeyFromKey(key))) { bindStatus = "Atalho em uso. Escolha outra tecla."; return false; }
        }
        UnregisterHotKey(hookHwnd, shortcutId);
        shortcutId = nextId; hotkey = value;
        bindStatus = disabled ? "Sem atalho" : "Atalho global: " + value;
        El<Button>("hud").ToolTip = bindStatus;
        return true;
    }
    static void Hotkeys()
    {
        if (preview) return;
        w.SourceInitialized += delegate {
            hookHwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(hookHwnd).AddHook(KeyHandler);
            // The handle exists only once SourceInitialized fires. If the saved hotkey is taken,
            // each other entry is tried in order until one registers.
            if (ownsControl && !Bind(hotkey))
                foreach (string item in shortcutsList)
                    if (item != hotkey && Bind(item)) break;
        };
        // The registration is released when the window closes.
        w.Closed += delegate { UnregisterHotKey(hookHwnd, shortcutId); };
    }
    static IntPtr KeyHandler(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled)
    {
        // 0x312 is WM_HOTKEY, and wParam carries the registered ID, so only the currently bound ID
        // toggles the overlay.
        if (msg == 0x312 && wp.ToInt32() == shortcutId)
        {
            handled = true; overlayEnabled = !overlayEnabled; SaveExtras(); SyncHud();
            if (tab == "history") Page(tab);
        } return IntPtr.Zero;
    }
    static void HotkeyControls()
    {
        var row = Line();
        row.Children.Add(Label("Atalho do overlay   ", 15, "#FFFFFF", true));
        var box = new ComboBox { Width = 142, Height = 31, VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = shortcutsList, SelectedItem = hotkey };
        var info = Label("    " + bindStatus, 14, "#6ADCB6", false);
        // On failure the box is set back to the old hotkey; that raises SelectionChanged again,
        // which returns at once because choice equals hotkey.
        box.SelectionChanged += delegate { string choice = box.SelectedItem as string; if (choice == null || choice == hotkey) return; if (Bind(choice)) SaveOpts(); else box.SelectedItem = hotkey; info.Text = "    " + bindStatus; };
        row.Children.Add(box); row.Children.Add(info); panel.Children.Add(row);
    }
    static void BeginBoost()
    {
        if (preview) return;
        if (reduceFx) Reduce();
        if (playing>=0)
        {
            // WorkerPolicy.desired is a bit set: eco is 1 and sets is 2, so a policy with both
            // gives 3; EndBoost resets it to 0.
            int eco = policies[playing].eco ? 1 : 0;
            int sets = policies[playing].sets ? 2 : 0;
            WorkerPolicy.desired = eco | sets;
        }
        Ledger.Log("Partida", game + "   •   " + (playing >= 0 ? policies[playing].name : "Original"));
        // Lowers only a Normal priority and records changedPriority, so EndBoost restores exactly
        // what was changed; failures are ignored.
        if (lightGame || (playing >= 0 && policies[playing].priority)) try { using (var p = Process.GetCurrentProcess()) { oldPriority = p.PriorityClass; if (oldPriority == System.Diagnostics.ProcessPriorityClass.Normal) { p.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; changedPriority = true; } } } catch (Exception) { }
    }
    static void EndBoost()
    {
        // Priorities are always restored, and visual effects only when they were changed.
        Priorities(true);
        if (changedFx) RecoverFx();
        // Clears the policy index, worker bits and session counters so the next session starts
        // fresh.
        playing = -1; WorkerPolicy.desired = 0; hotCount = 0; backedOff = thrifty = false;
        if (changedPriority) try { using (var p=Process.GetCurrentProcess()) p.PriorityClass=oldPriority; changedPriority=false; } catch (Exception) { }
    }

    static void WindowsPage()
    {
        Info("Durante a partida", 21);
        Info("As opções abaixo valem para a próxima detecção de jogo. O painel restaura as alterações ao encerrar a partida normalmente.", 14);
        var row = Line(); panel.Children.Add(row);
        row.Children.Add(Btn(lightGame ? "✓  Painel em baixa prioridade" : "Reduzir prioridade do painel", delegate { lightGame = !lightGame; SaveOpts(); Page(tab); }, lightGame ? "#195A48" : "#292A32"));
        row.Children.Add(Btn(reduceFx ? "✓  Animações reduzidas" : "Reduzir animações do Windows", delegate { reduceFx = !reduceFx; SaveOpts(); Page(tab); }, reduceFx ? "#195A48" : "#292A32"));
        Info("A prioridade afeta só o Forjados. O ajuste de animações vale para aplicativos compatíveis na sessão do Windows.", 14);

        Info("Revisar no Windows", 20);
        Info("Escolha um item para abrir a configuração correspondente. As alterações destas páginas ficam a seu critério.", 14);
        var links = new WrapPanel(); panel.Children.Add(links);
        // Each entry is label|ms-settings page; a page missing on this Windows version shows a
        // notice instead of failing.
        foreach (string link in new[] { "Modo de Jogo|gaming-gamemode", "GPU por aplicativo|display-advancedgraphics", "Capturas em segundo plano|gaming-gamedvr", "Apps de inicialização|startupapps", "Armazenamento|storagesense", "Tela e taxa de atualização|display-advanced" })
        { string[] x = link.Split('|'); links.Children.Add(Btn(x[0] + "   ↗", delegate { try { Process.Start(new ProcessStartInfo("ms-settings:" + x[1]) { UseShellExecute = true }); } catch (Exception) { Say("notice", "Essa página não está disponível nesta versão do Windows."); } }, "#2A2B36")); }
        Info("Ferramentas do painel", 20);
        ActionButton("Energia", false, delegate { Page("power"); });
        ActionButton("Aplicativos", false, delegate { Page("apps"); });
        ActionButton("Memória", false, delegate { Page("memory"); });
        ActionButton("Limpeza", false, delegate { Page("cache"); });
    }

    /// <summary>
    /// Rapid mode shows the fast sample fields; steady mode shows the averaged CPU and the Windows
    /// RAM figure.
    /// </summary>
    static string ModeText { get { return rapid ? (thrifty ? "Adaptativo  •  400 ms" : "Rápido  •  200 ms") : "CPU  •  média de 1 s"; } }
    static double DisplayCpu { get { return rapid ? Hardware.cpu : Hardware.stableCpu; } }
    static double DisplayRam { get { return rapid ? Hardware.ram : Hardware.windowsRam; } }

    static void SensorSettings()
    {
        Info("Leitura de CPU e memória", 21);
        Info("Estável mostra a média do último segundo de CPU e o percentual inteiro de RAM do Windows. Rápida mostra picos de 200 ms e uma casa decimal. A coleta continua a cada 200 ms com o painel aberto.", 14);
        var row = Line(); El<StackPanel>("controls").Children.Add(row);
        row.Children.Add(Btn("Estável   •   1 s", delegate { ChooseMode(false); }, rapid ? "#292A32" : "#AA2037"));
        row.Children.Add(Btn("Rápida   •   200 ms", delegate { ChooseMode(true); }, rapid ? "#AA2037" : "#292A32"));
    }
    static void ChooseMode(bool value)
    {
        if (rapid == value) return;
        // The choice is stored as fast or steady except in preview; both chart series are cleared
        // so readings from the two modes are not mixed.
        if (!preview) File.WriteAllText(dataFile("leitura.txt"), value ? "fast" : "steady");
        rapid = value; series[0].Clear(); series[1].Clear(); lastPlot = -1000; Page(tab); Say("live", ModeText);
    }

    static void EquipmentPage()
    {
        cpuText = Block("SMART CPU   /   FREQUÊNCIA E TEMPERATURA"); gpuText = Block("SMART GPU   /   MEMÓRIA E SENSORES");
        // HwSchMode 2 reads as enabled and 1 as disabled; a missing value converts to an empty
        // string and shows as the driver default.
        string sched=Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers","HwSchMode",null));
        Info("Agendamento de GPU   •   preferência " + (sched=="2"?"ativada":sched=="1"?"desativada":"padrão do driver") + ". Confirme suporte e estado efetivo no Windows. Em Gráficos, selecione o aplicativo e a GPU. Jogos em janela dependem da versão do Windows.", 14);
        var links=Line(); panel.Children.Add(links);
        links.Children.Add(Btn("Gráficos por aplicativo",delegate{SystemPage("display-advancedgraphics");},"#2A2B36"));
        links.Children.Add(Btn("Opções gráficas padrão",delegate{SystemPage("display-advancedgraphics-default");},"#2A2B36"));
        links.Children.Add(Btn("Perfil do painel",delegate{Page("profiles");},"#2A2B36"));
        // Shows the last collected per-core text or a placeholder, then fills the CPU and GPU
        // blocks at once through UpdateEquipment.
        coresText=Block("POR NÚCLEO   /   GRUPO.NÚCLEO   •   TEMPO OCUPADO POR THREAD");coresText.Text=latestCores==""?"Coletando…":latestCores;UpdateEquipment();
    }
    static void UpdateEquipment()
    {
        // Updates only while the equipment tab is open and the window is visible and not
        // minimized.
        if (tab != "equipment" || !w.IsVisible || w.WindowState == WindowState.Minimized) return;
        cpuText.Text = Hardware.chip + "   •   " + N(DisplayCpu, "%") + "   •   " + Fmt(Hardware.cpuMHz) + " MHz   •   " + N(CpuThermal.Current(), " °C") + "\n" + CpuThermal.Status() + "\nCPU   /   " + ProbeData.current.top;
        gpuText.Text = Hardware.gpu + "   •   " + N(Hardware.load, "%") + "   •   " + N(Hardware.temp, " °C") + "   •   Hotspot " + N(Hardware.hotspot, " °C") + "   •   " + N(Hardware.fan, " RPM") + "\nVRAM   " + N(Hardware.videoUsed, "") + " / " + N(Hardware.videoGB, " GB") + "   •   GPU " + Fmt(Hardware.gpuMHz) + " MHz   •   Memória " + Fmt(Hardware.vramMHz) + " MHz   •   " + Hardware.powerName + " " + N(Hardware.watts, " W") + "\n" + Hardware.thermalState;
        // A new probe starts only when none is running and nextCores has been reached.
        if(!preview&&!collectingCores&&ProbeData.Now>=nextCores) RefreshCores();
    }
    static void RecordSpikes(List<double> times)
    {
        // Frame times above 50 ms count as spikes: times {16, 70, 55} record 2 spikes with a 70 ms
        // peak. At most 300 lines are kept, and each one snapshots the current readings.
        if (times.Count == 0 || times.Max() <= 50 || spikeLog.Count >= 300) return;
        spikeLog.Add(DateTime.Now.ToString("HH:mm:ss.fff") + "   " + times.Count(x => x > 50) + " pico(s)   " + N(times.Max(), " ms") + "   CPU " + N(DisplayCpu, "%") + "   GPU " + N(Hardware.load,"%") + "   RAM " + N(DisplayRam,"%") + "   VRAM " + N(Hardware.videoUsed," GB") + "   Disco " + N(ProbeData.current.v[2],"%") + "   " + ProbeData.current.top);
    }
    static void SaveSpikes()
    {
        lightTrial = false; lightPending = false;
        // Writes one timestamped file only when spikes exist; a write error is logged, and the
        // list is cleared either way.
        if (spikeLog.Count > 0) try { Ledger.Atomic(dataFile("picos-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"), GameTitle(game) + "\n" + string.Join("\n", spikeLog)); } catch (Exception ex) { Ledger.Log("Picos", ex.Message); }
        spikeLog.Clear();
    }
}
