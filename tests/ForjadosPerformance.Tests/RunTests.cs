// Frame statistics of a session (Run) and of a benchmark window (Capture), with the numbers the
// panel's own self-checks pin (TestStats, SelfCheck).
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RunTests
{
    /// <summary>
    /// Builds a list of n identical frame times in milliseconds.
    /// </summary>
    static List<double> Ms(double ms, int n) { return Enumerable.Repeat(ms, n).ToList(); }

    [Fact]
    public void LowsFollowTheSlowestFrames()
    {
        var run = new Run(); run.Add(Ms(10, 999));
        // With 999 frames the 1000-frame tail is null; adding the 1000th frame, the 100 ms one,
        // gives it a value of 1000 / 100 = 10.
        Assert.Null(run.Tail(1000));
        run.Add(new List<double> { 100 });
        // 1% low: mean of the 10 slowest frames, (100 + 9 × 10) / 10 = 19 ms; 0.1% low: the 100 ms one.
        Assert.Equal(1000.0 / 19, run.Low.Value, 9);
        Assert.Equal(10, run.Tail(1000));
        // The 100 ms frame is the only spike; the 50 ms frame in the run below is not counted as
        // one.
        Assert.Equal(1, run.spikes);
        Assert.Equal(10, run.Percentile(.99).Value, 9);

        // The 1% low of 100 frames is the single 50 ms frame, 20 FPS. The average is frames over
        // total time: 100 / (99 × 10 + 50 ms) × 1000 = 96.153846.
        var self = new Run(); self.Add(Ms(10, 99).Concat(new[] { 50.0 }).ToList());
        Assert.Equal(20, self.Low);
        Assert.Equal(96.153846, self.Avg.Value, 5);
        Assert.Equal(0, self.spikes);
        Assert.Null(new Run().Low);
        Assert.Null(new Run().Avg);
    }

    [Fact]
    public void CsvIsTheJournalRow()
    {
        // The semicolon in the title becomes a comma, so the field separator stays unambiguous.
        var run = new Run { title = "Jogo;X", plan = "Alto desempenho" };
        // Hardware.temp is static, so it is reset in the finally block to keep it from leaking
        // into other tests.
        Hardware.temp = 71.6;
        try
        {
            // Each value i adds i frames of 1000 / i ms and records i, so 36 values give 36
            // samples summing to 4289 frames. That is about 119 FPS on average, with 88 the
            // slowest value and 151 the highest, and 71.6 rounds to 72.
            foreach (int i in new[] { 95, 117, 129, 120, 100, 130, 88, 116, 125, 114, 120, 110, 90, 104, 97, 120, 123, 130, 111, 89, 93, 128, 138, 151, 121, 130, 96, 141, 135, 149, 136, 119, 126, 132, 128, 138 })
            { run.Add(Ms(1000.0 / i, i)); run.Record(i); }
            // A null reading is recorded as well; the numbers asserted below stay unchanged by it.
            run.Record(null);
        }
        finally { Hardware.temp = null; }
        string[] f = run.Csv().Split(';');
        Assert.Equal(9, f.Length);
        Assert.Equal("Jogo,X", f[1]);
        Assert.Contains(";119;88;88;151;72;Alto desempenho", run.Csv());
        Assert.Equal(4289, run.count);
        Assert.Equal("—", new Run().Csv().Split(';')[3]);
    }

    [Fact]
    public void CaptureValuesAverageTheSamples()
    {
        var run = new Run(); run.Add(Ms(10, 999)); run.Add(new List<double> { 100 });
        var c = new Capture { run = run };
        // Before any Read, the ten values already carry the run's average, low, tail (10) and
        // spike count (1), while the CPU and load slots are null.
        double?[] v = c.Values();
        Assert.Equal(10, v.Length);
        Assert.Equal(run.Avg, v[0]); Assert.Equal(run.Low, v[3]); Assert.Equal(10, v[4]); Assert.Equal(1, v[9]);
        Assert.Null(v[5]); Assert.Null(v[6]);

        // Read samples the static CPU and load figures: CPU averages (40 + 60) / 2 = 50, load
        // averages only the non-null 90, and the CPU is reset afterwards.
        Hardware.cpu = 40; Hardware.load = 90; c.Read();
        Hardware.cpu = 60; Hardware.load = null; c.Read();
        Hardware.cpu = 0;
        v = c.Values();
        Assert.Equal(2, c.cpu.Count);
        Assert.Equal(50, v[5]); Assert.Equal(90, v[6]); Assert.Null(v[8]);
    }
}
