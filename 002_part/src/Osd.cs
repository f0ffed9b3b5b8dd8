/*
 * Sends text to an existing shared-memory block named RTSSSharedMemoryV2 and returns false when
 * the block is absent or inaccessible. Verify tests Write against a private block given fixed
 * header values.
 */
using System.IO.MemoryMappedFiles;
using System;

static partial class Osd {
    const string Owner = "PelleTec";
    public static bool Send(string text) {
        try {
            using (var map = MemoryMappedFile.OpenExisting("RTSSSharedMemoryV2", MemoryMappedFileRights.ReadWrite))
            using (var view = map.CreateViewAccessor()) return Write(view, text);
        } catch (System.IO.IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Throws unless Write refuses while the word at 36 is 1 or the word at 28 is 99. Write must
    /// also put text at byte 512 of slot 256*37, clear it on null, and leave byte 5120 and the word
    /// at 32 unchanged.
    /// </summary>
    public static void Verify() {
        using (var map = MemoryMappedFile.CreateNew(null, 16384))
        using (var v = map.CreateViewAccessor()) {
            v.Write(0, 1381258067); v.Write(4, 131086); v.Write(20, 4608);
            v.Write(24, 256); v.Write(28, 3); v.Write(5120, (byte)'A'); v.Write(36, 1);
            if (Write(v, "bad")) throw new Exception("OSD ocupado");
            v.Write(36, 0);
            var slot = 256 * 37;
            if (!Write(v, "60 FPS") || v.ReadByte(slot + 512) != '6' || !Write(v, "30 FPS") || v.ReadByte(slot + 512) != '3' ||
                !Write(v, null) || v.ReadByte(slot + 256) != 0 || v.ReadByte(slot + 512) != 0 || v.ReadByte(5120) != 'A' || v.ReadInt32(32) != 3)
                throw new Exception("OSD");
            v.Write(28, 99);
            if (Write(v, "bad")) throw new Exception("Limites OSD");
        }
    }
}
