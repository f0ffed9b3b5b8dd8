/*
 * Samples CPU, memory, paging, disk and GPU readings on a background worker thread and publishes
 * them to static fields that the display reads. Init identifies the processor and the display
 * adapter from the registry, opens AMD ADL or NVIDIA NVML, and applies one synchronous reading.
 * Start then runs a loop in which a Snapshot reads every source into its own fields, and a shallow
 * copy of it is queued to the dispatcher. On the UI thread, Apply copies those fields into the
 * statics and the render callback runs. Close signals the loop, which releases the PDH query and
 * the driver handles on the worker thread. Cores and Meter open their own PDH queries, separate
 * from that loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;

#pragma warning disable 169
#pragma warning disable 649
internal class Hardware {
    private const int ADL_PMLOG_MAX_SENSORS = 256;
    private const int ADL_PMLOG_TEMPERATURE_EDGE = 8;
    /// <summary>
    /// Sensor ids within the ADL PM log. Sensor reads them as flag and value pairs.
    /// </summary>
    private const int boardPower = 73, chipPower = 23, activity = 19;
    /// <summary>
    /// Published values that the display reads. Only Snapshot.Apply writes them after Init, and it
    /// runs on the UI thread. Null means the source gave no valid reading in the latest sample.
    /// </summary>
    public static double? cpuMHz, gpuMHz, vramMHz, videoGB, videoUsed;
    private static bool checkedRam;
    /// <summary>
    /// Idle time and kernel-plus-user time from the previous GetSystemTimes call. Read uses them to
    /// turn the cumulative counters into a load over the interval between calls.
    /// </summary>
    private static long last, total;
    public static double cpu, ram, used, gb;
    public static bool amd, nv, utility;
    public static double? temp;
    public static string chip = "Processador", powerName = "GPU";

    [DllImport("kernel32.dll")] private static extern uint GetSystemFirmwareTable(uint provider, uint id, [Out] byte[] data, uint size);
    [DllImport("powrprof.dll")] private static extern uint CallNtPowerInformation(int level, IntPtr input, uint inBytes, [Out] uint[] result, uint size);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Adapter_MemoryInfo_Get(IntPtr h, int id, out MemoryInfo info);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Adapter_DedicatedVRAMUsage_Get(IntPtr h, int id, out int mb);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetMemoryInfo(IntPtr h, out NVMemory v);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetClockInfo(IntPtr h, uint type, out uint value);
    [DllImport("kernel32.dll")] private static extern bool GetSystemCpuSetInformation(byte[] rows, uint capacity, out uint size, IntPtr process, uint flags);
    [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, out uint count, IntPtr buffer);
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref Memory m);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr handle);
    public static double stableCpu, windowsRam;
    public static double? hotspot, fan;

    /// <summary>
    /// Reads every instance of a wildcard PDH counter as a double, keyed by instance name. The
    /// first call, with a null buffer, only reports the size needed. Sizes of zero or over 4 MiB
    /// give an empty result. After the second call, the code refuses a count that would not fit in
    /// the bytes it allocated. It keeps only rows with a name, a status of 0 or 1 and a
    /// non-negative value. A repeated name keeps the last row.
    /// </summary>
    private static Dictionary<string, double> CounterArray(IntPtr counter) {
        var result = new Dictionary<string, double>();
        uint bytes = 0, count;
        PdhGetFormattedCounterArrayW(counter, 0x200, ref bytes, out count, IntPtr.Zero);
        if (bytes == 0 || bytes > 4 * 1024 * 1024) return result;
        IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
        try {
            int size = Marshal.SizeOf(typeof(CounterItem));
            uint expected = bytes;
            if (PdhGetFormattedCounterArrayW(counter, 0x200, ref bytes, out count, buffer) != 0 || (ulong)count > expected / (uint)size) return result;
            for (int n = 0; n < (int)count; n++) {
                CounterItem row = (CounterItem)Marshal.PtrToStructure(IntPtr.Add(buffer, n * size), typeof(CounterItem));
                if (row.name != IntPtr.Zero && row.data.status <= 1 && row.data.value >= 0) result[Marshal.PtrToStringUni(row.name)] = row.data.value;
            }
        } finally {Marshal.FreeHGlobal(buffer);}
        return result;
    }

    // Associa cada processador lógico à classe publicada e ao adaptador PDH.
    public static string Cores() {
        uint size;
        // Consulta-se a dimensão antes de capturar a topologia.
        GetSystemCpuSetInformation(null, 0, out size, IntPtr.Zero, 0);
        // The size is capped at 1 MiB before allocating, so an absurd length cannot make the code
        // allocate a huge array.
        if (size == 0 || size > 1024 * 1024) throw new IOException("Topologia indisponível.");
        byte[] rows = new byte[size];
        if (!GetSystemCpuSetInformation(rows, size, out size, IntPtr.Zero, 0)) throw new IOException("Falha de topologia.");
        var cores = new Dictionary<string, List<Tuple<int,int,IntPtr>>>();
        IntPtr query; if (PdhOpenQueryW(null, UIntPtr.Zero, out query) != 0) throw new IOException("PDH indisponível.");
        try {
            // Walks records of variable length. A length below 20, or one that runs past the
            // buffer, stops the walk, so a zero length cannot loop forever. Only records whose
            // type field is 0 are read.
            for (int offset = 0; offset + 20 <= size; ) {
                int length = BitConverter.ToInt32(rows, offset);
                if (length < 20 || length > (int)size - offset) break;
                if (BitConverter.ToInt32(rows, offset + 4) == 0) {
                    // Entries are grouped under the key "group.byte15". Each entry's counter
                    // instance uses the group and byte 14, and byte 18 is the class that is
                    // compared across all entries.
                    int group = BitConverter.ToUInt16(rows, offset + 12), core = rows[offset + 14], index = rows[offset + 15], epc = rows[offset + 18];
                    string key = group + "." + index; IntPtr counter;
                    // If a counter can't be added, its slot is stored as zero, and that thread is
                    // later printed as "—".
                    if (PdhAddEnglishCounterW(query, "\\Processor Information(" + group + "," + core + ")\\% Processor Time", UIntPtr.Zero, out counter) != 0) counter = IntPtr.Zero;
                    if (!cores.ContainsKey(key)) cores[key] = new List<Tuple<int,int,IntPtr>>();
                    cores[key].Add(Tuple.Create(core, epc, counter));
                }
                offset += length;
            }
            IntPtr shared, dedicated;
            bool hasShared = PdhAddEnglishCounterW(query, "\\GPU Adapter Memory(*)\\Shared Usage", UIntPtr.Zero, out shared) == 0;
            bool hasDedicated = PdhAddEnglishCounterW(query, "\\GPU Adapter Memory(*)\\Dedicated Usage", UIntPtr.Zero, out dedicated) == 0;
            var all = cores.Values.SelectMany(x => x).ToArray();
            if (all.Length == 0) throw new IOException("Nenhum núcleo publicado.");
            // Percent counters are rates, so they need two collections. The 900 ms sleep between
            // them blocks the caller for nearly a second.
            PdhCollectQueryData(query); Thread.Sleep(900); if (PdhCollectQueryData(query) != 0) throw new IOException("Sem intervalo válido.");
            int low = all.Min(t => t.Item2), high = all.Max(t => t.Item2);
            // With classes 0 and 1 present, low is 0 and high is 1. Cores in class 0 are tagged E,
            // cores in class 1 are tagged P, and any class in between is printed by its number. If
            // every entry has the same class, no tag is added.
            var output = new StringBuilder(cores.Count + " núcleos físicos" + "   /   " + all.Length + " lógicos" + "   •   " + (low == high ? "Classe única" : "Classes de eficiência do Windows"));
            foreach (var core in cores) {
                int epc = core.Value[0].Item2; output.Append("\nNúcleo " + core.Key + (low == high ? "" : epc == low ? "   E" : epc == high ? "   P" : "   classe " + epc));
                foreach (var thread in core.Value) {
                    CounterValue value;
                    // A value outside 0 to 100, a bad status, or a missing counter prints "—". A
                    // value of 95 or more gets the peak marker.
                    output.Append("      T" + thread.Item1 + "   " + (thread.Item3 != IntPtr.Zero && PdhGetFormattedCounterValue(thread.Item3, 512, IntPtr.Zero, out value) == 0 && value.status <= 1 && value.value >= 0 && value.value <= 100 ? value.value.ToString("0") + "%" + (value.value >= 95 ? " • pico" : "") : "—"));
                }
            }
            if (hasShared && hasDedicated) {
                var sharedArray = CounterArray(shared);
                var dedicatedArray = CounterArray(dedicated);
                int seen = 0;
                // Only instance names present in both counters are listed. They are sorted so that
                // the numbering 1, 2 and so on stays the same between calls. Byte values are
                // divided twice by 1024 to give MiB.
                foreach (var name in sharedArray.Keys.Intersect(dedicatedArray.Keys).OrderBy(k => k))
                    output.Append("\nAdaptador PDH " + (++seen) + "   •   dedicada " + (dedicatedArray[name] / 1024 / 1024).ToString("0") + " MiB   •   compartilhada " + (sharedArray[name] / 1024 / 1024).ToString("0") + " MiB");
            }
            return output.ToString();
        } finally {PdhCloseQuery(query);}
    }

    /// <summary>
    /// Trims the working set of this process only. The pages are faulted back in when they are
    /// touched again.
    /// </summary>
    public static void Compact() {
        // Liberar páginas da instância é seguro e não altera configuração alguma.
        using (Process self = Process.GetCurrentProcess()) EmptyWorkingSet(self.Handle);
    }

    /// <summary>
    /// The PM log holds a size slot, then a pair for each sensor: a nonzero flag, then the value.
    /// Sensor id 27 reads the flag at d[55] and the value at d[56]. The result is null when the
    /// flag is 0 or the value is negative.
    /// </summary>
    private static int? Sensor(int[] d, int id) { return (d[1 + 2 * id] == 0 || d[2 + 2 * id] < 0) ? (int?)null : d[2 + 2 * id]; }

    /// <summary>
    /// Handles opened in Init. When index is -1, or device is zero, every ADL or NVML read is
    /// skipped.
    /// </summary>
    private static IntPtr adl = IntPtr.Zero;
    private static IntPtr device = IntPtr.Zero;
    private static Adapter[] adapters = new Adapter[0];
    /// <summary>
    /// Six uints for each logical processor, filled by CallNtPowerInformation in Clocks.
    /// </summary>
    private static uint[] cpuInfo = new uint[6 * Environment.ProcessorCount];
    public static double? watts, load;
    public static string gpu = "GPU", speed = "— MT/s", vtype = "VRAM";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)] private struct Adapter {
        public int size, id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string uid;
        public int bus, device, fn, vendor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string name, screen;
        public int present, exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string path, ext, pnp;
        public int os;
    }

    [DllImport("atiadlxx.dll")] private static extern int ADL2_Main_Control_Create([MarshalAs(UnmanagedType.FunctionPtr)] Alloc a, int active, out IntPtr handle);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Main_Control_Destroy(IntPtr handle);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Adapter_NumberOfAdapters_Get(IntPtr handle, out int count);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Adapter_AdapterInfo_Get(IntPtr handle, [In, Out] Adapter[] arr, int bytes);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Overdrive5_Temperature_Get(IntPtr handle, int id, int sensor, ref Temp t);
    [DllImport("nvml.dll")] private static extern int nvmlInit_v2();
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetHandleByIndex_v2(uint i, out IntPtr h);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetTemperature(IntPtr h, uint type, out uint c);
    [DllImport("nvml.dll")] private static extern int nvmlShutdown();
    [DllImport("atiadlxx.dll")] private static extern int ADL2_New_QueryPMLogData_Get(IntPtr h, int id, [In, Out] int[] output);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetPowerUsage(IntPtr h, out uint mw);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetUtilizationRates(IntPtr h, out Util rates);

    /// <summary>
    /// The allocation delegate handed to ADL is kept in a static field, so it is not collected
    /// while native code may still call it.
    /// </summary>
    private static Alloc malloc = Marshal.AllocHGlobal;
    private static int index = -1;
    /// <summary>
    /// Runs once, before Start. It fills chip, gpu, the amd and nv flags and the driver handles,
    /// then applies one reading.
    /// </summary>
    public static void Init() {
        // CPU: registro conhecido da Microsoft para marca e frequência nominal.
        chip = ((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", chip)).Replace("(R)", "").Replace("(TM)", "").Split('@')[0].Replace(" CPU ", " ").Trim();
        using (var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
            // Walks the numbered subkeys, such as "0000" and "0001", of the display adapter class.
            // gpu ends as the first Radeon or NVIDIA description found, or else the last
            // description read.
            if (root != null) foreach (string adapter in root.GetSubKeyNames().Where(x => x.Length == 4 && char.IsDigit(x[0]))) {
                using (RegistryKey entry = root.OpenSubKey(adapter)) {
                    string description = entry.GetValue("DriverDesc") as string;
                    if (description == null) continue;
                    gpu = description;
                    if (description.Contains("Radeon") || description.Contains("NVIDIA")) break;
                }
            }
        }
        amd = gpu.Contains("Radeon"); nv = gpu.Contains("NVIDIA");
        try {
            // The adapter count must be positive and below ADL_PMLOG_MAX_SENSORS before an array
            // is sized from it. Each element's size field is set before the call fills the array.
            if (amd && ADL2_Main_Control_Create(malloc, 1, out adl) == 0 && ADL2_Adapter_NumberOfAdapters_Get(adl, out int count) == 0 && count > 0 && count < ADL_PMLOG_MAX_SENSORS) {
                adapters = new Adapter[count]; int size = Marshal.SizeOf(typeof(Adapter)); for (int i = 0; i < count; i++) adapters[i].size = size;
                if (ADL2_Adapter_AdapterInfo_Get(adl, adapters, count * size) == 0) {
                    // The first present adapter whose name contains "Radeon" supplies index and
                    // refines gpu. If there is none, index stays -1.
                    foreach (Adapter a in adapters) if (a.present != 0 && a.name.Contains("Radeon")) {index = a.id; gpu = a.name; break;}
                }
            }
            if (nv && nvmlInit_v2() == 0) nvmlDeviceGetHandleByIndex_v2(0, out device);
        } catch (Exception) {index = -1; device = IntPtr.Zero;}
        // This synchronous reading also takes the one-time RAM read and seeds the CPU time
        // baseline. Snapshots built later start from the statics it sets.
        var initial = new Snapshot(); initial.Read(); initial.Apply();
    }

    /// <summary>
    /// Releases only the libraries that Init actually opened.
    /// </summary>
    private static void CloseDrivers() {
        if (adl != IntPtr.Zero) ADL2_Main_Control_Destroy(adl);
        if (device != IntPtr.Zero) nvmlShutdown();
    }

    private static void OpenCpu() {
        try {
            // The first collection primes the rate counter, so the first Utility call already has
            // an interval to measure.
            if (PdhOpenQueryW(null, UIntPtr.Zero, out query) == 0 && PdhAddEnglishCounterW(query, "\\Processor Information(_Total)\\% Processor Utility", UIntPtr.Zero, out counter) == 0) PdhCollectQueryData(query);
        } catch (EntryPointNotFoundException) {counter = IntPtr.Zero;}
        catch (DllNotFoundException) {counter = IntPtr.Zero;}
    }

    /// <summary>
    /// Returns false if the counter is missing, the collection fails, or the value has a bad status
    /// or is not finite. Read then keeps the load from GetSystemTimes. A valid value is clamped to
    /// 0 to 100.
    /// </summary>
    private static bool Utility(out double result) {
        result = 0;
        CounterValue value;
        if (counter == IntPtr.Zero || PdhCollectQueryData(query) != 0 || PdhGetFormattedCounterValue(counter, 0x200, IntPtr.Zero, out value) != 0 || value.status > 1 || double.IsNaN(value.value) || double.IsInfinity(value.value)) return false;
        result = Math.Max(0.0, Math.Min(100.0, value.value));
        return true;
    }

    // PDH com Unicode explícito e nomes ingleses independentes de idioma.
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQueryW(string file, UIntPtr context, out IntPtr q);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounterW(IntPtr q, string path, UIntPtr context, out IntPtr c);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr q);
    [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr q);
    [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(IntPtr c, uint fmt, IntPtr type, out CounterValue result);
    private static IntPtr query = IntPtr.Zero, counter = IntPtr.Zero;

    // Adaptadores fazem chamadas privilegiadas e parse de firmware. Executá-los aqui
    // mantém o timer visual constante e compartilha uma amostra coerente com os HUDs.
    public static volatile int interval = 200;
    private static Thread worker;
    /// <summary>
    /// Set by Close. It ends the worker loop and stops queued UI callbacks from applying.
    /// </summary>
    private static readonly ManualResetEvent done = new ManualResetEvent(false);
    /// <summary>
    /// The newest copy waiting for the UI thread. It is swapped atomically with the dispatcher
    /// callback.
    /// </summary>
    private static Snapshot latest;
    /// <summary>
    /// Set to 1 while a dispatcher callback is pending, so at most one callback is queued however
    /// fast samples arrive.
    /// </summary>
    private static int queued;
    public static long stamp;
    public static volatile string thermalState = "Sem indicador de limitação publicado pelo driver";
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetCurrentClocksEventReasons(IntPtr gpu, out ulong reasons);
    private static bool missingReason;

    /// <summary>
    /// After the first missing entry point, missingReason stays true, and the call is never tried
    /// again.
    /// </summary>
    private static void Throttle() {
        if (device == IntPtr.Zero || missingReason) return;
        try {
            ulong reasons; int r = nvmlDeviceGetCurrentClocksEventReasons(device, out reasons);
            // 0x00000020 SW thermal + 0x00000040 HW thermal. Outras bits são
            // potência/ociosidade e não entram nesta interpretação.
            thermalState = r != 0 ? "Estado térmico indisponível" : (reasons & 0x60)!=0 ? "NVML indica redução térmica de frequência" : "NVML sem limitação térmica neste instante";
        } catch (EntryPointNotFoundException) {missingReason = true;}
    }

    /// <summary>
    /// One instance is reused across the worker's reads. Its fields start from the current statics,
    /// so values read only once, such as the RAM speed and videoGB, carry into the worker.
    /// </summary>
    private class Snapshot {
        private readonly CpuWindow history = new CpuWindow();
        private double averaged, percent;
        private double cpu = Hardware.cpu, gb = Hardware.gb, used = Hardware.used, ram = Hardware.ram;
        private double? videoGB = Hardware.videoGB;
        private string powerName = "GPU", speed = Hardware.speed, vtype = Hardware.vtype;
        public long stamp;
        private bool utility;
        private double? hotspot, fan, cpuMHz, temp, watts, load, gpuMHz, vramMHz, videoUsed;

        /// <summary>
        /// Reads the SMBIOS table once. It skips the eight-byte header ahead of the structures,
        /// then collects each distinct memory speed from type 17 entries whose size word is
        /// nonzero.
        /// </summary>
        private void ReadRam() {
            const uint smbios = 0x52534D42;
            uint needed = GetSystemFirmwareTable(smbios, 0, null, 0);
            if (needed < 12 || needed > 16 * 1024 * 1024) return;
            byte[] content = new byte[(int)needed];
            try {
                if (GetSystemFirmwareTable(smbios, 0, content, needed) != needed) return;
                var speeds = new SortedSet<uint>();
                for (int offset = 8; offset + 4 <= content.Length; offset += 2) {
                    int length = content[offset + 1];
                    if (length < 4 || offset + length > content.Length) break;
                    if (content[offset] == 127) break; // Fim da tabela SMBIOS.
                    if (content[offset] == 17 && length >= 34 && BitConverter.ToUInt16(content, offset + 12) != 0) {
                        uint v = BitConverter.ToUInt16(content, offset + 32);
                        // When the 16-bit field is 0xFFFF, the code falls back to the 32-bit field
                        // at offset 88, but only if the structure is at least 92 bytes long.
                        // Otherwise it gets 0, which is discarded.
                        if (v == 0xFFFF) v = length >= 92 ? BitConverter.ToUInt32(content, offset + 88) : 0;
                        if (v > 0 && v < 0xFFFF) speeds.Add(v);
                    }
                    // Skips the formatted part, then the string area up to the double zero. The
                    // loop's "+= 2" then steps over that terminator to the next header.
                    offset += length;
                    while (offset + 1 < content.Length && (content[offset] != 0 || content[offset + 1] != 0)) offset++;
                }
                // Speeds of 3200 and 3600 give "3200/3600 MT/s". SortedSet drops duplicates and
                // orders the values.
                if (speeds.Count > 0) speed = string.Join("/", speeds) + " MT/s";
            } finally {Array.Clear(content, 0, content.Length);}
        }

        private void Clocks() {
            // checkedRam is static, so the firmware parse runs once per process, even if it fails.
            if (!checkedRam) {checkedRam = true; try {ReadRam();} catch (Exception) { } }
            cpuMHz = null; videoUsed = null;
            if (CallNtPowerInformation(11, IntPtr.Zero, 0, cpuInfo, (uint)cpuInfo.Length * 4) == 0) {
                // Takes the third uint of each six-value row, ignores zeros, and averages the rest
                // across processors.
                uint[] running = cpuInfo.Where((x, n) => n % 6 == 2 && x != 0).ToArray();
                if (running.Length > 0) cpuMHz = running.Average(x => (double)x);
            }
            try {
                if (index >= 0) {
                    MemoryInfo m;
                    // Total video memory is read from ADL only while videoGB is still null. Used
                    // memory is read on every call and converted from MB to GB.
                    if (videoGB == null && ADL2_Adapter_MemoryInfo_Get(adl, index, out m) == 0 && m.bytes > 0) {
                        videoGB = m.bytes / 1073741824.0;
                        if (!string.IsNullOrWhiteSpace(m.kind)) vtype = m.kind;
                    }
                    int used;
                    if (ADL2_Adapter_DedicatedVRAMUsage_Get(adl, index, out used) == 0 && used >= 0) videoUsed = used / 1024.0;
                }
                if (device != IntPtr.Zero) {
                    NVMemory mem;
                    if (nvmlDeviceGetMemoryInfo(device, out mem) == 0) {
                        // NVML reports bytes, so both values are divided by 2^30. These replace
                        // any ADL values.
                        videoGB = mem.total / 1073741824.0;
                        videoUsed = mem.used / 1073741824.0;
                    }
                    uint value;
                    if (nvmlDeviceGetClockInfo(device, 0, out value) == 0) gpuMHz = value;
                    if (nvmlDeviceGetClockInfo(device, 2, out value) == 0) vramMHz = value;
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// The timestamp is converted to milliseconds. The load passes with a flag telling whether
        /// it came from the PDH utility counter.
        /// </summary>
        private void SampleCpu() { averaged = history.Add(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency, cpu, utility); }

        public void Read() {
            long idle, kernel, user;
            if (GetSystemTimes(out idle, out kernel, out user)) {
                long total = kernel + user;
                // The first call only stores the baseline. Kernel time includes idle time, so an
                // idle delta of 600 over a total delta of 1000 gives 40%.
                if (Hardware.total > 0 && total > Hardware.total)
                    cpu = Math.Max(0.0, Math.Min(100.0, 100.0 * (1.0 - (double)(idle - Hardware.last) / (total - Hardware.total))));
                Hardware.last = idle; Hardware.total = total;
            }
            double cpuValue;
            utility = Hardware.Utility(out cpuValue);
            if (utility) cpu = cpuValue;
            SampleCpu();

            Memory m = new Memory { size = (uint)Marshal.SizeOf(typeof(Memory)) };
            if (GlobalMemoryStatusEx(ref m)) {
                gb = m.total / 1073741824.0; used = (m.total - m.free) / 1073741824.0;
                // ram is computed from total and free memory: 12 of 16 GiB gives 75. percent keeps
                // the load figure that Windows reports.
                ram = used * 100.0 / gb; percent = m.load;
            }

            // GPU values are cleared before each read, so a source that stops answering shows null
            // rather than stale data. This has to come before Clocks, which may set gpuMHz and
            // vramMHz from NVML.
            hotspot = fan = temp = watts = load = gpuMHz = vramMHz = null;
            Clocks();
            try {
                Temp t = new Temp { size = Marshal.SizeOf(typeof(Temp)) };
                // The Overdrive5 value is in thousandths of a degree, so it must be between 0 and
                // 160000 before it is divided by 1000.
                if (index >= 0 && ADL2_Overdrive5_Temperature_Get(adl, index, 0, ref t) == 0
                    && t.value > 0 && t.value < 160000) temp = t.value / 1000.0;
                if (index >= 0) {
                    // 513 ints means one size slot plus 256 pairs. The size slot is set to the
                    // buffer length in bytes, which is 2052.
                    int[] pmLog = new int[513]; pmLog[0] = pmLog.Length * 4;
                    // Index 17 is the flag of sensor ADL_PMLOG_TEMPERATURE_EDGE in the pair layout
                    // that Sensor uses. Index 18 is its value, which overrides the Overdrive5
                    // temperature.
                    int temps = ADL_PMLOG_TEMPERATURE_EDGE + 9;
                    if (ADL2_New_QueryPMLogData_Get(adl, index, pmLog) == 0) {
                        hotspot = Sensor(pmLog, 27); if (!(hotspot > 0 && hotspot < 160)) hotspot = null;
                        fan = Sensor(pmLog, 14);
                        // Board power is preferred. If it is absent, chip power is used, and
                        // powerName records which one was used.
                        int? board = Sensor(pmLog, boardPower); powerName = board != null ? "Placa" : "Chip";
                        watts = board ?? Sensor(pmLog, chipPower); load = Sensor(pmLog, activity);
                        gpuMHz = Sensor(pmLog, 1); vramMHz = Sensor(pmLog, 2);
                    }
                    if (pmLog[temps] != 0 && pmLog[temps+1] > 0 && pmLog[temps+1] < 160) temp = pmLog[temps+1];
                }
                uint c;
                // A valid NVML temperature overrides any ADL value.
                if (device != IntPtr.Zero && nvmlDeviceGetTemperature(device, 0, out c) == 0 && c > 0 && c < 160) temp = c;
                if (device != IntPtr.Zero) {
                    Throttle();
                    uint milliwatt; if (nvmlDeviceGetPowerUsage(device, out milliwatt) == 0) watts = milliwatt / 1000.0;
                    Util u; if (nvmlDeviceGetUtilizationRates(device, out u) == 0) load = u.gpu;
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// A shallow copy: value fields are copied, so later reads on the worker do not change a
        /// copy already queued. The history reference is shared with the original.
        /// </summary>
        public Snapshot Copy() { return (Snapshot)MemberwiseClone(); }

        public void Apply() {
            stableCpu = averaged; windowsRam = percent; Hardware.stamp = stamp;
            Hardware.cpu = cpu; Hardware.utility = utility; Hardware.ram = ram; Hardware.gb = gb; Hardware.used = used;
            Hardware.hotspot = hotspot; Hardware.fan = fan; Hardware.temp = temp; Hardware.watts = watts; Hardware.load = load;
            Hardware.gpuMHz = gpuMHz; Hardware.vramMHz = vramMHz; Hardware.cpuMHz = cpuMHz; Hardware.videoUsed = videoUsed; Hardware.videoGB = videoGB;
            Hardware.powerName = powerName; Hardware.speed = speed; Hardware.vtype = vtype;
        }
    }

    /// <summary>
    /// Starts the single sampling thread. render runs on the dispatcher thread, right after Apply.
    /// </summary>
    public static void Start(Dispatcher dispatcher, Action render) {
        worker = new Thread(() => {
            try {
                // The PDH query is opened on the worker, and the worker closes it in its finally
                // block.
                OpenCpu(); var schedule = Stopwatch.StartNew(); Snapshot next = new Snapshot(); long begin;
                do {
                    begin = schedule.ElapsedMilliseconds;
                    WorkerPolicy.Update();
                    next.Read(); Snapshot copy = next.Copy();
                    copy.stamp = Stopwatch.GetTimestamp(); Interlocked.Exchange(ref latest, copy);
                    // Only the first sample after a callback runs queues a new one. The callback
                    // clears queued before taking latest, so a sample that arrives in between
                    // queues another callback instead of being lost.
                    if (Interlocked.Exchange(ref queued, 1) == 0 && !dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => {Interlocked.Exchange(ref queued, 0); var ready = Interlocked.Exchange(ref latest, null); if (ready != null && !done.WaitOne(0)) {ready.Apply(); render();}}));
                } while (!done.WaitOne((int)Math.Max(20, interval - (schedule.ElapsedMilliseconds - begin))));
            } finally {if (query != IntPtr.Zero) PdhCloseQuery(query); CloseDrivers();}
        }) { IsBackground = true, Name = "Forjados - sensores" };
        // The thread is a background thread, so it does not keep the process alive.
        worker.Start();
    }
    /// <summary>
    /// Applies the newest queued sample at once on the calling (UI) thread, as the dispatcher
    /// callback does; the callback then finds nothing left to apply.
    /// </summary>
    public static void Publish() { var ready = Interlocked.Exchange(ref latest, null); if (ready != null && !done.WaitOne(0)) ready.Apply(); }
    /// <summary>
    /// When a worker exists, it closes the drivers itself, and Close waits up to 1.5 s for it.
    /// Without a worker, the drivers are closed here.
    /// </summary>
    public static void Close() { done.Set(); if (worker != null) {worker.Join(1500); return;} CloseDrivers(); }

    /// <summary>
    /// Status plus a double value. Sequential layout pads the double to its natural alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct CounterValue {public uint status; public double value;}
    [StructLayout(LayoutKind.Sequential)] private struct MemoryInfo { public long bytes; [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string kind; public long bandwidth;}
    [StructLayout(LayoutKind.Sequential)] private struct NVMemory {public ulong total, free, used;}

    private delegate IntPtr Alloc(int n);
    [StructLayout(LayoutKind.Sequential)] private struct CounterItem {public IntPtr name; public CounterValue data;}
    /// <summary>
    /// Read by GlobalMemoryStatusEx. Its size field must be set before the call, as Read does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Memory { public uint size, load; public ulong total, free, page, freepage, virt, freevirt, ext; }
    [StructLayout(LayoutKind.Sequential)] private struct Temp { public int size, value; }
    [StructLayout(LayoutKind.Sequential)] private struct Util {public uint gpu, memory;}

    // tempo disco, percentuais e paginação por contadores nominais, independentes do idioma do Windows.
    internal sealed class Meter : IDisposable {
        private IntPtr q;
        private IntPtr[] ids = new IntPtr[8];
        /// <summary>
        /// Counters that fail to be added stay zero and read as null. The first collection primes
        /// the rate counters.
        /// </summary>
        public Meter() {
            string[] n = { @"\PhysicalDisk(_Total)\Avg. Disk sec/Read",
                @"\PhysicalDisk(_Total)\Avg. Disk sec/Write",
                @"\PhysicalDisk(_Total)\% Idle Time",
                @"\Processor(_Total)\% DPC Time",
                @"\Processor(_Total)\% Interrupt Time",
                @"\Paging File(_Total)\% Usage",
                @"\Memory\Pages Input/sec",
                @"\Memory\% Committed Bytes In Use" };
            if (PdhOpenQueryW(null, UIntPtr.Zero, out q) != 0) return;
            for (int i = 0; i < ids.Length; i++) if (PdhAddEnglishCounterW(q, n[i], UIntPtr.Zero, out ids[i]) != 0) ids[i]=IntPtr.Zero;
            PdhCollectQueryData(q);
        }
        /// <summary>
        /// Returns eight nullable values in the order of the names above. If the query failed, all
        /// of them are null.
        /// </summary>
        public double?[] Read() {
            double?[] x = new double?[8];
            if (q == IntPtr.Zero || PdhCollectQueryData(q) != 0) return x;
            for (int i = 0; i < x.Length; i++) if (ids[i] != IntPtr.Zero) {CounterValue v; if (PdhGetFormattedCounterValue(ids[i], 0x200, IntPtr.Zero, out v) == 0 && v.status <= 1 && !double.IsInfinity(v.value) && !double.IsNaN(v.value)) x[i] = v.value;}
            // Seconds per transfer become milliseconds: 0.004 becomes 4.
            x[0] = x[0] == null ? null : x[0] * 1000.0;
            x[1] = x[1] == null ? null : x[1] * 1000.0;
            // Idle percent becomes busy percent: 70 idle becomes 30.
            x[2] = x[2] == null ? null : 100 - x[2];
            return x;
        }
        public void Dispose() { if (q != IntPtr.Zero) PdhCloseQuery(q); }
    }
}
#pragma warning restore 169
#pragma warning restore 649
