// The RTSS shared-memory writer on a file-backed view laid out as Osd.Verify lays it out: three
// OSD entries of 4608 bytes from offset 256, entry 1 owned by "A", so entry 2 (256 × 37) is free.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Xunit;

public class OsdTests : IDisposable
{
    const int Slot = 256 * 37;
    readonly string path = Path.GetTempFileName();
    readonly MemoryMappedFile map;
    readonly MemoryMappedViewAccessor v;

    public OsdTests()
    {
        File.WriteAllBytes(path, new byte[16384]);
        map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 16384);
        v = map.CreateViewAccessor();
        v.Write(0, 1381258067); v.Write(4, 131086); v.Write(20, 4608); v.Write(24, 256); v.Write(28, 3); v.Write(5120, (byte)'A');
    }
    public void Dispose() { v.Dispose(); map.Dispose(); File.Delete(path); }

    string At(long at) { var b = new byte[16]; v.ReadArray(at, b, 0, 16); return System.Text.Encoding.ASCII.GetString(b).Split('\0')[0]; }

    [Fact]
    public void WritesClaimsAndReleasesTheFreeEntry()
    {
        Assert.True(Osd.Write(v, "60 FPS"));
        Assert.True(Osd.Write(v, "30 FPS"));
        Assert.Equal("30 FPS", At(Slot + 512));
        Assert.Equal("PelleTec", At(Slot + 256));
        Assert.True(Osd.Write(v, null));
        Assert.Equal(0, v.ReadByte(Slot + 256)); Assert.Equal(0, v.ReadByte(Slot + 512));
        Assert.Equal((byte)'A', v.ReadByte(5120));
        Assert.Equal(3, v.ReadInt32(32));
        Assert.Equal(0, v.ReadInt32(36));
    }

    [Fact]
    public void RefusesWhileBusyOrOutsideTheView()
    {
        v.Write(36, 1);
        Assert.False(Osd.Write(v, "x"));
        v.Write(36, 0); v.Write(28, 99);
        Assert.False(Osd.Write(v, "x"));
        v.Write(28, 3); v.Write(0, 0);
        Assert.False(Osd.Write(v, "x"));
        Assert.Equal(0, v.ReadByte(Slot + 512));
    }

    [Fact]
    public void KeepsItsOwnEntryAndNeedsAFreeOne()
    {
        // Entry 1 free and entry 2 already ours: the text goes to entry 2.
        v.Write(5120, (byte)0); v.WriteArray(Slot + 256, System.Text.Encoding.ASCII.GetBytes("PelleTec"), 0, 8);
        Assert.True(Osd.Write(v, "ok"));
        Assert.Equal("ok", At(Slot + 512)); Assert.Equal(0, v.ReadByte(5120 + 256));
        // Every entry taken by others: no text, and nothing of ours to release.
        v.Write(5120, (byte)'A'); v.Write(Slot + 256, (byte)'B');
        Assert.False(Osd.Write(v, "x"));
        Assert.True(Osd.Write(v, null));
        Assert.Equal((byte)'B', v.ReadByte(Slot + 256));
    }
}
