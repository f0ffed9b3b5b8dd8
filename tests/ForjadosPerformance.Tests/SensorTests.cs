// CPU load window and the CPU temperature sources: Core Temp's shared block, sensor names, and a
// LibreHardwareMonitor CSV log.
using System;
using System.Globalization;
using System.IO;
using Xunit;

public class SensorTests
{
    [Fact]
    public void CpuWindowWeightsTheLastSecond() { CpuWindow.Check(); }

    /// <summary>
    /// Lays out a block with the core count at Counts, 1 after it, the floats at Temps and the flag
    /// at Flags, leaving the byte after the flag zero.
    /// </summary>
    static byte[] Block(byte flag, params float[] temps)
    {
        var b = new byte[CoreTempSource.Flags + 2];
        BitConverter.GetBytes((uint)temps.Length).CopyTo(b, CoreTempSource.Counts);
        BitConverter.GetBytes(1u).CopyTo(b, CoreTempSource.Counts + 4);
        for (int i = 0; i < temps.Length; i++) BitConverter.GetBytes(temps[i]).CopyTo(b, CoreTempSource.Temps + 4 * i);
        b[CoreTempSource.Flags] = flag;
        return b;
    }

    [Fact]
    public void CoreTempTakesTheHottestPlausibleCore()
    {
        // 150 is rejected as implausible, so the hottest remaining core, 70, wins. With flag 1 the
        // reading is in Fahrenheit: (176 − 32) × 5 / 9 = 80.
        Assert.Equal(70, CoreTempSource.Decode(Block(0, 60, 70, 150)));
        Assert.Equal(80, CoreTempSource.Decode(Block(1, 176)).Value, 6);
        // Flag 2, a non-zero byte after the flag, no plausible core (0 and 140), or a buffer too
        // short all yield null.
        Assert.Null(CoreTempSource.Decode(Block(2, 60)));
        var b = Block(0, 60); b[CoreTempSource.Flags + 1] = 1;
        Assert.Null(CoreTempSource.Decode(b));
        Assert.Null(CoreTempSource.Decode(Block(0, 0, 140)));
        Assert.Null(CoreTempSource.Decode(new byte[10]));
    }

    [Fact]
    public void RankPrefersThePackage()
    {
        // The leading space is tolerated; a package sensor ranks above Core Max, which ranks above
        // a single core, and non-CPU names rank 0.
        Assert.Equal(3, CpuThermal.Rank(" CPU Package"));
        Assert.Equal(2, CpuThermal.Rank("Core Max"));
        Assert.Equal(1, CpuThermal.Rank("P-Core #3"));
        Assert.Equal(0, CpuThermal.Rank("GPU Core"));
    }

    /// <summary>
    /// Writes a log with an ID row, a name row, an old row, a complete row stamped "when", and a
    /// truncated row at the same time.
    /// </summary>
    static string Log(DateTime when)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), file = Path.Combine(dir, "LibreHardwareMonitorLog-2025-01-01.csv");
        Directory.CreateDirectory(dir);
        string row = when.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        File.WriteAllText(file, ",\"/intelcpu/0/temperature/0\",\"/intelcpu/0/temperature/1\",\"/gpu-nvidia/0/temperature/0\",\"/intelcpu/0/temperature/2\"\r\n" +
            "\"Time\",\"Core #1\",\"CPU Package\",\"GPU Core\",\"Core #2\"\r\n" +
            "01/01/2025 10:00:00,40,45,50,41\r\n" + row + ",62,55,75,66\r\n" + row + ",6");
        return file;
    }

    [Fact]
    public void SensorLogReadsTheLastCompleteRow()
    {
        string note, file = Log(DateTime.Now);
        // The truncated last row is skipped, and the package column's 55 is chosen over the hotter
        // cores' 62 and 66.
        Assert.Equal(55, SensorLog.Read(file, out note));
        Assert.Equal("CSV local / CPU Package", note);
        Directory.Delete(Path.GetDirectoryName(file), true);

        // A complete row 10 seconds old counts as stale, giving null and a note asking for a 1 s
        // interval.
        file = Log(DateTime.Now.AddSeconds(-10));
        Assert.Null(SensorLog.Read(file, out note));
        Assert.Equal("Log desatualizado. Use intervalo de 1 s.", note);
        Directory.Delete(Path.GetDirectoryName(file), true);
    }
}
