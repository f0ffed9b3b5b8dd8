// PresentMon CSV rows through Frames.Parse and the FPS that Frames.At makes of them. Frames is
// static: each test starts from Stop().
using System;
using System.Collections.Generic;
using Xunit;

public class FramesTests : IDisposable
{
    const string Header = "Application,ProcessID,SwapChainAddress,Runtime,msBetweenPresents";
    readonly List<double> sampled = new List<double>();

    /// <summary>
    /// Resets the shared static state, routes every sampled frame time into this test's list, and
    /// parses the header first so that each test's data rows have columns to map to.
    /// </summary>
    public FramesTests() { Frames.Stop(); Frames.Sample = sampled.AddRange; Frames.Parse(Header); }
    /// <summary>
    /// Clears the Sample hook so the static class stops adding to this instance's list once the
    /// test ends.
    /// </summary>
    public void Dispose() { Frames.Sample = null; Frames.Stop(); }

    [Fact]
    public void ReadsTheBusiestChainOfTheTarget()
    {
        // Only rows with ProcessID 42 count from here on, so the other.exe row with PID 7 is
        // ignored.
        Frames.expectedPid = 42;
        Frames.Parse("game.exe,42,0xA,DXGI,10");
        // The quoted name holds a comma and must stay one field; split naively, every later column
        // would shift.
        Frames.Parse("\"My, Game\",42,0xA,DXGI,10");
        // Chain 0xB gets one row while 0xA gets two accepted rows, so 0xA is read and this 50 ms
        // frame has no effect.
        Frames.Parse("game.exe,42,0xB,DXGI,50");
        Frames.Parse("other.exe,7,0xA,DXGI,5");
        // Negative and non-numeric frame times are both dropped, leaving two 10 ms frames on 0xA:
        // 1000 / 10 = 100 FPS.
        Frames.Parse("game.exe,42,0xA,DXGI,-1");
        Frames.Parse("game.exe,42,0xA,DXGI,x");
        Assert.Equal(100, Frames.At(5000));
        Assert.True(Frames.fresh);
        Assert.Equal(new[] { 10.0, 10.0 }, sampled);
    }

    [Fact]
    public void GoesStaleWithoutNewRows()
    {
        Frames.Parse("game.exe,1,0xA,DXGI,20");
        Assert.Equal(50, Frames.At(5000));
        // With no new rows, the reading 1000 ms later is still 50 but is no longer fresh, and 250
        // ms after that At returns null.
        Assert.Equal(50, Frames.At(6000));
        Assert.False(Frames.fresh);
        Assert.Null(Frames.At(6250));
    }

    [Fact]
    public void DropsRowsWithoutTheNeededColumns()
    {
        // This header has no SwapChainAddress, so the row below is dropped, nothing is sampled,
        // and Diagnostics counts zero recent rows.
        Frames.Parse("Application,ProcessID,Runtime,msBetweenPresents");
        Frames.Parse("game.exe,1,DXGI,20");
        Assert.Null(Frames.At(5000));
        Assert.Empty(sampled);
        Assert.Contains("recentes=0", Frames.Diagnostics);
    }
}
