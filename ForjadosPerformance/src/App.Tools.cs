/*
 * Pages and tools without a builder of their own: the intro of the apps, cache and settings tabs,
 * those tabs' bodies and the account tab, the recovery tab, the Windows adjustments rows, the
 * optional components and time sync sections of the Windows lab, the delayed start entry, the
 * router test and hardware inventory of the diagnostic tab, and the frame capture test. Slow work
 * runs off the UI thread behind a busy flag, and results come back as a notice or report text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

partial class App
{
    /// <summary>
    /// Text of the router line in the diagnostic tab. PingTest swaps it for a "testing" text while
    /// it runs, then for the result or the exception message.
    /// </summary>
    static string netTest = "Roteador   •   use Testar roteador para medir latência e perda.";
    /// <summary>
    /// RefreshInventory resets the inventory to this placeholder before each query, so the tab
    /// never shows an old inventory while a new one is loading.
    /// </summary>
    static string inventory = "Consultando…";

    static void Section(string name, StackPanel c)
    {
        // Only "apps" and "cache" get their own intro; every other name, settings included, falls
        // through to the preferences sentence.
        Info(name == "apps" ? "Marque os aplicativos que o painel fecha ao detectar um jogo. Salve o trabalho neles antes de jogar."
            : name == "cache" ? "Remove da pasta temporária do usuário os arquivos com mais de 7 dias. Arquivos em uso são mantidos. A exclusão não pode ser desfeita."
            : "Preferências salvas neste computador.", 14);
    }

    static void Tool(string name)
    {
        // Tool dispatches on the name: "account", "settings" and "apps" have branches, and any
        // other name builds the temp-file cleanup body.
        if (name == "account") ProfilePage();
        else if (name == "settings")
        {
            ThemeSettings(); SensorSettings();
            Info("Windows e painel", 21);
            var l = Line(); panel.Children.Add(l);
            // Startup() is read once per render. The button's check mark and green colour reflect
            // the Run entry as it stands now.
            bool on = Startup();
            l.Children.Add(Btn(on ? "✓  Iniciar com o Windows" : "Iniciar com o Windows", ToggleStart, on ? "#195A48" : "#292A32"));
            // Each toggle flips its flag, saves the profile, then rebuilds the current tab with
            // Page(tab). Without the rebuild, the label and colour would keep showing the old
            // value.
            l.Children.Add(Btn(background ? "✓  Fechar mantém na bandeja" : "Manter na bandeja ao fechar", () => { background = !background; SaveProfile(); Page(tab); }, background ? "#195A48" : "#292A32"));
            l.Children.Add(Btn(motion ? "✓  Animação entre páginas" : "Animar troca de páginas", () => { motion = !motion; SaveProfile(); Page(tab); }, motion ? "#195A48" : "#292A32"));
        }
        else if (name == "apps")
        {
            var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each Process is disposed after the check. The case-insensitive set folds several
            // running instances of one executable into a single row.
            foreach (Process x in Process.GetProcesses()) using (x) { string p; if (Allowed(x, out p)) open.Add(p); }
            var list = new StackPanel();
            // Chosen apps that are not running stay listed, so they can be unmarked.
            foreach (string path in open.Union(approved, StringComparer.OrdinalIgnoreCase).OrderBy(Path.GetFileName))
            {
                // An approved path with no running process still gets a row, marked "Inativo". The
                // tooltip keeps the full path, since two rows can share a file name.
                var box = new CheckBox { Content = Path.GetFileName(path) + (open.Contains(path) ? "" : "    /    Inativo"), ToolTip = path,
                    IsChecked = approved.Contains(path, StringComparer.OrdinalIgnoreCase), Margin = new Thickness(6), Foreground = System.Windows.Media.Brushes.White };
                // Every case-insensitive match is removed before the path is added back when
                // checked. This keeps approved free of duplicates no matter how often the box is
                // clicked, and the profile is saved on each click.
                box.Click += delegate { approved.RemoveAll(x => x.Equals(path, StringComparison.OrdinalIgnoreCase)); if (box.IsChecked == true) approved.Add(path); SaveProfile(); };
                list.Children.Add(box);
            }
            // The placeholder appears only when nothing runs that Allowed accepts and nothing is
            // approved.
            if (list.Children.Count == 0) list.Children.Add(Label("Nenhum aplicativo aberto além do painel.", 14, "#EEEEF4", false));
            panel.Children.Add(Card(new ScrollViewer { Content = list, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, "#1B1C24", 9));
            // Refreshing rebuilds the page, which enumerates the processes again.
            ActionButton("Atualizar lista", false, () => Page(tab));
        }
        else
        {
            report = Block("LIMPEZA   /   ARQUIVOS TEMPORÁRIOS");
            // While another job runs, the report shows a wait notice instead of the temp path.
            report.Text = jobRunning ? "Aguarde a operação em andamento." : Path.GetTempPath();
            // Only the top level of the temp folder; a file that is in use, read-only or denied
            // throws on Delete and is kept.
            ActionButton("Limpar temporários", true, () => { if (Confirm("Excluir os arquivos temporários com mais de 7 dias? A exclusão não pode ser desfeita.")) ChangeJob(() => {
                // The cutoff is now minus 7 days. Run at 12:00 on day 10, a file last written on
                // day 5 is newer than the cutoff and kept, while one from day 2 is deleted.
                // Reparse points are skipped rather than deleted. The count and freed bytes grow
                // only after Delete returns, so a file that throws adds nothing.
                int n = 0; long freed = 0; DateTime old = DateTime.UtcNow.AddDays(-7);
                foreach (FileInfo f in new DirectoryInfo(Path.GetTempPath()).EnumerateFiles())
                    try { if (f.LastWriteTimeUtc > old || (f.Attributes & FileAttributes.ReparsePoint) != 0) continue; long size = f.Length; f.Delete(); n++; freed += size; }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                // The returned summary is the job's result; the second lambda logs that text under
                // "Limpeza".
                return n + " arquivos removidos   •   " + Size(freed) + " liberados   •   Arquivos recentes ou em uso foram mantidos.";
            }, s => Ledger.Log("Limpeza", s)); });
        }
    }

    static void Recovery()
    {
        Info("Voltar ao original", 21);
        Info("Restaura o que o painel alterou e guardou em backup: energia, animações, Modo de Jogo, gravação em segundo plano e componentes opcionais. Não desfaz exclusões nem aplicativos fechados.", 14);
        var l = Line(); panel.Children.Add(l);
        Button all = Btn("Restaurar tudo", ApplyOptional, accent), group = Btn("Restaurar Modo de Jogo e gravação", RestoreGroup, "#2A2B36");
        // Both restore buttons are disabled while a phase is active or an optional-component
        // operation is running.
        all.IsEnabled = group.IsEnabled = phase == null && !optionalBusy;
        l.Children.Add(all); l.Children.Add(group);
        ManualRow();
        // Recovery passes true to the same row builder that Debloat calls with false.
        OptionalRows(true);
    }

    static void Changes()
    {
        Info("Ajustes do Windows", 21);
        Info("O valor original é salvo antes da mudança e pode ser desfeito aqui ou em Recuperação.", 14);
        for (int n = 0; n < Ledger.titles.Length; n++)
        {
            // The loop index is copied into i so each button's lambda keeps its own row index; the
            // shared loop variable would hold the final count by the time a button is clicked.
            int i = n; var l = Line(); panel.Children.Add(l);
            TextBlock t = Label(Ledger.titles[i] + "    •    " + Ledger.Describe(i), 14, "#EEEEF4", false); t.Width = 510; l.Children.Add(t);
            // Ledger.Apply turns Game Mode on and background capture off.
            l.Children.Add(Btn(i == 0 ? "Ativar" : "Desativar", () => { string m = Ledger.Apply(i, false); Page(tab); Say("notice", m); }, "#2A2B36"));
            Button undo = Btn("Desfazer", () => { string m = Ledger.Apply(i, true); Page(tab); Say("notice", m); }, "#2A2B36");
            // Undo is offered only when that row's backup file exists on disk.
            undo.IsEnabled = File.Exists(Ledger.Backup(i)); l.Children.Add(undo);
        }
    }

    static void Debloat() { OptionalRows(false); }

    static async void Option(int i, bool undo)
    {
        if (optionalBusy) { Say("notice", "Aguarde a operação em andamento."); return; }
        optionalBusy = true; string m;
        // Apply runs off the UI thread. finally clears the busy flag even if Apply throws, so
        // later requests are not refused forever.
        try { m = await Task.Run(() => Optional.Apply(i, undo)); } finally { optionalBusy = false; }
        Page(tab); Say("notice", Optional.Title(i) + "   •   " + m);
    }

    static void Sync()
    {
        Info("O horário do Windows vem do serviço de horário. Um relógio errado pode impedir logins e conexões seguras. A sincronização manual fica em Data e hora.", 14);
        // The script only reads state: the time service status and start type, the source type and
        // NTP server from its registry parameters, the time zone, and the current time.
        ActionButton("Verificar horário", false, () => Job(() => RunPowerShell("$s=Get-Service w32time\r\n'Serviço de horário   •   '+$s.Status+'   •   início '+$s.StartType\r\n$p=Get-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\Parameters'\r\n'Origem   •   '+$p.Type+'   •   '+$p.NtpServer\r\n'Fuso   •   '+(Get-TimeZone).DisplayName\r\n'Agora   •   '+(Get-Date).ToString()")));
        ActionButton("Data e hora", false, () => SystemPage("dateandtime"));
    }

    /// <summary>
    /// The delayed entry: a hidden PowerShell waits 30 s and then runs the same command as launch.
    /// </summary>
    static string launch30 { get { return "\"" + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe") + "\" -NoProfile -WindowStyle Hidden -Command \"Start-Sleep 30; & '" + exe.Replace("'", "''") + "' --tray\""; } }
    static bool Delayed()
    {
        // True only when the stored value equals launch30 exactly. A missing key, a missing value
        // or the plain launch command all count as not delayed.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey)) return k != null && launch30.Equals(k.GetValue("ForjadosPerformance"));
    }
    /// <summary>
    /// Switches the entry between launch and launch30; with no entry it writes the delayed one.
    /// </summary>
    static void Delay()
    {
        ChangeJob(() => {
            // The current value decides what gets written: delayed becomes launch, and anything
            // else, including no entry, becomes launch30.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue("ForjadosPerformance", Delayed() ? launch : launch30);
            // Delayed() is read again after the write, so the message reports the new state, not
            // the old one.
            return (Delayed() ? "O Forjados inicia 30 s após o login." : "O Forjados inicia junto com o login.") + " Mantenha o EXE nesta pasta.";
        }, null);
    }

    static async void PingTest()
    {
        if (pinging) return;
        // UpdateLab runs before the await so the "testing" text shows while the probe runs.
        pinging = true; netTest = "Roteador   •   testando…"; UpdateLab();
        try { netTest = await Task.Run(() => ProbeData.Connection()); }
        catch (Exception ex) { netTest = "Roteador   •   " + ex.Message; }
        finally { pinging = false; }
        UpdateLab();
    }

    static async void RefreshInventory()
    {
        if (scanning) return;
        scanning = true; inventory = "Consultando…"; UpdateLab();
        // Any exception from the query becomes inventory text, and finally clears scanning so the
        // next refresh can start.
        try { inventory = await Task.Run(() => ProbeData.Inventory()); }
        catch (Exception ex) { inventory = "Inventário indisponível   •   " + ex.Message; }
        finally { scanning = false; }
        UpdateLab();
    }

    /// <summary>
    /// Captures the test window as a game would be for 6 s, under the 8 s after which
    /// Frames.Recover would relaunch a silent capture. DetectGame waits while checking.
    /// </summary>
    static void Probe()
    {
        // A new check is refused while one is running or while a phase is active.
        if (checking || phase != null) { Say("notice", "Aguarde a medição em andamento."); return; }
        checking = true; checkFrames = 0;
        probeWindow = Bench.Animate(); probeWindow.Show();
        // checkFrames was zeroed just above. Every sample adds its frame count while the test
        // window animates.
        Frames.Sample = t => checkFrames += t.Count;
        Frames.Restart(Process.GetCurrentProcess().Id);
        Say("notice", "Testando a captura por 6 s…");
        // 24 ticks of 250 ms make the 6 s window. Each tick calls Frames.Read before counting.
        int ticks = 0; var clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        clock.Tick += delegate {
            Frames.Read();
            if (++ticks < 24) return;
            clock.Stop();
            string why = Frames.blocked ? "O PresentMon precisa de permissão para registrar desempenho no Windows." : Frames.state;
            if (probeWindow.IsVisible) probeWindow.Close();
            probeWindow = null;
            // Capture is put back after the test: OnFrames is restored only when a session exists,
            // and capture goes back to target if one is set or stops otherwise.
            Frames.Sample = session == null ? null : new Action<List<double>>(OnFrames);
            if (target != 0) Frames.Restart(target); else Frames.Stop();
            checking = false;
            // A positive count confirms capture works. Otherwise the notice gives the permission
            // message when blocked, or the capture state.
            Say("notice", checkFrames > 0 ? "Captura funcionando   •   " + checkFrames + " quadros da janela de teste em 6 s." : "Nenhum quadro capturado   •   " + why);
        };
        clock.Start();
    }
}
