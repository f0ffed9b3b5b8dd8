/*
 * Adds the extra Windows diagnostic sections, the overlay and session-history page, and the start
 * and finish of a game-session record. Diagnostic actions go through Job, which runs the work
 * off the UI thread, blocks overlapping jobs with jobRunning and writes the result or error into
 * report. Many of them hand a script to RunPowerShell, which runs a hidden powershell.exe with
 * an encoded command and turns its output or failure into text or an exception. StartRun and
 * FinishRun bracket a session: the first creates session and hooks frame samples, the second
 * unhooks them, exports the run and appends it to a semicolon-separated journal of at most 100
 * rows that Logs reads and HistoryPage lists and exports.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

partial class App
{
    /// <summary>
    /// Maps a process name to a display title: prefix checks accept anything after the known stem,
    /// the rest need the exact lowercase name, and IsFive sees the raw name. An unmatched
    /// 40-character name comes back as its first 28 characters.
    /// </summary>
    static string GameTitle(string raw)
    {
        var l = raw.ToLowerInvariant();
        if (IsFive(raw)) return "FiveM";
        if (l.StartsWith("robloxplayer")) return "Roblox";
        if (l.StartsWith("fortniteclient")) return "Fortnite";
        if (l.StartsWith("valorant")) return "VALORANT";
        if (l == "cs2") return "Counter-Strike 2";
        if (l == "gta5_enhanced") return "GTA V Enhanced";
        if (l == "gta5" || l == "playgtav") return "GTA V";
        if (l == "minecraft.windows") return "Minecraft";
        return raw.Substring(0, Math.Min(28, raw.Length));
    }

    /// <summary>
    /// OpenExtra has its own branch for three of these keys; "systemLab" falls through to the
    /// sectioned diagnostics view.
    /// </summary>
    static bool IsExtra(string key) { return key == "graphics" || key == "equipment" || key == "overlayPro" || key == "systemLab"; }

    static void OpenExtra(string key)
    {
        if (key == "graphics") { GraphicsPage(); return; }
        if (key == "overlayPro") { OverlayPage(); return; }
        if (key == "equipment") { EquipmentPage(); return; }
        // Any other key gets the seven-section view; labSection outlives page rebuilds, so a
        // section button just stores its index and redraws.
        var choices = new WrapPanel();
        panel.Children.Add(choices);
        string[] names = { "Aplicativos", "Sincronização", "Inicialização", "Drivers", "Discos", "Rede", "Saúde" };
        for (int c = 0; c < names.Length; c++) {
            // The loop variable c is shared across iterations, so each lambda captures its own
            // copy.
            int index = c;
            choices.Children.Add(Btn(names[c], () => { labSection = index; Page(tab); }, c == labSection ? accent : "#2A2B36"));
        }
        // report is rebuilt on every draw; a job started from an earlier draw writes its result
        // into this new block, since Job reads report only when it finishes.
        report = Block(names[labSection].ToUpper() + "   /   WINDOWS");
        report.Text = jobRunning ? "Aguarde a operação em andamento." : "Escolha uma ação abaixo.";
        switch (labSection) {
            case 0:
                Debloat();
                break;
            case 1:
                Sync();
                break;
            case 2:
                Info("Compare os eventos de boot com os aplicativos registrados. O evento 101 aponta degradação observada pelo Windows. Desative apenas itens que reconhecer.", 14);
                // Combines boot history with one script listing recent boot-degradation events (ID
                // 101), startup commands, enabled scheduled tasks outside the Microsoft folder and
                // auto-start services whose path lies outside the Windows directory.
                ActionButton("Analisar boot", false, () => Job(() => Optional.BootHistory() + "\n" + RunPowerShell("Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-Diagnostics-Performance/Operational';Id=101} -MaxEvents 5 -ErrorAction SilentlyContinue | ForEach-Object {$_.TimeCreated.ToString()+'  '+$_.Message}\r\n'Itens de inicialização'\r\nGet-CimInstance Win32_StartupCommand | Select-Object -ExpandProperty Name\r\n'Tarefas ativas fora da pasta Microsoft'\r\nGet-ScheduledTask | Where-Object {$_.TaskPath -notlike '\\Microsoft\\*' -and $_.State -ne 'Disabled'} | Select-Object -ExpandProperty TaskName\r\n'Serviços automáticos fora da pasta Windows'\r\nGet-CimInstance Win32_Service | Where-Object {$_.StartMode -eq 'Auto' -and $_.PathName -notlike ('*'+$env:windir+'*')} | Select-Object -ExpandProperty DisplayName")));
                ActionButton("Alternar atraso do Forjados • 30 s", false, Delay);
                ActionButton("Gerenciar inicialização", false, () => SystemPage("startupapps"));
                break;
            case 3:
                Info("Falhas de vídeo e dispositivos com erro merecem revisão. Confirme o modelo antes de atualizar. Atribuição de DPC e ISR exige um rastreamento.", 14);
                // Lists devices with a non-zero error code, display events with ID 4101 from the
                // last 14 days, and every signed driver that has a device name, sorted by device.
                ActionButton("Inventário e falhas", false, () => Job(() => RunPowerShell("'Dispositivos com código de erro'\r\nGet-CimInstance Win32_PnPEntity -Filter 'ConfigManagerErrorCode <> 0' | ForEach-Object {$_.Name+'   '+$_.ConfigManagerErrorCode}\r\n'Eventos de vídeo recentes'\r\nGet-WinEvent -FilterHashtable @{LogName='System';Id=4101;StartTime=(Get-Date).AddDays(-14)} -MaxEvents 6 -ErrorAction SilentlyContinue | ForEach-Object {$_.TimeCreated.ToString()+'  '+$_.Message}\r\n'Drivers por dispositivo'\r\nGet-CimInstance Win32_PnPSignedDriver | Where-Object DeviceName | Sort-Object DeviceName | ForEach-Object {$_.DeviceName+'   '+$_.DriverProviderName+'   '+$_.DriverVersion}")));
                ActionButton("Importar ETL", false, OpenEtl);
                ActionButton("Windows Update", false, () => SystemPage("windowsupdate"));
                break;
            case 4:
                Info("Leitura sequencial de até 128 MiB de um arquivo local. O cache do Windows pode elevar a taxa. A busca de arquivos grandes examina somente a pasta escolhida.", 14);
                ActionButton("Saúde dos discos", false, () => Job(() => ProbeData.Inventory() + "\n" + RunPowerShell("Get-PhysicalDisk | ForEach-Object {$r=$_ | Get-StorageReliabilityCounter; $_.FriendlyName+'  '+$_.HealthStatus+'   °C '+$r.Temperature+'   desgaste (%) '+$r.Wear+'   erros de leitura '+$r.ReadErrorsTotal}")));
                // The dialog runs on the UI thread; only the chosen path goes to the background
                // job.
                ActionButton("Medir leitura", false, () => { var d = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true }; if (d.ShowDialog(w) == true) { string path = d.FileName; Job(() => ReadSpeed(path)); } });
                // Scans only the folder's top level, skips reparse points and offline files, and
                // lists the 30 largest by size.
                ActionButton("Maiores arquivos", false, () => { using (var d = new System.Windows.Forms.FolderBrowserDialog()) if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) { string path = d.SelectedPath; Job(() => string.Join("\n", new DirectoryInfo(path).EnumerateFiles().Where(x=>(x.Attributes&(FileAttributes.ReparsePoint|FileAttributes.Offline))==0).OrderByDescending(x=>x.Length).Take(30).Select(x=>Size(x.Length)+"    "+x.Name))); } });
                break;
            case 5:
                Info("Meça em repouso e depois durante um download seu. O teste usa o gateway local. O DNS consulta www.microsoft.com e pode usar cache. O Monitor de Recursos detalha a banda por processo.", 14);
                ActionButton("Medir conexão", false, () => Job(Network));
                // Times a single name lookup; a cached answer brings this close to zero, as the
                // result text states.
                ActionButton("DNS", false, () => Job(() => { var sw = Stopwatch.StartNew(); var ips = System.Net.Dns.GetHostAddresses("www.microsoft.com"); return ips.Length + " endereços em " + sw.ElapsedMilliseconds + " ms (inclui cache local)"; }));
                ActionButton("Banda por processo", false, () => NativeTool("resmon.exe"));
                break;
            case 6:
                Info("Os eventos são pistas para investigar. Uma ocorrência isolada não comprova defeito.", 14);
                // summary is read from shared state on the UI thread before the job starts. The
                // job adds fixed ready drives, flagging any below a tenth free (500 GB with 40 GB
                // free is flagged, since 40 < 50), and up to 12 recent System events from the
                // listed providers.
                ActionButton("Verificar agora", false, () => { string summary = string.Join("\n", signals) + "\n" + CpuThermal.Status() + "\n" + Hardware.thermalState + "\nCPU   " + ProbeData.current.top + "\nRAM   " + ProbeData.current.mem; Job(() => summary + "\n" + string.Join("\n", DriveInfo.GetDrives().Where(x=>x.DriveType==DriveType.Fixed && x.IsReady).Select(x=>x.Name+"   "+Size(x.AvailableFreeSpace)+(x.AvailableFreeSpace < x.TotalSize/10 ? " livres • menos de 10%. Revise os arquivos grandes." : " livres"))) + "\n" + RunPowerShell("'Últimos 7 dias • energia, disco, vídeo e hardware'\r\nGet-WinEvent -FilterHashtable @{LogName='System';Id=7,41,51,55,129,153,4101,6008,17,18;StartTime=(Get-Date).AddDays(-7)} -MaxEvents 100 -ErrorAction SilentlyContinue | Where-Object ProviderName -match 'Disk|Ntfs|WHEA|Kernel-Power|Display|storahci|stornvme|EventLog' | Select-Object -First 12 | ForEach-Object {$_.TimeCreated.ToString()+'  '+$_.ProviderName+'  '+$_.Id+'   '+$_.Message}")); });
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Reads up to 128 one-MiB chunks in order and reports the rate. UNC paths, non-fixed drives,
    /// reparse points, offline files and files under 8 MiB are rejected. A 200 MiB file reads 128
    /// MiB, and if that takes 0.5 s the result is 256 MiB/s.
    /// </summary>
    static string ReadSpeed(string path)
    {
        if (path.StartsWith("\\\\") || new DriveInfo(Path.GetPathRoot(path)).DriveType != DriveType.Fixed || (File.GetAttributes(path) & (FileAttributes.ReparsePoint|FileAttributes.Offline))!=0) throw new IOException("Escolha um arquivo local disponível.");
        var b = new byte[1048576]; long n = 0;
        using (var s = File.OpenRead(path)) {
            if (s.Length < 8*b.Length) throw new IOException("Escolha um arquivo com pelo menos 8 MiB.");
            // Only the read loop is timed; cached data can raise the figure, which the result text
            // notes.
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < 128; i++) { int r = s.Read(b, 0, b.Length); if (r == 0) break; n += r; }
            return Size(n) + "   •   " + N(n / 1048576.0 / sw.Elapsed.TotalSeconds, " MiB/s") + "   •   leitura com cache";
        }
    }

    /// <summary>
    /// Puts a timestamped line with game title, traffic and connection readings at the top of the
    /// log and keeps the newest 20, so with 20 stored the oldest is dropped; returns the active
    /// adapters followed by the log.
    /// </summary>
    static string Network()
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   " + GameTitle(game) + "   " + ProbeData.current.traffic.Replace("\n", " ");
        string file = dataFile("rede22.txt");
        var earlier = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        var lines = new[] { line + "   " + ProbeData.Connection().Replace("\n", " ") }.Concat(earlier).Take(20).ToArray();
        File.WriteAllLines(file, lines);
        return string.Join("\n", NetworkInterface.GetAllNetworkInterfaces().Where(x=>x.OperationalStatus==OperationalStatus.Up).Select(x=>x.Description+"   "+x.NetworkInterfaceType)) + "\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// async void so buttons can fire it and forget it. jobRunning is checked and set before the
    /// first await, so a second click while a job runs only shows a notice. Errors from work become
    /// the report text, done runs only on success, and finally always clears the flag.
    /// </summary>
    static async void Job(Func<string> work, Action<string> done = null)
    {
        if (jobRunning) { Say("notice", "Aguarde a operação em andamento."); return; }
        jobRunning = true;
        if (report != null) report.Text = "Processando sem alterar o Windows";
        try {
            string result = await Task.Run(work);
            if (report != null) report.Text = result;
            if (done != null) done(result);
        } catch (Exception ex) {
            if (report != null) report.Text = ex.Message;
        } finally { jobRunning = false; }
    }

    static string RunPowerShell(string code)
    {
        // Any error stops the script, prints its message and exits 1; UTF-8 output matches
        // StandardOutputEncoding below.
        string script = "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';[Console]::OutputEncoding=[Text.Encoding]::UTF8;try {\n" + code + "\n}catch{[Console]::WriteLine($_.Exception.Message);exit 1}";
        // -EncodedCommand takes Base64 of UTF-16LE text, so quotes and newlines in the script need
        // no escaping.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // Runs powershell.exe from the system directory by full path, without profile or prompts.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
        };
        using (var p = Process.Start(start)) {
            // Both streams are drained asynchronously before waiting, so a full pipe cannot stall
            // the process during WaitForExit.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            // After 60 seconds without exit the process is killed and a TimeoutException reaches Job
            // as its message.
            if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } throw new TimeoutException("A consulta demorou demais. Confira o estado antes de repetir."); }
            string text = output.Result.Trim(), errorText = error.Result;
            // Stderr with empty stdout counts as failure even on exit code 0; with stdout present
            // stderr is ignored, and a non-zero exit uses the printed message as the exception
            // text.
            if (errorText.Length>0 && text.Length==0) throw new IOException("Consulta indisponível no Windows.");
            if (p.ExitCode != 0) throw new IOException(text.Length == 0 ? "Windows PowerShell indisponível." : text);
            return text;
        }
    }

    /// <summary>
    /// null shows a dash; other values round to whole numbers, so 59.6 shows "60".
    /// </summary>
    static string Fmt(double? n) { return n == null ? "—" : n.Value.ToString("0"); }
    static string journal { get { return Path.Combine(Energy.dir, "sessoes.csv"); } }

    /// <summary>
    /// Returns journal data rows without the header, keeping only rows with exactly 9 fields; a
    /// missing or unreadable file gives an empty array.
    /// </summary>
    static string[] Logs()
    {
        try { return File.Exists(journal) ? File.ReadAllLines(journal).Skip(1).Where(l => l.Split(';').Length == 9).ToArray() : new string[0]; }
        catch (IOException) { return new string[0]; }
    }

    /// <summary>
    /// Opens a session for the current game and energy plan, clears spike, peak and trail state,
    /// and routes frame samples to OnFrames.
    /// </summary>
    private static void StartRun()
    {
        session = new Run { title = GameTitle(game), plan = Plan(Energy.Active()) };
        lastSpike = null; recentPeak = null;
        Frames.Sample = OnFrames;
        trail.Clear();
    }

    private static void FinishRun()
    {
        // Sampling is unhooked and SaveSpikes runs even when no session exists.
        Frames.Sample = null;
        SaveSpikes();
        if (session == null) return;
        // A failed export is only logged, so the journal write below still runs.
        try {
            ExportRun(session);
        } catch (Exception ex) {
            Ledger.Log("Quadros", ex.Message);
        }
        try {
            // Keeps the newest 99 stored rows so, with the new one, the journal holds at most 100;
            // of 120 stored rows, rows 22 to 120 remain.
            var keep = Logs().Reverse().Take(99).Reverse();
            string temp = journal + ".new";
            // Writes a side file and then replaces or moves it into place, so an error while
            // writing leaves the existing journal as it was.
            File.WriteAllLines(temp, new[] { header }.Concat(keep).Concat(new[] { session.Csv() }), Encoding.UTF8);
            if (File.Exists(journal)) File.Replace(temp, journal, null); else File.Move(temp, journal);
        } catch (Exception) {
            // The notice is skipped while w is null.
            if (w != null) Say("notice", "Falha ao gravar histórico local.");
        }
        session = null;
        lastFps = null;
        trail.Clear();
    }

    static void HistoryPage()
    {
        Info("Overlay de desempenho", 22);
        HotkeyControls();
        var manage = Line();
        panel.Children.Add(manage);
        // Each toggle flips its flag, saves it, syncs and rebuilds the page so the button label
        // matches.
        manage.Children.Add(Btn(overlayEnabled ? "Desativar overlay" : "Ativar overlay", () => { overlayEnabled = !overlayEnabled; SaveExtras(); SyncHud(); Page(tab); }, accent));
        manage.Children.Add(Btn(compact ? "Mostrar completo" : "Usar compacto", () => { compact = !compact; SaveExtras(); SyncHud(); Page(tab); }, "#2A2B36"));
        manage.Children.Add(Btn("Atualizar", () => Page(tab), "#2A2B36"));
        manage.Children.Add(Btn("Testar captura", Probe, "#2A2B36"));
        // Shown only when target is non-zero.
        if (target != 0) manage.Children.Add(Btn("Reiniciar captura", () => { Frames.Restart(target); Say("notice", "Coletor reiniciado para " + game); }, "#2A2B36"));
        var draw = Line();
        panel.Children.Add(draw);
        draw.Children.Add(Btn(rtss ? "✓  Tela cheia via RTSS" : "Usar RTSS em tela cheia", () => { rtss = !rtss; SaveOpts(); SyncHud(); Page(tab); }, rtss ? "#195A48" : "#292A32"));
        osdLabel = Label("", 14, "#B6B9C9", false);
        draw.Children.Add(osdLabel);
        OsdStatus();
        Info("O FPS usa os últimos 300 ms de apresentações. Sem dados por 1,25 s, aparece um traço. Para tela cheia exclusiva, abra o RivaTuner Statistics Server com o OSD habilitado e selecione RTSS. A compatibilidade depende do jogo.", 14);

        // Newest first: stored rows reversed, with the running session on top before counting; the
        // export below writes this same list.
        var items = Logs().Reverse().ToList();
        if (session != null) items.Insert(0, session.Csv());
        Info("Histórico local   /   " + items.Count + " sessões", 20);
        if (items.Count == 0) Info("Ao fechar um jogo detectado, a partida aparece aqui com duração, FPS, temperatura e plano de energia.", 15);
        else {
            var table = new StackPanel();
            // The header is drawn first in a dimmer colour; every row is split on ';' into nine
            // cells with fixed widths and a tooltip showing the full text.
            foreach (var row in new[] { header }.Concat(items)) {
                var c = row.Split(';');
                var line = Line();
                var widths = new[] { 137, 119, 75, 94, 70, 72, 74, 66, 135 };
                for (int i = 0; i < 9; i++) {
                    var cell = Label(c[i], 13, row == header ? "#B6B9C9" : "#FFFFFF", i == 3);
                    cell.Width = widths[i];
                    cell.ToolTip = c[i];
                    line.Children.Add(cell);
                }
                var rowCard = Card(line, "#20212A", 9);
                rowCard.Margin = new Thickness(0, 0, 0, 5);
                table.Children.Add(rowCard);
            }
            panel.Children.Add(new ScrollViewer { Content = table, MaxHeight = 255, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        // Writes the header and the listed rows, live session included, as UTF-8.
        ActionButton("Exportar CSV", false, () => {
            var save = new Microsoft.Win32.SaveFileDialog { FileName = "Forjados-sessoes.csv", Filter = "CSV|*.csv" };
            if (save.ShowDialog(w) == true) {
                try {
                    File.WriteAllLines(save.FileName, new[] { header }.Concat(items), Encoding.UTF8);
                    Say("notice", "Relatório exportado.");
                } catch (Exception) { Say("notice", "Falha ao gravar o arquivo."); }
            }
        });
    }
}
