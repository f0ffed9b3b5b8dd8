/*
 * Frame statistics of one game session or benchmark window. Run files every frame time in a
 * log-spaced histogram (bins 0.1% wide, each with its exact sum), so the average, the 1% and 0.1%
 * lows and the percentiles cost the same after hours of play, and writes the journal row. Capture
 * adds the hardware samples of one 30 s benchmark window. Neither touches WPF.
 */
using System;
using System.Collections.Generic;
using System.Linq;

class Run
{
    const int Bins = 14000;
    readonly int[] hits = new int[Bins];
    readonly double[] sums = new double[Bins];
    public string title, plan;
    public DateTime start = DateTime.Now;
    public int frames, spikes;
    public double sum;
    /// <summary>
    /// Lowest and highest FPS reading, and the hottest GPU reading beside them, from Record.
    /// </summary>
    public double? min, max, heat;
    public int count { get { return frames; } }
    /// <summary>
    /// 1000 bins per e-fold from 0.01 ms: 10 ms falls in bin 6907, 100 ms in bin 9210.
    /// </summary>
    static int Bin(double ms) { return Math.Max(0, Math.Min(Bins - 1, (int)(Math.Log(ms * 100) * 1000))); }
    /// <summary>
    /// Frame times in ms; a frame over 50 ms counts as a spike.
    /// </summary>
    public void Add(List<double> ms)
    {
        foreach (double t in ms) { int b = Bin(t); hits[b]++; sums[b] += t; frames++; sum += t; if (t > 50) spikes++; }
    }
    public void Record(double? fps)
    {
        if (fps == null) return;
        min = Math.Min(min ?? fps.Value, fps.Value); max = Math.Max(max ?? fps.Value, fps.Value);
        if (Hardware.temp > (heat ?? 0)) heat = Hardware.temp;
    }
    public double? Avg { get { return sum > 0 ? frames * 1000.0 / sum : (double?)null; } }
    /// <summary>
    /// FPS of the mean of the slowest 1%: 999 frames of 10 ms and one of 100 ms give
    /// (100 + 9 × 10) / 10 = 19 ms, or 52.63 FPS.
    /// </summary>
    public double? Low { get { return frames == 0 ? null : Slowest(Math.Max(1, frames / 100)); } }
    /// <summary>
    /// The same over the slowest 1/n of the frames, null under n frames: Tail(1000) is the 0.1% low.
    /// </summary>
    public double? Tail(int n) { return frames < n ? null : Slowest(frames / n); }
    double? Slowest(int k)
    {
        double ms = 0; int left = k;
        for (int b = Bins - 1; b >= 0 && left > 0; b--)
        {
            // A partly taken bin gives its mean for each frame taken.
            int take = Math.Min(left, hits[b]); ms += take == hits[b] ? sums[b] : sums[b] * take / hits[b]; left -= take;
        }
        return 1000.0 * k / ms;
    }
    /// <summary>
    /// Frame time in ms that a share p of the frames does not exceed (.99 gives the 99th percentile).
    /// </summary>
    public double? Percentile(double p)
    {
        int seen = 0;
        for (int b = 0; b < Bins; b++) if (hits[b] > 0 && (seen += hits[b]) >= p * frames) return sums[b] / hits[b];
        return null;
    }
    /// <summary>
    /// Journal row matching App.header: date, game, duration, average, minimum, 1% low, maximum,
    /// GPU peak and plan, e.g. "…;119;88;88;151;…". ';' inside a name becomes ',' to keep 9 fields.
    /// </summary>
    public string Csv()
    {
        Func<double?, string> f = v => v == null ? "—" : v.Value.ToString("0");
        return string.Join(";", start.ToString("dd/MM/yyyy HH:mm"), (title ?? "").Replace(';', ','), (DateTime.Now - start).ToString(@"hh\:mm\:ss"),
            f(Avg), f(min), f(Low), f(max), f(heat), (plan ?? "").Replace(';', ','));
    }
}

class Capture
{
    public Run run = new Run();
    /// <summary>
    /// One entry per Read: CPU load always, GPU load, CPU and GPU temperature only when read.
    /// </summary>
    public List<double> cpu = new List<double>(), gpu = new List<double>(), cpuHeat = new List<double>(), gpuHeat = new List<double>();
    public void Read() { cpu.Add(Hardware.cpu); Put(gpu, Hardware.load); Put(cpuHeat, CpuThermal.Current()); Put(gpuHeat, Hardware.temp); }
    static void Put(List<double> to, double? v) { if (v != null) to.Add(v.Value); }
    static double? Mean(List<double> l) { return l.Count == 0 ? (double?)null : l.Average(); }
    /// <summary>
    /// In the order of App.benchLabels.
    /// </summary>
    public double?[] Values()
    {
        return new double?[] { run.Avg, run.min, run.max, run.Low, run.Tail(1000), Mean(cpu), Mean(gpu), Mean(cpuHeat), Mean(gpuHeat), run.spikes };
    }
}
