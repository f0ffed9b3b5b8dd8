/*
 * Finds the newest sensor CSV log in a remembered folder and takes the CPU temperature from its
 * last complete row. The folder comes from a saved settings file or from the running monitor's
 * executable directory (Init), or from the user's pick (Select), which test-reads the file before
 * saving the folder and asking for a refresh. Current is the polling entry and returns null with a
 * reason in note whenever no reading can be given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;


static class SensorLog {
  /// <summary>
  /// Select and Init write this field while Current may read it from another thread, so Current
  /// copies it once into a local.
  /// </summary>
  static volatile string folder;
  static string Location { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForjadosPerformance", "sensor221.txt"); } }
  public static string Folder { get { return folder; } }

  /// <summary>
  /// Splits on commas outside double quotes and drops the quote characters, so a,"b,c" gives
  /// ["a","b,c"]; the result always has at least one field.
  /// </summary>
  static string[] Fields(string s) {
    List<string> result = new List<string>();
    bool quoted = false;
    StringBuilder cur = new StringBuilder();
    foreach (char ch in s) {
      if (ch == '"') quoted = !quoted;
      else if (ch == ',' && !quoted) { result.Add(cur.ToString()); cur.Clear(); }
      else cur.Append(ch);
    }
    result.Add(cur.ToString());
    return result.ToArray();
  }

  public static void Select() {
    OpenFileDialog dlg = new OpenFileDialog { Title = "Selecione o log ativo do LibreHardwareMonitor", Filter = "Log do LibreHardwareMonitor|LibreHardwareMonitorLog-*.csv", CheckFileExists = true };
    if (dlg.ShowDialog() != true) return;
    try {
      string path = dlg.FileName;
      if (path.StartsWith(@"\\") || !Path.GetFileName(path).StartsWith("LibreHardwareMonitorLog-")) throw new IOException("Escolha um log local do LibreHardwareMonitor.");
      string note;
      // An unopenable file throws here and reaches the catch before anything is saved; the
      // returned value is ignored.
      Read(path, out note);
      string dir = Path.GetDirectoryName(path);
      Directory.CreateDirectory(Path.GetDirectoryName(Location));
      Ledger.Atomic(Location, dir);
      folder = dir;
      CpuThermal.Refresh();
    } catch (Exception e) {
      MessageBox.Show(e.Message, "Sensor da CPU");
    }
  }

  public static void Init() {
    try {
      // A saved folder wins, and the process search runs only when nothing usable was stored.
      if (File.Exists(Location)) folder = File.ReadAllText(Location).Trim();
      if (string.IsNullOrWhiteSpace(folder)) {
        foreach (Process p in Process.GetProcessesByName("LibreHardwareMonitor")) {
          using (p) {
            string exe = ProcessStats.PathFor(p.Id);
            if (exe != "" && Path.GetFileName(exe).Equals("LibreHardwareMonitor.exe", StringComparison.OrdinalIgnoreCase)) {
              folder = Path.GetDirectoryName(exe);
              break;
            }
          }
        }
      }
    } catch (Exception) { }
  }

  public static double? Current(out string note) {
    note = "";
    try {
      string dir = folder;
      if (string.IsNullOrWhiteSpace(dir) || dir.StartsWith(@"\\") || !Directory.Exists(dir)) return null;
      // The newest log is picked by last write time.
      FileInfo log = new DirectoryInfo(dir).EnumerateFiles("LibreHardwareMonitorLog-*.csv").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
      if (log != null) return Read(log.FullName, out note);
      note = "Log do LibreHardwareMonitor não encontrado.";
    } catch (IOException) {
      note = "Log em uso ou incompleto.";
    } catch (Exception) {
      note = "Falha ao acessar o log local.";
    }
    return null;
  }

  internal static double? Read(string file, out string note) {
    note = "Log sem temperatura válida da CPU.";
    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
      // Reads at most 128 KiB, or the whole file when it is smaller, to get the two header rows of
      // sensor ids and names.
      byte[] buf = new byte[Math.Min(131072L, fs.Length)];
      int count = fs.Read(buf, 0, buf.Length);
      string[] head = Encoding.UTF8.GetString(buf, 0, count).TrimStart('\uFEFF').Split('\n');
      if (head.Length < 3) return null;
      string[] ids = Fields(head[0].TrimEnd('\r'));
      string[] names = Fields(head[1].TrimEnd('\r'));
      if (ids.Length != names.Length || names[0] != "Time") return null;
      // Re-reads the same number of bytes from the end, so a small file is read whole again.
      fs.Seek(-buf.Length, SeekOrigin.End);
      count = fs.Read(buf, 0, buf.Length);
      string[] tail = Encoding.UTF8.GetString(buf, 0, count).Split('\n');
      // The text after the final newline is an empty or partial row, so the second-to-last piece
      // is the last complete row.
      if (tail.Length < 2) return null;
      string[] last = tail[tail.Length - 2].TrimEnd('\r').Split(',');
      DateTime when;
      // Data rows are split on plain commas, so a row whose field count differs from the header is
      // rejected.
      if (last.Length != ids.Length || !DateTime.TryParse(last[0], CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out when)) return null;
      double age = (DateTime.Now - when).TotalSeconds;
      // Rejects rows more than 4 s older or over 1 s newer than the local clock.
      if (age > 4 || age < -1) { note = "Log desatualizado. Use intervalo de 1 s."; return null; }
      int bestRank = 0;
      double? best = null;
      for (int i = 1; i < ids.Length; i++) {
        string id = ids[i].ToLowerInvariant();
        if (!(id.StartsWith("/intelcpu/") || id.StartsWith("/amdcpu/")) || !id.Contains("/temperature/")) continue;
        int rank = CpuThermal.Rank(names[i]);
        double t;
        // Values outside 0 to 140 and columns of rank 0 are skipped. A higher rank replaces the
        // current pick, and equal rank keeps the hotter value: ranks 2 at 55 and 2 at 61 give 61,
        // and a later rank 3 at 50 gives 50.
        if (rank == 0 || rank < bestRank || !double.TryParse(last[i], NumberStyles.Float, CultureInfo.InvariantCulture, out t) || t <= 0 || t >= 140) continue;
        if (rank == bestRank && best.HasValue && t <= best.Value) continue;
        best = t;
        bestRank = rank;
        note = "CSV local / " + names[i];
      }
      return best;
    }
  }
}
