/*
 * Gathers diagnostics off the interface thread and turns them into display text. Start runs a
 * background loop that reads the meter every second while Pace(true) is in effect and every four
 * seconds otherwise. In the fast mode each pass also ranks processes by CPU and memory and
 * computes adapter throughput from counters kept since the previous pass. Each pass publishes a
 * new Sample by swapping the volatile current reference. Connection, Inventory and the helpers
 * below are one-shot queries that return text or a fallback message, and the quit event set by
 * Stop also cancels a running Connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

// Diagnóstico 2.2 concentrado. A medição nunca fica no thread de interface.
internal static class ProbeData
{
    /// <summary>
    /// Built whole on the sensor thread and never changed after it is published, so a reader of
    /// current always sees one consistent pass.
    /// </summary>
    internal sealed class Sample
    {
        /// <summary>
        /// Filled with whatever the meter's Read returns, so its slots and their order are set by
        /// Hardware.Meter.
        /// </summary>
        public double?[] v = new double?[8];
        public int processes;
        public string top = "Coletando processos…";
        public string mem = "";
        public string traffic = "";
        /// <summary>
        /// Milliseconds on the shared stopwatch (see Now), which lets a reader judge how old the
        /// sample is.
        /// </summary>
        public long at;
    }

    /// <summary>
    /// Replaced, not mutated, on every pass; volatile so the interface thread sees the newest
    /// reference without locking.
    /// </summary>
    internal static volatile Sample current = new Sample();
    /// <summary>
    /// Never reset, so once Stop sets it both the sampling loop and any Connection call finish at
    /// their next wait.
    /// </summary>
    private static readonly ManualResetEvent quit = new ManualResetEvent(false);
    private static Thread task;
    private static volatile bool active;
    /// <summary>
    /// Stopwatch time of the previous Rank pass in seconds; zero after a slow pass, together with
    /// the emptied dictionaries, so no rate is computed across a slow-mode gap.
    /// </summary>
    private static double last;
    /// <summary>
    /// Per pid, the start time and total CPU seconds seen on the last pass; the start time tells a
    /// reused pid apart from the process seen before.
    /// </summary>
    private static Dictionary<int, Tuple<long, double>> previous = new Dictionary<int, Tuple<long, double>>();
    private static Dictionary<string, long> network = new Dictionary<string, long>();
    private static readonly Stopwatch elapsed = Stopwatch.StartNew();

    public static void Pace(bool high) { active = high; }
    public static long Now { get { return elapsed.ElapsedMilliseconds; } }

    public static void Start()
    {
        task = new Thread(delegate()
        {
            try
            {
                using (Hardware.Meter m = new Hardware.Meter())
                {
                    // The wait doubles as the sleep, so Stop ends the loop without waiting out the
                    // interval.
                    while (!quit.WaitOne(active ? 1000 : 4000))
                    {
                        try
                        {
                            Sample s = new Sample { at = Now, v = m.Read() };
                            // Slow passes drop the ranking state, so the first fast pass
                            // afterwards only records baselines and shows rates from the second
                            // one on.
                            if (active) Rank(s); else { previous.Clear(); network.Clear(); last = 0; }
                            current = s;
                        }
                        catch (Exception ex) { Ledger.Log("Diagnóstico", ex.GetType().Name); }
                    }
                }
            }
            catch (Exception ex) { Ledger.Log("PDH", ex.GetType().Name); }
        }) { IsBackground = true, Name = "Diagnóstico local", Priority = ThreadPriority.BelowNormal };
        task.Start();
    }

    /// <summary>
    /// Waits at most 600 ms; the thread is a background thread, so it cannot keep the process alive
    /// if it is still inside a meter read.
    /// </summary>
    public static void Stop() { quit.Set(); if (task != null) task.Join(600); }

    private static void Rank(Sample sample)
    {
        // dt is the real gap between passes, not the nominal interval, so a delayed pass still
        // yields correct rates.
        double now = elapsed.Elapsed.TotalSeconds, dt = now - last; last = now;
        Dictionary<int, Tuple<long, double>> cpu = new Dictionary<int, Tuple<long, double>>();
        List<Tuple<double, string, long>> items = new List<Tuple<double, string, long>>();
        Process[] all = Process.GetProcesses();
        sample.processes = all.Length;
        foreach (Process p in all) using (p)
        {
            try
            {
                if (p.Id == 0 || p.Id == 4) continue;
                // Processes whose times cannot be read are left out of both rankings.
                long start; double seconds; if (!ProcessStats.Cpu(p.Id, out start, out seconds)) continue;
                double share; Tuple<long, double> old;
                // CPU share over all logical processors, clamped to 0–100; e.g. 0.4 s of CPU over
                // dt = 1 s on 4 processors gives 0.4 / 1 × 100 / 4 = 10%. A new pid or a restarted
                // one (start time differs) gets -1, meaning not measured yet.
                share = previous.TryGetValue(p.Id, out old) && old.Item1 == start && dt > 0 ? Math.Min(100, Math.Max(0, (seconds - old.Item2) / dt * 100 / Environment.ProcessorCount)) : -1;
                cpu[p.Id] = Tuple.Create(start, seconds);
                items.Add(Tuple.Create(share, p.ProcessName, p.WorkingSet64));
            }
            catch (Exception) { }
        }
        previous = cpu;
        // Unmeasured entries are left out here, so the top line keeps its placeholder until a
        // process has two readings.
        List<Tuple<double, string, long>> measured = items.Where(t => t.Item1 >= 0).OrderByDescending(t => t.Item1).Take(3).ToList();
        if (measured.Count > 0) sample.top = string.Join("    •    ", measured.Select(t => t.Item2 + " " + t.Item1.ToString("0.0") + "%"));
        // Memory ranking uses every readable process, measured or not, and shows working sets in
        // whole MiB.
        sample.mem = string.Join("    •    ", items.OrderByDescending(t => t.Item3).Take(3).Select(t => t.Item2 + " " + (t.Item3 / 1048576L) + " MB"));
        List<string> lines = new List<string>();
        Dictionary<string, long> totals = new Dictionary<string, long>();
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            try
            {
                // Received plus sent bytes are stored per adapter id so the next pass can take the
                // difference.
                IPInterfaceStatistics x = n.GetIPStatistics(); long bytes = x.BytesReceived + x.BytesSent; totals[n.Id] = bytes;
                long b;
                // Rate in megabits per second; e.g. 2,500,000 bytes over 2 s gives 2,500,000 × 8 /
                // 1,000,000 / 2 = 10.00 Mb/s. If the counter went backwards or there is no earlier
                // total, a dash is shown instead.
                lines.Add(n.Name + "  ·  " + n.NetworkInterfaceType + "  ·  " + (n.Speed / 1000000) + " Mb/s   |   tráfego " + (network.TryGetValue(n.Id, out b) && bytes >= b && dt > 0 ? (((bytes - b) * 8 / 1000000.0) / dt).ToString("0.00") + " Mb/s" : "—"));
            }
            catch (NetworkInformationException) { }
        }
        // Replacing the totals drops adapters that have gone down, so they start without a
        // baseline when they come back.
        network = totals; sample.traffic = lines.Count == 0 ? "Nenhum adaptador ativo" : string.Join("\n", lines);
    }

    public static string Connection()
    {
        // Takes the first adapter that is up and has an IPv4 gateway; other adapters are not
        // tested.
        NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
        if (nic == null) return "Nenhum gateway IPv4 disponível.";
        IPAddress gw = nic.GetIPProperties().GatewayAddresses.First(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Address;
        double sum = 0, variation = 0, previousTime = 0; int valid = 0;
        using (Ping ping = new Ping())
            for (int i = 0; i < 10; i++)
            {
                // The 180 ms pause before each ping spaces the ten probes and lets Stop cancel the
                // test between them.
                if (quit.WaitOne(180)) return "Cancelado";
                // Failed or timed-out replies are skipped, and jitter sums the absolute change
                // between consecutive successful replies; e.g. 10, 14, 12 ms give a sum of 4 + 2 =
                // 6.
                try { PingReply r = ping.Send(gw, 500); if (r.Status != IPStatus.Success) continue; if (valid > 0) variation += Math.Abs(r.RoundtripTime - previousTime); previousTime = r.RoundtripTime; sum += previousTime; valid++; }
                catch (PingException) { }
            }
        // Jitter divides by the number of gaps, e.g. 6 / 2 = 3.0 ms, and loss counts from the
        // fixed ten sends, so 7 replies give 30%.
        return nic.Name + "   •   " + (valid == 0 ? "Sem resposta ICMP. O roteador pode bloquear os testes." : "Média " + (sum / valid).ToString("0.0") + " ms    •    jitter " + (valid > 1 ? (variation / (valid - 1)).ToString("0.0") + " ms" : "—") + "    •    sem resposta " + ((10 - valid) * 10) + "%   /   10 envios ao roteador");
    }

    /// <summary>
    /// Runs one WMI query with a 4 s timeout, formats at most 16 objects one line each, and turns
    /// any failure, including one thrown by the formatter, into a short message naming the
    /// exception type.
    /// </summary>
    public static string Query(string scope, string query, Func<ManagementObject, string> line)
    {
        List<string> rows = new List<string>();
        try
        {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope, query))
            {
                search.Options.Timeout = TimeSpan.FromSeconds(4);
                using (ManagementObjectCollection set = search.Get())
                    foreach (ManagementObject m in set)
                        using (m) { rows.Add(line(m)); if (rows.Count >= 16) break; }
            }
        }
        catch (Exception ex) { return "Indisponível (" + ex.GetType().Name + ")"; }
        return rows.Count > 0 ? string.Join("\n", rows) : "Sem dados publicados";
    }

    public static string Windows()
    {
        // An unreadable or non-numeric build leaves build at 0, which falls through to the plain
        // label.
        int build; int.TryParse(Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "")), out build);
        return (build >= 22000 ? "Windows 11" : build >= 10240 ? "Windows 10" : "Windows") + "   " + Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "") + "   •   build " + build + "." + Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", "") + "   •   " + Environment.ProcessorCount + " processadores lógicos";
    }

    private static string TrimPolicy()
    {
        try
        {
            // Output is read only after the process exits or the 3 s wait runs out, and a timeout
            // returns its own message.
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "fsutil.exe"), "behavior query DisableDeleteNotify") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                if (!p.WaitForExit(3000)) return "Consulta expirou";
                // Takes the 0 or 1 after the NTFS line's equals sign; 0 for DisableDeleteNotify
                // means notifications are on.
                Match m = Regex.Match(p.StandardOutput.ReadToEnd(), "NTFS[^\\r\\n]*?=\\s*([01])", RegexOptions.IgnoreCase);
                if (p.ExitCode == 0 && m.Success) return m.Groups[1].Value == "0" ? "Notificações TRIM habilitadas no NTFS" : "Notificações TRIM desabilitadas no NTFS";
            }
        }
        catch (Exception) { }
        return "Política de TRIM indisponível";
    }

    public static string Inventory()
    {
        // The formatter translates only the MediaType, BusType and HealthStatus codes it lists and
        // labels any other code as not reported or unavailable; sizes are whole GiB.
        string disks = Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName,MediaType,BusType,HealthStatus,Size FROM MSFT_PhysicalDisk", m => { int type = Convert.ToInt32(m["MediaType"]), bus = Convert.ToInt32(m["BusType"]); string health = Convert.ToString(m["HealthStatus"]); return m["FriendlyName"] + "   •   " + (bus == 17 ? "NVMe " : bus == 11 ? "SATA " : "") + (type == 4 ? "SSD" : type == 3 ? "HDD" : "tipo não informado") + "   •   " + (Convert.ToUInt64(m["Size"]) / 1073741824UL) + " GB   •   saúde " + (health == "0" ? "normal" : health == "1" ? "atenção" : health == "2" ? "crítica" : "indisponível"); });
        List<string> volumes = new List<string>();
        // A volume is flagged when the space available to the user is under a tenth of its size;
        // e.g. 40 GB free on 500 GB shows 8.0% and the hint. Drives that throw an IOException
        // while being read are skipped.
        foreach (DriveInfo d in DriveInfo.GetDrives()) try { if (d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0) volumes.Add(d.Name + "   " + ((d.TotalSize - d.TotalFreeSpace) / 1073741824L) + " de " + (d.TotalSize / 1073741824L) + " GB ocupados   •   " + (100.0 * d.AvailableFreeSpace / d.TotalSize).ToString("0.0") + "% livres" + (d.AvailableFreeSpace < d.TotalSize / 10 ? "   •   Revise arquivos grandes." : "")); } catch (IOException) { }
        return Windows() + "\nPlaca-mãe   •   " + Query(@"root\cimv2", "SELECT Manufacturer,Product FROM Win32_BaseBoard", m => Convert.ToString(m["Manufacturer"]) + " " + m["Product"]) + "\nVídeo   •   " + Query(@"root\cimv2", "SELECT Name,DriverVersion FROM Win32_VideoController", m => Convert.ToString(m["Name"]) + "   •   driver " + m["DriverVersion"]) + "\nRAM   •   " + Query(@"root\cimv2", "SELECT Capacity,ConfiguredClockSpeed FROM Win32_PhysicalMemory", m => (Convert.ToUInt64(m["Capacity"]) / 1073741824UL) + " GB   ·   " + m["ConfiguredClockSpeed"] + " MT/s") + "\n\n" + disks + "\n" + string.Join("\n", volumes) + "\n" + TrimPolicy() + "\nInicialização do Windows   •   " + Boot();
    }

    public static string Boot()
    {
        try
        {
            // Reads newest first, so the first record matching event 100 is the latest boot.
            EventLogReader reader = new EventLogReader(new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName, "*[System[EventID=100]]") { ReverseDirection = true });
            // The BootTime data value is treated as milliseconds, e.g. 23456 gives 23.5 s,
            // followed by when the event was logged. Any failure, including no event within 2 s,
            // falls back to the message below.
            using (reader) using (EventRecord r = reader.ReadEvent(TimeSpan.FromSeconds(2))) { Match m = r == null ? null : Regex.Match(r.ToXml(), "Name=['\"]BootTime['\"]>(\\d+)<"); if (m != null && m.Success) return (long.Parse(m.Groups[1].Value) / 1000.0).ToString("0.0") + " s   ·   " + r.TimeCreated; }
        }
        catch (Exception) { }
        return "Evento de boot 100 indisponível";
    }
}
