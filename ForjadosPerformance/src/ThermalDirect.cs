/*
 * Reads the processor temperature through LibreHardwareMonitor, which is loaded by reflection from
 * a set of DLLs that must all pass a size and SHA-256 check. Sample is the entry point: under one
 * lock it opens a Computer instance when none exists, trying the caller's folder first and then
 * the "Sensores" folder under the application base directory. It then scans the CPU temperature
 * sensors and keeps the best-ranked valid reading. A failure stores a message in status and sets a
 * retry deadline, and calls before that deadline return null with that message. Stop shuts
 * everything down for good.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal static class ThermalDirect
{
    /// <summary>
    /// Parallel to hashes by index. Order matters: dependencies come first, and the last entry
    /// becomes lib.
    /// </summary>
    private static readonly string[] names =
    {
        "System.Buffers",
        "System.Numerics.Vectors",
        "System.Runtime.CompilerServices.Unsafe",
        "System.Memory",
        "BlackSharp.Core",
        "HidSharp",
        "DiskInfoToolkit",
        "RAMSPDToolkit-NDD",
        "LibreHardwareMonitorLib"
    };
    /// <summary>
    /// Uppercase hex with no separators, matching the BitConverter output after its dashes are
    /// removed in Open.
    /// </summary>
    private static readonly string[] hashes =
    {
        "2D78D770C9CB997199154AE8C018B9F1D1EFBC86729F7264DDE6DBAD2A12CAC3",
        "20C2FA81B8C70D651099D762954F285FD4F942E63B2D7217C145DAB8D4B2F4C9",
        "08CBD7278B66F1E68425A82D4B97181A4130D93E3DD91831407ABA7212CCDACF",
        "D5E8E4866F9CFA66F7765660F84B210198893E55335487AFE5EBDA342C0E913D",
        "CAFB93AFCC8D8A367E21F619673D05C06887D8964867FED1371F02DED1CD3E23",
        "D86690EFDE30EA9179F669320F39148853793B743A98B531AFEAF30598E22F54",
        "1ACBF51B3C10C51C986CF43021680D34A2E38D9A5BA652BCFA9A1B5F7FC09800",
        "B6882354C7C8EC186617E421507743DBFAE09C5C1FC24CEF76A1D0C0C26651DE",
        "6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0"
    };
    private static readonly object gate = new object();
    /// <summary>
    /// Keeps already-loaded assemblies by index, so a later failing file does not cause earlier
    /// ones to load again.
    /// </summary>
    private static readonly Assembly[] loaded = new Assembly[names.Length];
    private static dynamic pc;
    private static bool closed;
    private static Assembly lib;
    /// <summary>
    /// UTC tick deadline; Sample returns null before it.
    /// </summary>
    private static long retry;
    /// <summary>
    /// Last failure message, handed back as detail while waiting; null after a good reading.
    /// </summary>
    private static string status;

    static ThermalDirect()
    {
        // Assemblies loaded from bytes have no path for their references to be found by, so they
        // are matched by exact full name. An unmatched name returns null.
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
        {
            return loaded.FirstOrDefault(a => a != null && a.FullName == e.Name);
        };
    }

    private static void Open(string dir)
    {
        if (lib == null)
        {
            if (!Directory.Exists(dir) || dir.StartsWith(@"\\")) { return; }
            using (SHA256 sha = SHA256.Create())
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string path = Path.Combine(dir, names[i] + ".dll");
                    // Any missing, oversized (over 4194304 bytes) or mismatched file aborts the
                    // whole set and leaves pc null.
                    if (!File.Exists(path) || new FileInfo(path).Length > 4194304L) { return; }
                    byte[] body = File.ReadAllBytes(path);
                    if (BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "") != hashes[i]) { return; }
                    Assembly item = loaded[i] ?? (loaded[i] = Assembly.Load(body));
                    // lib is set only after every file has passed, so once it is non-null later
                    // calls skip the checks and just create a new Computer.
                    if (i == names.Length - 1) { lib = item; }
                }
            }
        }
        pc = Activator.CreateInstance(lib.GetType("LibreHardwareMonitor.Hardware.Computer", true));
        pc.IsCpuEnabled = true;
        pc.Open();
    }

    private static void Close()
    {
        if (pc != null)
        {
            // Errors are swallowed, and pc is always cleared so the next Sample reopens.
            try { pc.Close(); }
            catch (Exception) { }
            finally { pc = null; }
        }
    }

    public static void Stop()
    {
        lock (gate)
        {
            // Never reset, so every later Sample returns null.
            closed = true;
            Close();
        }
    }

    public static double? Sample(string folder, out string detail)
    {
        lock (gate)
        {
            // A throttled call still reports the last reason.
            detail = status;
            if (closed || DateTime.UtcNow.Ticks < retry) { return null; }
            try
            {
                if (pc == null)
                {
                    // GetValue returns null if the key or value is absent. The service is checked
                    // only before opening.
                    if (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\PawnIO", "Start", null) == null)
                    {
                        detail = status = "PawnIO não localizado.";
                        retry = DateTime.UtcNow.AddSeconds(10).Ticks;
                        return null;
                    }
                    if (!string.IsNullOrEmpty(folder)) { Open(folder); }
                    if (pc == null) { Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sensores")); }
                    // No message is set here, so the previous status stays.
                    if (pc == null)
                    {
                        retry = DateTime.UtcNow.AddSeconds(10).Ticks;
                        return null;
                    }
                }
                int rank = 0;
                double? value = null;
                Type hardware = lib.GetType("LibreHardwareMonitor.Hardware.IHardware", true);
                Type sensor = lib.GetType("LibreHardwareMonitor.Hardware.ISensor", true);
                foreach (object h in (IEnumerable)lib.GetType("LibreHardwareMonitor.Hardware.Computer").GetProperty("Hardware").GetValue(pc, null))
                {
                    if (hardware.GetProperty("HardwareType").GetValue(h, null).ToString() != "Cpu") { continue; }
                    // Refreshes the sensor values before they are read.
                    hardware.GetMethod("Update").Invoke(h, null);
                    foreach (object s in (IEnumerable)hardware.GetProperty("Sensors").GetValue(h, null))
                    {
                        if (sensor.GetProperty("SensorType").GetValue(s, null).ToString() != "Temperature") { continue; }
                        object raw = sensor.GetProperty("Value").GetValue(s, null);
                        if (raw == null) { continue; }
                        string name = (string)sensor.GetProperty("Name").GetValue(s, null);
                        int level = CpuThermal.Rank(name);
                        double v = Convert.ToDouble(raw);
                        // Skips a rank of zero or below, a lower rank, values outside (0, 140),
                        // and same-rank values that are not higher. Example: A rank 2 at 55, then
                        // B rank 2 at 60, then C rank 1 at 70 gives 60.
                        if (level <= 0 || level < rank || !(v > 0 && v < 140) || (rank == level && value >= v)) { continue; }
                        value = v;
                        rank = level;
                        detail = "LibreHardwareMonitor / " + name;
                    }
                }
                if (value != null)
                {
                    status = null;
                    return value;
                }
                // No retry is set and pc stays open, so the next call reads again immediately.
                status = detail = "Biblioteca sem leitura térmica do processador.";
            }
            catch (Exception ex)
            {
                // Closing forces a full reopen after the 15-second wait.
                status = detail = "Sensor local • " + ex.GetBaseException().GetType().Name;
                Close();
                retry = DateTime.UtcNow.AddSeconds(15).Ticks;
            }
        }
        return null;
    }
}
