/*
 * Gathers processor temperature, game frame rate and smoothed processor load, and applies
 * temporary power plans. CpuThermal polls on a one-shot timer that reschedules itself. It tries
 * the WMI hardware-monitor namespaces first, then SensorLog, then CoreTempSource's shared memory,
 * then ThermalDirect, and publishes the first reading under a lock with a timestamp that expires
 * after five seconds. Frames runs PresentMon against one process, groups its CSV rows by swap
 * chain, and turns the busiest chain's recent frame times into frames per second. CpuWindow
 * time-weights load samples over the last second. Energy writes the original and temporary plan to
 * a file before switching, so Restore can undo a switch left over from an earlier run.
 */
using System.Linq;

static class CoreTempSource
{
    /// <summary>
    /// Byte offsets into the mapped block: a 32-bit count plus a second 32-bit field, an array of
    /// 32-bit floats, and two flag bytes. The view is sized to end just past the flags.
    /// </summary>
    internal const int Counts = 1536, Temps = 1544, Flags = 2684;
    internal static double? Decode(byte[] b)
    {
        // Rejects short buffers and unexpected flag bytes before reading anything. Only 0 or 1 is
        // accepted in the first flag byte, and the byte after it must be 0.
        if (b == null || b.Length < Flags + 2 || b[Flags] > 1 || b[Flags + 1] != 0)
            return null;
        uint count = System.BitConverter.ToUInt32(b, Counts), v = System.BitConverter.ToUInt32(b, Counts + 4);
        // The count is capped at 256, so the float array ends at most at 1544 + 4 × 256 = 2568.
        // That is still inside the Flags + 2 bytes that were checked.
        if (count < 1 || count > 256 || v != 1)
            return null;
        double max = 0;
        for (int i = 0; i < (int)count; i++)
        {
            double t = System.BitConverter.ToSingle(b, Temps + 4 * i);
            // Flag value 1 means the floats are converted as Fahrenheit, e.g. 176 becomes (176 −
            // 32) × 5 / 9 = 80.
            if (b[Flags] == 1)
                t = (t - 32) * 5 / 9;
            // Keeps the hottest plausible entry. Values at or below 0 and at or above 140 are
            // ignored, so an all-invalid array yields null rather than 0.
            if (t > 0 && t < 140 && t > max)
                max = t;
        }
        return max > 0 ? max : (double?)null;
    }
    internal static double? Read()
    {
        try
        {
            // Opens the named mapping read-only and copies exactly the decoded length. Any failure
            // to open or read, including the mapping not existing, becomes null so the caller can
            // try its next source.
            using (var map = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(@"CoreTempMappingObjectEx", System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read))
            using (var view = map.CreateViewStream(0, Flags + 2, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read))
            using (var r = new System.IO.BinaryReader(view))
                return Decode(r.ReadBytes(Flags + 2));
        }
        catch (System.IO.FileNotFoundException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
        catch (System.IO.IOException) { return null; }
        catch (System.ArgumentException) { return null; }
    }
}
static class CpuThermal
{
    /// <summary>
    /// Guards value, label, reason, source and last, which Poll writes on a timer thread and the
    /// public readers use from other threads.
    /// </summary>
    static readonly object gate = new object();
    static System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    static System.Threading.Timer timer;
    static long last;
    static double? value;
    /// <summary>
    /// reason holds the message shown when there is no current reading.
    /// </summary>
    static string label, reason = "Consultando sensores…", source;
    /// <summary>
    /// Set to 1 while Poll runs, so a Refresh that fires during a poll returns at once instead of
    /// overlapping it.
    /// </summary>
    static int busy;
    /// <summary>
    /// Fires the one-shot timer immediately. Disposal by a concurrent Stop is swallowed.
    /// </summary>
    public static void Refresh() { var t = timer; if (t != null) try { t.Change(0, System.Threading.Timeout.Infinite); } catch (System.ObjectDisposedException) {} }
    /// <summary>
    /// Scores a sensor name: 3 for package or Tctl/Tdie, 2 for a core maximum, 1 for a single core,
    /// 0 for anything else. For example, "P-Core #3" lowercases to "p-core #3", which matches the
    /// pattern and scores 1, while "GPU Core" scores 0.
    /// </summary>
    internal static int Rank(string name)
    {
        name = name.Trim().ToLowerInvariant();
        if (name == "cpu package" || name == "core (tctl/tdie)" || name == "cpu (tctl/tdie)" || name == "cpu (tdie)") return 3;
        if (name == "core max" || name == "cpu core max") return 2;
        return System.Text.RegularExpressions.Regex.IsMatch(name, @"^(cpu )?([pe]-)?core( #?\d+)?$") ? 1 : 0;
    }
    public static void Start()
    {
        SensorLog.Init();
        // Due at 0 with no period: the first poll runs at once, and each poll schedules the next
        // one itself.
        timer = new System.Threading.Timer(
            Poll, null,
            0, System.Threading.Timeout.Infinite);
    }
    public static void Stop()
    {
        ThermalDirect.Stop();
        // The exchange ensures only one caller disposes the timer. It also means Poll sees null
        // and stops rescheduling.
        var t = System.Threading.Interlocked.Exchange(ref timer, null);
        if (t != null) t.Dispose();
    }
    public static double? Current()
    {
        lock (gate)
            return clock.ElapsedMilliseconds - last < 5000 ? value : null;
    }
    public static string Caption {
        get { lock (gate) return Current() == null ? "Sem sensor" : label; }
    }
    public static string Status()
    {
        lock (gate)
            return Current() == null ? reason : value.Value.ToString("0") + " °C   •   " + source;
    }
    static void Poll(object state)
    {
        // Skips this run if another poll is already in progress.
        if (System.Threading.Interlocked.Exchange(ref busy, 1) != 0) return;
        double? t = null;
        // msg is the failure text reported when no source gives a reading.
        string fonte = "", cat = null, msg = "Sem sensor térmico de CPU.";
        int rank = 0;
        // ok becomes true once a WMI query returns results. In that case a missing reading is
        // reported as "sensor without valid reading" instead of msg.
        bool ok = false;
        try
        {
            string[] wmi = { "LibreHardwareMonitor", "OpenHardwareMonitor" };
            // LibreHardwareMonitor is queried first. OpenHardwareMonitor is used only if it found
            // nothing, because of the break below.
            foreach (string ns in wmi)
            {
            try
            {
                using (var q = new System.Management.ManagementObjectSearcher(
                    @"root\" + ns,
                    "SELECT Name, Identifier, Value FROM Sensor WHERE SensorType='Temperature'"))
                {
                    q.Options.Timeout = System.TimeSpan.FromSeconds(2);
                    using (var rows = q.Get())
                    {
                        ok = true;
                        foreach (System.Management.ManagementObject x in rows)
                        using (x)
                        {
                            string id = System.Convert.ToString(x["Identifier"]).ToLowerInvariant(),
                                   nm = System.Convert.ToString(x["Name"]).ToLowerInvariant();
                            int r;
                            // Only sensors under an Intel or AMD CPU identifier with a nonzero
                            // rank are used. Once a higher rank has been seen, lower-ranked
                            // sensors are skipped.
                            if (!(id.StartsWith("/intelcpu/") || id.StartsWith("/amdcpu/"))
                                || (r = Rank(nm)) == 0 || r < rank || x["Value"] == null)
                                continue;
                            double v = System.Convert.ToDouble(x["Value"]);
                            // A higher rank always replaces the current pick. Within the same rank
                            // the hottest value wins, so several single-core sensors yield the
                            // maximum core.
                            if (v > 0 && v < 140 && (r > rank || !t.HasValue || v > t.Value)) {
                                t = v; fonte = ns + " / " + System.Convert.ToString(x["Name"]);
                                rank = r;
                                cat = r == 3 ? "Temperatura" : "Núcleo máx.";
                            }
                        }
                    }
                }
            }
            catch (System.Management.ManagementException e) {
                // Only LibreHardwareMonitor's errors update msg. For that provider, a missing
                // namespace gets its own message.
                if (ns == "LibreHardwareMonitor")
                    msg = e.ErrorCode == System.Management.ManagementStatus.InvalidNamespace ?
                        "LibreHardwareMonitor sem WMI ativo." : "WMI • " + e.ErrorCode;
            }
            catch (System.UnauthorizedAccessException) { msg = "Acesso WMI negado."; }
            catch (System.Runtime.InteropServices.COMException e) { msg = "WMI • " + e.ErrorCode.ToString("X"); }
            if (t != null) break;
            }
        }
        catch (System.Exception) { t = null; }
        finally
        {
            // Fallback chain: SensorLog, then Core Temp shared memory, then ThermalDirect. Each
            // runs only while t is still null. A source that fails with a message clears ok, so
            // its message is shown.
            if (t == null)
            {
                string log;
                t = SensorLog.Current(out log);
                if (t != null)
                {
                    fonte = log; cat = log.ToLowerInvariant().Contains("package") ? "Temperatura" : "Sensor CPU";
                }
                else if (log != "") { ok = false; msg = log; }
            }
            if (t == null && (t = CoreTempSource.Read()) != null)
            {
                fonte = "Core Temp / núcleo mais quente"; cat = "Núcleo máx.";
            }
            if (t == null)
            {
                string direct;
                t = ThermalDirect.Sample(SensorLog.Folder, out direct);
                if (t != null)
                {
                    fonte = direct; cat = "Temperatura";
                }
                else if (!string.IsNullOrEmpty(direct)) { ok = false; msg = direct; }
            }
            // All outputs and the timestamp are written together under the lock, so readers never
            // see a value paired with a different source or age.
            lock (gate)
            {
                value = t; label = cat; source = fonte;
                reason = ok ? "Sensor sem leitura válida de CPU." : msg;
                last = clock.ElapsedMilliseconds;
            }
            // busy is released before rescheduling. The next poll comes in 1000 ms after a reading
            // and in 6000 ms after a failure.
            System.Threading.Interlocked.Exchange(ref busy, 0);
            var nextTimer = timer;
            if (nextTimer != null)
                try { nextTimer.Change(t != null ? 1000 : 6000, System.Threading.Timeout.Infinite); }
                catch (System.ObjectDisposedException) {}
        }
    }
}
sealed class CpuWindow
{
    /// <summary>
    /// Each segment covers the interval between two consecutive samples, weighted by the value
    /// reported at its end.
    /// </summary>
    readonly System.Collections.Generic.Queue<Segment> rows = new System.Collections.Generic.Queue<Segment>();
    double previous = -1;
    bool source;
    struct Segment { public double begin, end, value; }
    public double Add(double now, double value, bool pdh)
    {
        double before = previous;
        previous = now;
        // Restarts the window when there is no prior sample, time goes backwards, the gap exceeds
        // 1500 ms, or the pdh source flag changes. The raw value is returned unchanged in those
        // cases.
        if (before < 0 || now <= before || now - before > 1500 || source != pdh)
        {
            rows.Clear(); source = pdh;
            return value;
        }
        rows.Enqueue(new Segment { begin = before, end = now, value = value });
        double begin = now - 1000;
        while (rows.Count > 0 && rows.Peek().end <= begin) rows.Dequeue();
        double time = 0, sum = 0;
        foreach (Segment k in rows)
        {
            double amount = k.end - System.Math.Max(k.begin, begin);
            time += amount; sum += k.value * amount;
        }
        // Worked check: segments 0–300 at 10, 300–800 at 20 and 800–1100 at 30 give, for the
        // window 100–1100, (200×10 + 500×20 + 300×30) / 1000 = 21.
        return time > 0 ? sum / time : value;
    }
    public static void Check()
    {
        var w = new CpuWindow();
        w.Add(0, 0, true); w.Add(300, 10, true); w.Add(800, 20, true);
        // Resets are checked too. Sample 3000 follows a 1900 ms gap, and sample 3200 switches
        // source, so both return their raw values, 7 and 40.
        if (w.Add(1100, 30, true) != 21 || w.Add(3000, 7, true) != 7 || w.Add(3200, 40, false) != 40)
            throw new System.Exception("Janela da CPU");
    }
}
class Energy
{
    public static string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), "PelleTec");
    /// <summary>
    /// Maps plan GUIDs to display names. Change and Apply refuse any GUID not found here.
    /// </summary>
    public static System.Collections.Generic.Dictionary<System.Guid, string> plans =
        new System.Collections.Generic.Dictionary<System.Guid, string>();
    /// <summary>
    /// Holds two lines when a temporary plan is in effect: the plan to restore first, then the
    /// temporary plan.
    /// </summary>
    static string backup { get { return System.IO.Path.Combine(dir, "retorno.txt"); } }
    [System.Runtime.InteropServices.DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(System.IntPtr root, out System.IntPtr guid);
    [System.Runtime.InteropServices.DllImport("powrprof.dll")] static extern uint PowerSetActiveScheme(System.IntPtr root, ref System.Guid guid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern System.IntPtr LocalFree(System.IntPtr p);
    /// <summary>
    /// The API allocates the GUID buffer, which is freed here after copying. A nonzero status
    /// yields Guid.Empty, which Apply and RestoreCore treat as failure.
    /// </summary>
    public static System.Guid Active()
    {
        System.IntPtr p;
        if (PowerGetActiveScheme(System.IntPtr.Zero, out p) != 0) return System.Guid.Empty;
        try { return (System.Guid)System.Runtime.InteropServices.Marshal.PtrToStructure(p, typeof(System.Guid)); }
        finally { LocalFree(p); }
    }
    public static void Init()
    {
        System.IO.Directory.CreateDirectory(dir);
        // Reads powercfg's console output in the OEM code page so that non-ASCII plan names decode
        // correctly.
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            System.IO.Path.Combine(System.Environment.SystemDirectory, "powercfg.exe"), "/list") {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage) }))
        foreach (string line in p.StandardOutput.ReadToEnd().Split('\n'))
        {
            // Matches a 36-character GUID followed by the plan name in parentheses. Lines without
            // that shape are ignored.
            var m = System.Text.RegularExpressions.Regex.Match(line, @"([a-fA-F0-9-]{36})\s+\((.+)\)");
            System.Guid g; if (m.Success && System.Guid.TryParse(m.Groups[1].Value, out g)) plans[g] = m.Groups[2].Value;
        }
        // Undoes a temporary plan recorded by an earlier run.
        if (App.ownsControl) Restore();
    }
    public static string Change(System.Guid id, bool session)
    {
        if (!plans.ContainsKey(id)) return "Plano não encontrado. Reabra o painel para atualizar a lista.";
        // A session change goes through Apply, so it is recorded for Restore. Otherwise the plan
        // is set permanently with no record.
        if (session)
        {
            if (!Apply(id)) return "O Windows não confirmou a mudança. Confira as permissões.";
            return "Ativo nesta partida: " + plans[id];
        }
        uint r = PowerSetActiveScheme(System.IntPtr.Zero, ref id);
        // Success is confirmed by reading the active plan back, not just from the return code.
        if (r != 0 || Active() != id) return "O Windows não confirmou a troca. Código " + r + ".";
        return "Windows atualizado: " + plans[id] + ". Para desfazer, escolha outro plano nesta seção.";
    }

    public static bool Apply(System.Guid next)
    {
        System.Guid current = Active();
        if (next == current) return true;
        if (current == System.Guid.Empty || !plans.ContainsKey(next)) return false;
        try
        {
            // An existing record means a temporary plan was already applied.
            string[] values = System.IO.File.Exists(backup) ? System.IO.File.ReadAllLines(backup) : null;
            System.Guid original = current;
            if (values != null)
            {
                System.Guid stale;
                if (values.Length != 2 || !System.Guid.TryParse(values[1], out stale)) return false;
                // If the active plan is still the recorded temporary one, the recorded original is
                // kept. For example, with A as the original, switching to B writes "A, B", and
                // then switching to C writes "A, C", so a restore returns to A.
                if (current == stale && !System.Guid.TryParse(values[0], out original)) return false;
            }
            // The record is written before switching, so a switch that takes effect is always
            // restorable.
            Ledger.Atomic(backup, original + System.Environment.NewLine + next);
            Ledger.Log("Energia temporária", original + " → " + next);
            if (PowerSetActiveScheme(System.IntPtr.Zero, ref next) == 0 && Active() == next) return true;
            // On failure, a new record is removed through Restore, which finds the temporary plan
            // not active and just deletes the file. A pre-existing record gets its previous lines
            // written back.
            if (values == null) Restore(); else System.IO.File.WriteAllLines(backup, values);
        }
        catch (System.IO.IOException) {}
        catch (System.UnauthorizedAccessException) {}
        return false;
    }
    public static bool Restore()
    {
        try { return RestoreCore(); }
        catch (System.Exception e) { Ledger.Log("Restauração de energia", e.Message); return false; }
    }
    static bool RestoreCore()
    {
        // No record means nothing to undo, which counts as success.
        if (!System.IO.File.Exists(backup)) return true;
        string[] v = System.IO.File.ReadAllLines(backup);
        System.Guid original, temporary;
        // A malformed record, or an active plan that cannot be read, leaves the file in place and
        // returns false, so a later call can retry.
        if (v.Length != 2 || !System.Guid.TryParse(v[0], out original)
            || !System.Guid.TryParse(v[1], out temporary) || Active() == System.Guid.Empty) return false;
        // Switches back only if the temporary plan is still active. If another plan is active, it
        // is left alone and only the record is cleared.
        if (Active() == temporary)
        {
            if (PowerSetActiveScheme(System.IntPtr.Zero, ref original) != 0 || Active() != original) return false;
        }
        System.IO.File.Delete(backup);
        Ledger.Log("Energia", "Encerrada sessão • " + Active());
        return true;
    }
}
class Frames
{
    /// <summary>
    /// Shutdown tasks from Stop. Join waits up to 6000 ms for all of them.
    /// </summary>
    static readonly System.Collections.Generic.List<System.Threading.Tasks.Task> cleanup =
        new System.Collections.Generic.List<System.Threading.Tasks.Task>();
    static string file = System.IO.Path.Combine(Energy.dir, "PresentMon-2.6.1.exe");
    static readonly object gate = new object();
    static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> groups =
        new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();
    /// <summary>
    /// Column indices of frame time and swap-chain address, with -1 until a header row is parsed.
    /// </summary>
    static int time = -1, chain = -1;
    public static volatile string state = "Aguardando jogo";
    public static volatile bool blocked;
    static volatile System.Diagnostics.Process pm;
    public static int expectedPid, pidColumn = -1;
    static System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// received: time of the last accepted row. started: launch time. last: time of the last batch
    /// used. nextRetry: earliest time Recover may relaunch.
    /// </summary>
    static long received, started, last, nextRetry;
    /// <summary>
    /// Frame times in milliseconds, trimmed to roughly the newest 300 ms.
    /// </summary>
    static System.Collections.Generic.List<double> recent = new System.Collections.Generic.List<double>();
    static string currentChain, session;
    static System.Threading.Timer pulse;
    static int flushing, retries;
    /// <summary>
    /// True only when the latest At call consumed a new batch.
    /// </summary>
    public static bool fresh;
    public static System.Action<System.Collections.Generic.List<double>> Sample;
    public static void Join()
    {
        try { System.Threading.Tasks.Task.WaitAll(cleanup.ToArray(), 6000); }
        catch (System.Exception e) { Ledger.Log("PresentMon", e.Message); }
    }
    static string Hash()
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return System.BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(file))).Replace("-", "");
    }
    static void Extract()
    {
        foreach (string name in new[] { "PM", "License" })
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (var o = System.IO.File.Create(name == "PM" ? file :
            System.IO.Path.Combine(Energy.dir, "PresentMon-LICENSE.txt")))
            s.CopyTo(o);
        // The extracted binary must match the fixed SHA-256. Otherwise IOException aborts Start,
        // which reports the collector as unavailable.
        if (Hash() != "809C339627136CB618B1C702A330045614D90BED42A9A4C74F0D817D8142845A")
            throw new System.IO.IOException();
    }
    static System.Diagnostics.ProcessStartInfo Cmd(string args, string name = null)
    {
        // Every command carries a session name, so terminating the session affects only this
        // instance's capture.
        return new System.Diagnostics.ProcessStartInfo(file,
            args + " --session_name " + (name ?? session)) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
    }
    public static void Start(int pid)
    {
        // Stop runs first, so at most one capture exists. A blocked capture stays stopped until
        // Restart.
        Stop();
        if (blocked) return;
        // A unique name per launch. ownSession keeps it for the flush timer even after a later
        // Start replaces session.
        session = "Jalmevio_" + System.Guid.NewGuid().ToString("N");
        string ownSession = session;
        try
        {
            if (!System.IO.File.Exists(file) || Hash() !=
                "809C339627136CB618B1C702A330045614D90BED42A9A4C74F0D817D8142845A") Extract();
            time = chain = -1;
            started = clock.ElapsedMilliseconds;
            state = "Medindo quadros";
            var p = new System.Diagnostics.Process {
                StartInfo = Cmd(
                    "--process_id " + pid + " --v1_metrics --output_stdout --no_console_stats" +
                    " --no_track_input --no_track_gpu --no_track_display --terminate_on_proc_exit")
            };
            pm = p;
            expectedPid = pid;
            pidColumn = -1;
            p.OutputDataReceived += delegate(object s, System.Diagnostics.DataReceivedEventArgs e)
            {
                // Output is parsed only while p is still the current process. Rows from a replaced
                // or stopped capture are ignored.
                if (e.Data != null) lock (gate) if (p == pm) Parse(e.Data);
            };
            p.ErrorDataReceived += delegate(object s, System.Diagnostics.DataReceivedEventArgs e)
            {
                // An access-denied message sets blocked, which prevents Start and Recover from
                // relaunching.
                if (p == pm && e.Data != null && System.Text.RegularExpressions.Regex.IsMatch(e.Data,
                    @"access (is )?denied|acesso negado|0x80070005|insufficient privileges",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                { state = "ETW negado • verifique as permissões de log do Windows"; blocked = true; }
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Flushes every 200 ms. The flushing flag skips a tick while the previous flush is
            // still running.
            pulse = new System.Threading.Timer(delegate(object _)
            {
                if (pm != p || blocked || System.Threading.Interlocked.Exchange(ref flushing, 1) != 0) return;
                try { if (pm == p) Pulse.Flush(ownSession); }
                finally { System.Threading.Interlocked.Exchange(ref flushing, 0); }
            }, null, 200, 200);
        }
        catch (System.Exception) { state = "Coletor indisponível"; pm = null; }
    }
    public static void Parse(string row)
    {
        int quote;
        // A quoted first field may contain commas. Cutting at the last quote-comma leaves a single
        // empty first field. For example, "My, App",12 becomes ,12, so the remaining fields keep
        // the same indices as an unquoted row.
        if (row.StartsWith("\"")) {
            quote = row.LastIndexOf("\",", System.StringComparison.Ordinal);
            if (quote < 0) return;
            row = row.Substring(quote + 1);
        }
        string[] f = row.Split(',');
        // The header row fixes the column indices used for all later rows.
        if (f[0] == "Application")
        {
            pidColumn = System.Array.FindIndex(f, x => x.Trim().Equals("ProcessID",
                System.StringComparison.OrdinalIgnoreCase));
            time = System.Array.FindIndex(f, x => x.Trim().Equals("msBetweenPresents",
                System.StringComparison.OrdinalIgnoreCase));
            chain = System.Array.IndexOf(f, "SwapChainAddress");
            return;
        }
        int pid;
        // While a process is targeted, rows without a parseable matching process ID are dropped.
        // After Stop, expectedPid is 0 and rows are no longer filtered by ID.
        if (expectedPid != 0 && (pidColumn < 0 || pidColumn >= f.Length
            || !int.TryParse(f[pidColumn], out pid) || pid != expectedPid)) return;
        double v;
        // Rows are skipped until the needed columns are known, and whenever the frame time is
        // missing, unparseable, nonpositive or not finite.
        if (time < 0 || chain < 0 || f.Length <= System.Math.Max(time, chain) ||
            !double.TryParse(f[time], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v) ||
            v <= 0 || double.IsNaN(v) || double.IsInfinity(v)) return;
        lock (gate)
        {
            // Frame times are grouped by swap-chain address, so At can pick the busiest chain.
            if (!groups.ContainsKey(f[chain])) groups[f[chain]] = new System.Collections.Generic.List<double>();
            groups[f[chain]].Add(v);
            received = clock.ElapsedMilliseconds;
        }
    }
    public static void Stop()
    {
        var p = pm;
        // Clearing pm first makes the output handlers and the pulse ignore anything the old
        // process still emits.
        pm = null;
        expectedPid = 0;
        if (pulse != null) { pulse.Dispose(); pulse = null; }
        if (p != null)
        {
            var name = session;
            cleanup.RemoveAll(x => x.IsCompleted);
            // Shutdown runs in the background: the session is asked to end, then the process is
            // waited on. This repeats once with shorter waits, logs if exit is still unconfirmed,
            // and always disposes the process.
            cleanup.Add(System.Threading.Tasks.Task.Run(delegate() {
                try
                {
                    if (!p.HasExited)
                    {
                        using (var k = System.Diagnostics.Process.Start(
                            Cmd("--terminate_existing_session", name)))
                            k.WaitForExit(2600);
                        if (!p.WaitForExit(1500))
                        {
                            using (var k = System.Diagnostics.Process.Start(
                                Cmd("--terminate_existing_session", name)))
                                k.WaitForExit(700);
                            if (!p.WaitForExit(500))
                                Ledger.Log("PresentMon", "Encerramento não confirmado");
                        }
                    }
                }
                catch (System.Exception e) { Ledger.Log("PresentMon", e.Message); }
                finally { p.Dispose(); }
            }));
        }
        lock (gate) { groups.Clear(); recent.Clear(); last = 0; fresh = false; currentChain = null; }
        if (!blocked) state = "Aguardando jogo";
    }
    public static double? Read() { return At(clock.ElapsedMilliseconds); }
    /// <summary>
    /// One line for logs, e.g. "FPS do jogo|pm=ativo|linha=12ms|recentes=34|cadeia=0x1F0".
    /// </summary>
    public static string Diagnostics { get { var p = pm; lock (gate) return state + "|pm=" + (p == null ? "nenhum" : p.HasExited ? "encerrado" : "ativo") + "|linha=" + (received == 0 ? "-" : clock.ElapsedMilliseconds - received + "ms") + "|recentes=" + recent.Count + "|cadeia=" + currentChain + (blocked ? "|bloqueado" : ""); } }
    /// <summary>
    /// Returns frames per second for the chain with the most frames since the previous call, or
    /// null when data is stale.
    /// </summary>
    public static double? At(long now)
    {
        System.Collections.Generic.List<double> newest = null;
        fresh = false;
        lock (gate)
        {
            if (groups.Count > 0)
            {
                var best = System.Linq.Enumerable.First(groups.OrderByDescending(x => x.Value.Count));
                newest = best.Value;
                groups.Clear();
                // While capturing, a batch is discarded if no row has arrived for 1250 ms.
                if (pm != null && now - received >= 1250) newest = null;
                // History is reset when the chosen chain changes or the last update is at least
                // 1250 ms old, so frames from different chains are never averaged together.
                if (currentChain != best.Key || now - last >= 1250) recent.Clear();
                currentChain = best.Key;
            }
        }
        if (newest != null)
        {
            fresh = true;
            // While capturing, freshness is measured from the last received row, not from the time
            // of this call.
            last = pm == null ? now : received;
            state = "FPS do jogo";
            retries = 0;
            if (Sample != null)
                Sample(newest);
            recent.AddRange(newest);
            double total = 0; int trim = recent.Count;
            while (trim > 0 && total < 300) total += recent[--trim];
            if (trim > 0) recent.RemoveRange(0, trim);
        }
        if (now - last >= 1250 || recent.Count == 0)
        {
            if (!blocked && pm != null)
                state = pm.HasExited ? "Captura encerrada" : "Aguardando quadros";
            recent.Clear();
            return null;
        }
        // Converts the mean frame time to a rate, e.g. 10 ms average gives 100 FPS.
        return 1000.0 / recent.Average();
    }
    /// <summary>
    /// Clears the retry limit and the blocked flag, allowing a relaunch after access was denied.
    /// </summary>
    public static void Restart(int pid) { retries = 0; blocked = false; nextRetry = 0; Start(pid); }
    public static void Recover(int pid)
    {
        // At most two automatic relaunches, each at least 30 s after the previous one. Nothing is
        // relaunched while blocked or when no capture exists.
        if (blocked || pm == null || clock.ElapsedMilliseconds < nextRetry || retries >= 2) return;
        // A live process is left alone until 8000 ms pass without a used batch since launch.
        if (!pm.HasExited && clock.ElapsedMilliseconds - System.Math.Max(last, started) < 8000) return;
        retries++; nextRetry = clock.ElapsedMilliseconds + 30000; Start(pid);
    }
}
