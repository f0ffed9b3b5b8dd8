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
    /// RTSS shared memory V2: header words at 0 signature 'RTSS', 4 version, 20 OSD entry size,
    /// 24 OSD array offset, 28 OSD entry count, 32 OSD frame counter, 36 busy flag (2.14 on). An
    /// entry holds the owner name at 256 and the text at 512 (szOSDEx, 2.7 on). Entry 0 is RTSS's
    /// own: the first pass looks for the entry owned by Owner, the second claims a free one. null
    /// clears the owned entry, which frees it. Each change bumps the frame counter.
    /// </summary>
    public static bool Write(MemoryMappedViewAccessor view, string text) {
        uint version = view.ReadUInt32(4), size = view.ReadUInt32(20), start = view.ReadUInt32(24), count = view.ReadUInt32(28);
        if (view.ReadUInt32(0) != 0x52545353 || version < 0x20007 || size < 4608 || start + (long)size * count > view.Capacity) return false;
        bool locked = version >= 0x2000E;
        if (locked) { if ((view.ReadInt32(36) & 1) != 0) return false; view.Write(36, 1); }
        try {
            byte[] me = System.Text.Encoding.ASCII.GetBytes(Owner + "\0");
            long slot = -1;
            for (int pass = 0; pass < 2 && slot < 0; pass++)
                for (uint i = 1; i < count && slot < 0; i++) {
                    long at = start + (long)i * size, n = 0;
                    while (n < me.Length && view.ReadByte(at + 256 + n) == me[n]) n++;
                    if (n == me.Length || pass == 1 && text != null && view.ReadByte(at + 256) == 0) slot = at;
                }
            // Nothing owned to clear counts as cleared; no free entry refuses the text.
            if (slot < 0) return text == null;
            if (text == null) view.WriteArray(slot, new byte[size], 0, (int)size);
            else {
                byte[] b = System.Text.Encoding.Default.GetBytes(text);
                view.WriteArray(slot + 256, me, 0, me.Length);
                view.WriteArray(slot + 512, b, 0, Math.Min(b.Length, 4095)); view.Write(slot + 512 + Math.Min(b.Length, 4095), (byte)0);
            }
            view.Write(32, view.ReadUInt32(32) + 1);
            return true;
        } finally { if (locked) view.Write(36, 0); }
    }
    /// <summary>
    /// Throws unless Write refuses while the word at 36 is 1 or the word at 28 is 99. Write must
    /// also put text at byte 512 of slot 256*37, clear it on null, leave byte 5120 unchanged and
    /// count each of its three writes in the frame word at 32.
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
