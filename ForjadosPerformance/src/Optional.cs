/*
 * Turns two optional Windows features on and off by index and reports their state: index 0 is the
 * WMPNetworkSvc service, and any other index is the Maps update scheduled task. Apply disables a
 * feature only after writing a backup marker, confirms each change by reading the state again, and
 * restores only a feature that has such a marker. BootHistory compares medians of older and recent
 * boot times, and DpcReport runs xperf on an ETL trace and saves its text output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

static class Optional {
    static readonly string[] titles=new[]{"Compartilhamento do Windows Media Player","Atualização de mapas offline"};
    public static string Title(int i){return titles[i];}
    public static string Backup(int i){return Ledger.FileAt("opcional-"+i+".bak");}
    /// <summary>
    /// Null only reads the state. Otherwise the service is started or stopped only when it differs
    /// from the request. A service that is starting or stopping throws, so a half-finished change
    /// is never reported as a state.
    /// </summary>
    static bool Media(bool? enable) {
        using (var s = new ServiceController("WMPNetworkSvc")) {
            var status = s.Status;
            if (status != ServiceControllerStatus.Running && status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Serviço em transição.");
            if (enable.HasValue && enable.Value != (status == ServiceControllerStatus.Running)) {
                if (enable.Value)
                    s.Start();
                else {
                    // Dependent services are checked before stopping, and each one is disposed
                    // even when the check throws.
                    var dependents = s.DependentServices;
                    try {
                        if (!s.CanStop || dependents.Any(d => d.Status != ServiceControllerStatus.Stopped))
                            throw new InvalidOperationException("Dependência ativa.");
                    } finally {
                        foreach (var d in dependents) d.Dispose();
                    }
                    s.Stop();
                }
                // Waits at most six seconds; a timeout throws, and Apply turns that into an
                // unconfirmed-change message.
                s.WaitForStatus(enable.Value ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(6));
            }
            s.Refresh();
            return s.Status == ServiceControllerStatus.Running;
        }
    }
    static bool Maps(bool? enable) {
        // Uses the Task Scheduler COM API late-bound; finally releases the objects in reverse
        // order of creation, skipping any that were never created.
        dynamic scheduler = null;
        dynamic folder = null;
        dynamic task = null;
        try {
            scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            scheduler.Connect();
            folder = scheduler.GetFolder(@"\Microsoft\Windows\Maps");
            task = folder.GetTask("MapsUpdateTask");
            if (enable.HasValue) task.Enabled = enable.Value;
            return task.Enabled;
        } finally {
            if (task != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task);
            if (folder != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder);
            if (scheduler != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(scheduler);
        }
    }
    static bool Read(int i, bool? enable) { return i == 0 ? Media(enable) : Maps(enable); }
    public static string Status(int i) { 
        // Any failure, including a missing service or task, becomes status text rather than an
        // exception.
        try { return Read(i,null)?"ativo":"inativo"; }
        catch(Exception) { return "ausente ou inacessível"; } 
    }
    /// <summary>
    /// Disabling needs the feature active and no existing marker. The marker holding "active" is
    /// written before the change, so an interrupted run still leaves something to restore.
    /// Restoring needs that marker and deletes it only after the feature is confirmed enabled.
    /// </summary>
    public static string Apply(int i,bool restore) {
        var backup=Backup(i);
        try {
            if (restore) {
                if (!File.Exists(backup) || File.ReadAllText(backup) != "active") return "Sem original para restaurar.";
            } else {
                if (File.Exists(backup) || !Read(i,null)) return "Sem operação disponível.";
                Ledger.Atomic(backup,"active");
            }
            // The restore flag doubles as the target state, so this one call both applies the
            // change and checks the result.
            if (Read(i,restore) != restore) throw new InvalidOperationException("Estado não confirmado.");
            if (restore) File.Delete(backup);
            var o = restore ? "Original restaurado" : "Desativado";
            Ledger.Log(Title(i),o);
            return o;
        } catch(Exception ex) {
            Ledger.Log(Title(i),ex.Message);return "Alteração não confirmada • "+ex.Message;
        }
    }
    public static string BootHistory() {
        try {
            // ReverseDirection returns the newest events first, so the first three collected are
            // the recent boots.
            var query = new EventLogQuery(@"Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName, "*[System[EventID=100]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(query)) {
                var boots = new List<double>();
                // Reads at most eight events to collect six with a BootTime value; events without
                // a match are skipped.
                for (var i = 0; i < 8 && boots.Count < 6; i++) {
                    using (var ev = reader.ReadEvent(TimeSpan.FromSeconds(1))) {
                        if (ev == null) break;
                        var match = Regex.Match(ev.ToXml(), "Name=['\"]BootTime['\"]>(\\d+)<");
                        // The value is divided by 1000 so that 45000 becomes 45.0 s.
                        if (match.Success) boots.Add(double.Parse(match.Groups[1].Value) / 1000.0);
                    }
                }
                if (boots.Count < 6) return "São necessários 6 eventos de boot 100. Encontrados " + boots.Count + ".";
                // The middle of three sorted values is the median: 52, 40, 45 sorts to 40, 45, 52
                // and gives 45. A positive delta means the recent boots were slower.
                var recent = boots.Take(3).OrderBy(x=>x).ElementAt(1);
                var old = boots.Skip(3).OrderBy(x=>x).ElementAt(1);
                return string.Format("Boot do Windows   •   3 anteriores {0:0.0} s    /    3 recentes {1:0.0} s    /    Δ {2:0.0} s. Medianas históricas, sem atribuição causal.", old, recent, recent-old);
            }
        } catch(Exception) { return "Histórico de boot indisponível ou sem permissão."; }
    }
    public static string DpcReport(string file) {
        var exe=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),@"Windows Kits\10\Windows Performance Toolkit\xperf.exe");
        if(!File.Exists(exe))return"Instale o Windows Performance Toolkit para ler ETL.";
        if(!File.Exists(file)||!file.EndsWith(".etl",StringComparison.OrdinalIgnoreCase))return"Selecione um arquivo ETL.";
        var start=new ProcessStartInfo(exe,"-i \""+file+"\" -a dpcisr -summary"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Both streams are read asynchronously so a full pipe cannot stall xperf before
        // WaitForExit. After 60 seconds the process is killed. On success the output is written
        // atomically and its path is returned.
        using(var p=Process.Start(start)){var output=p.StandardOutput.ReadToEndAsync();p.StandardError.ReadToEndAsync();if(!p.WaitForExit(60000)){try{p.Kill();}catch(Exception){}return"O relatório excedeu um minuto.";}if(p.ExitCode!=0||string.IsNullOrWhiteSpace(output.Result))return"Sem relatório DPC/ISR válido. Confira os eventos da captura e a instalação do WPT.";
        var saida=Ledger.FileAt("DPC-ISR.txt");Ledger.Atomic(saida,output.Result);return saida;}
    }
}
