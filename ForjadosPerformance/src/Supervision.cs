/*
 * Wraps the Win32 calls the diagnostics use and keeps the panel's history log and setting backups.
 * ProcessStats reads CPU time and image paths through short-lived process handles. WorkerPolicy
 * applies the bit flags in desired to whichever thread calls Update, and only when they changed.
 * Ledger appends to a size-capped history file and toggles two per-user registry values, saving
 * each original to a backup file before the change and restoring from it on undo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

internal static class ProcessStats
{
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(IntPtr h, out long start, out long end, out long kernel, out long user);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags, StringBuilder value, ref int size);
    /// <summary>
    /// Returns an empty string when the process cannot be opened or its path cannot be read; the
    /// handle is always closed.
    /// </summary>
    public static string PathFor(int pid)
    {
        IntPtr h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return "";
        try { int n = 2048; StringBuilder b = new StringBuilder(n); return QueryFullProcessImageNameW(h, 0, b, ref n) ? b.ToString() : ""; }
        finally { CloseHandle(h); }
    }
    public static bool Cpu(int id, out long start, out double seconds)
    {
        start = 0; seconds = 0; IntPtr h = OpenProcess(0x1000, false, id);
        if (h == IntPtr.Zero) return false;
        // Kernel plus user time, converted from 100-nanosecond units to seconds; start is returned
        // so callers can detect a reused pid.
        try { long end, kernel, user; if (!GetProcessTimes(h, out start, out end, out kernel, out user)) return false; seconds = (kernel + user) / 10000000.0; return true; }
        finally { CloseHandle(h); }
    }
}

internal static class WorkerPolicy
{
    /// <summary>
    /// Bit 1 asks for power throttling and bit 2 for the CPU sets chosen by Efficient; other bits
    /// are ignored.
    /// </summary>
    public static volatile int desired;
    /// <summary>
    /// Flags last applied by Update, or simply last attempted if a call was refused.
    /// </summary>
    private static int last;
    [StructLayout(LayoutKind.Sequential)] private struct State { public uint version, control, flags; }
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetThreadInformation(IntPtr h, int type, ref State info, uint bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemCpuSetInformation(byte[] rows, uint capacity, out uint size, IntPtr process, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetThreadSelectedCpuSets(IntPtr t, uint[] ids, uint count);
    public static volatile string status = "Aguardando partida";
    private static uint[] Efficient()
    {
        // The first call, with no buffer, only reports the size needed; sizes of zero or over 1
        // MiB give up with no sets.
        uint n; GetSystemCpuSetInformation(null, 0, out n, IntPtr.Zero, 0);
        if (n == 0 || n > 1048576) return new uint[0];
        byte[] b = new byte[n];
        if (!GetSystemCpuSetInformation(b, n, out n, IntPtr.Zero, 0)) return new uint[0];
        Dictionary<uint, byte> sets = new Dictionary<uint, byte>();
        // Walks variable-length records by their own size field and stops at a record that is too
        // short or overruns the buffer.
        for (int i = 0; i + 20 <= n; )
        {
            int size = BitConverter.ToInt32(b, i);
            if (size < 20 || size > n - i) break;
            // Keeps records whose type field is zero and whose flag byte has none of the 0x0B bits
            // set, mapping each id to its byte 18.
            if (BitConverter.ToUInt32(b, i + 4) == 0 && (b[i + 19] & 0x0B) == 0) sets[BitConverter.ToUInt32(b, i + 8)] = b[i + 18];
            i += size;
        }
        // If every kept record has the same byte 18 value there is nothing to prefer, so no
        // restriction is returned; otherwise the ids with the lowest value are chosen.
        if (sets.Values.Distinct().Count() < 2) return new uint[0];
        byte min = sets.Values.Min();
        return sets.Where(c => c.Value == min).Select(c => c.Key).ToArray();
    }
    /// <summary>
    /// Acts on the thread that calls it, through the current-thread pseudo-handle.
    /// </summary>
    public static void Update()
    {
        int want = desired;
        if (want == last) return;
        const int ThreadPowerThrottling = 3;
        List<string> steps = new List<string>();
        IntPtr thread = GetCurrentThread();
        try
        {
            // A setting is touched when either the old or the new flags have its bit, so clearing
            // a bit resets that setting to the default.
            if (((last | want) & 1) != 0)
            {
                // Control and state mask are equal, so 1 turns throttling on and 0 hands the
                // choice back to the system; 12 is the size of the three fields.
                uint m = (uint)(want & 1); State s = new State { version = 1, control = m, flags = m };
                steps.Add(SetThreadInformation(thread, ThreadPowerThrottling, ref s, 12) ? (m == 1 ? "EcoQoS solicitado" : "QoS padrão") : "QoS recusada " + Marshal.GetLastWin32Error());
            }
            if (((last | want) & 2) != 0)
            {
                uint[] ids = (want & 2) != 0 ? Efficient() : new uint[0];
                // An empty list is passed as null with a count of zero, which clears any CPU set
                // selection.
                steps.Add(SetThreadSelectedCpuSets(thread, ids.Length == 0 ? null : ids, (uint)ids.Length) ? (ids.Length == 0 ? "CPU Sets padrão" : ids.Length + " CPUs eficientes") : "CPU Sets recusados " + Marshal.GetLastWin32Error());
            }
        }
        catch (Exception ex) { steps.Add(ex.GetType().Name); }
        // last is updated even when a call was refused, so a refused request is not retried until
        // desired changes.
        last = want; status = string.Join("   •   ", steps); Ledger.Log("Thread de sensores", status);
    }
}

/// <summary>
/// The properties buffer starts with its own length, 8192, and the raw Win32 status of the flush by
/// session name is returned.
/// </summary>
internal static class Pulse { [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] private static extern uint FlushTraceW(ulong handle, string name, [In, Out] byte[] properties); public static uint Flush(string name) { byte[] p = new byte[8192]; BitConverter.GetBytes(p.Length).CopyTo(p, 0); return FlushTraceW(0, name, p); } }

internal static class Ledger
{
    private static readonly object sync = new object();
    public static string FileAt(string name) { return Path.Combine(Energy.dir, name); }

    public static void Log(string action, string detail)
    {
        lock (sync)
        try
        {
            string file = FileAt("historico-21.log");
            // Past 512 KiB the log is moved to ".1", replacing the previous one, so at most two
            // generations are kept.
            if (File.Exists(file) && new FileInfo(file).Length > 524288) File.Replace(file, FileAtRoll(file), null);
            // Newlines in the detail become spaces so each entry stays one line; any write failure
            // is silently dropped.
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   " + action + "   " + detail.Replace('\n', ' ') + "\r\n");
        }
        catch (Exception) { }
    }
    /// <summary>
    /// File.Replace needs the destination to exist, so an empty one is created first.
    /// </summary>
    private static string FileAtRoll(string f) { string old = f + ".1"; if (!File.Exists(old)) File.WriteAllText(old, ""); return old; }

    /// <summary>
    /// Writes beside the target and then swaps it in, so a reader never finds a half-written file.
    /// </summary>
    public static void Atomic(string file, string data)
    {
        string temp = file + ".new"; File.WriteAllText(temp, data);
        if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
    }

    public static string Backup(int i) { return FileAt(names[i] + ".original"); }

    public static readonly string[] keys = new string[] {
        @"Software\Microsoft\GameBar",
        @"Software\Microsoft\Windows\CurrentVersion\GameDVR"
    };
    public static readonly string[] names = new string[] { "AutoGameModeEnabled", "HistoricalCaptureEnabled" };
    public static readonly string[] titles = new string[] { "Modo de Jogo", "Gravação em segundo plano" };

    /// <summary>
    /// "-" means the key or value is absent; a value that is not a DWORD throws instead of being
    /// read.
    /// </summary>
    public static string Value(int i)
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(keys[i])) { if (k == null || k.GetValue(names[i]) == null) return "-"; if (k.GetValueKind(names[i]) != RegistryValueKind.DWord) throw new InvalidDataException("Tipo de registro não suportado"); return ((int)k.GetValue(names[i])).ToString(); }
    }
    public static string Describe(int i) { try { string v = Value(i); return v == "-" ? "padrão do Windows" : v == "1" ? "ligado" : v == "0" ? "desligado" : "valor " + v; } catch (Exception) { return "inacessível"; } }

    /// <summary>
    /// Applying saves the current value to the backup file before writing; undo writes the saved
    /// value back and deletes the file only after the registry confirms it.
    /// </summary>
    public static string Apply(int i, bool undo)
    {
        // The applied value turns Game Mode on and background capture off.
        string file = Backup(i), wanted = i == 0 ? "1" : "0";
        try
        {
            string current = Value(i); string data;
            if (undo)
            {
                if (!File.Exists(file)) return "Sem alteração salva.";
                // Only "0", "1" or "-" are accepted from the backup file.
                data = File.ReadAllText(file); if (data != "0" && data != "1" && data != "-") throw new InvalidDataException("Backup inválido");
                // Undo goes ahead only if the value still equals what was applied, or already
                // equals the backup; otherwise the backup is kept untouched.
                if (current != wanted && current != data) throw new IOException("Valor alterado fora do painel. Backup preservado.");
                wanted = data;
            }
            else
            {
                if (current == wanted) return "Valor já aplicado.";
                // A second apply while a backup exists is refused, so the first original is never
                // overwritten.
                if ((current != "0" && current != "1" && current != "-") || File.Exists(file)) return "Revise o valor e o backup anterior.";
                Atomic(file, current);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(keys[i]))
            {
                // Restoring "-" deletes the value, giving the Windows default back.
                if (wanted == "-") k.DeleteValue(names[i], false); else k.SetValue(names[i], int.Parse(wanted), RegistryValueKind.DWord);
            }
            // Reading back catches a write that did not stick; the backup stays in place for a
            // later undo.
            if (Value(i) != wanted) throw new IOException("Windows não confirmou a gravação");
            // E.g. an original of "-" is saved, 1 is written and logged as "- → 1", and undo
            // deletes the value and then the backup.
            if (undo) File.Delete(file);
            Log(titles[i], current + " → " + wanted);
            return titles[i] + "   •   " + Describe(i);
        }
        catch (Exception ex) { Log(titles[i], ex.Message); return "Falha ao aplicar ou restaurar. " + ex.Message; }
    }

    /// <summary>
    /// Undoes every item that has a backup and returns one result line per item undone.
    /// </summary>
    public static string[] Restore() { return Enumerable.Range(0, names.Length).Where(i => File.Exists(Backup(i))).Select(i => Apply(i, true)).ToArray(); }
}
