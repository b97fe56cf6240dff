using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// Builds a mission file of tagged nodes, INCL, BLKX, BLK and ENDB, NAVP, GPS,
// ORDR, CTNT and CPGN, behind a BWD, REV and DTBL header.

public sealed class MercsBwdWriter
{
    // Nodes are written to a fixed buffer.

    const int BufferSize = 64000;

    readonly byte[] buffer = new byte[BufferSize];
    int used;

    // Group number, counted up after each file that had GPS nodes.

    public static int Group;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void ResetStatics() { Group = 0; largest = 0; }

    // The largest node size seen across all of these files.

    static int largest;

    // The four letter tag with the first character lowest.

    public static int Tag(string tag) {
        // Tags shorter than four letters are padded with zero bytes, so "BLK" fills the last byte
        // with 0.
        byte[] b = new byte[4];
        Encoding.ASCII.GetBytes(tag).CopyTo(b, 0);
        // Little-endian platforms give the first letter in the lowest byte.
        return BitConverter.ToInt32(b, 0);
    }

    bool begun;

    public void Begin() {
        if (begun) Debug.LogWarning("MercsBwdWriter: Error - Existing BWDBegin or missing BWDEnd");
        begun = true;
        Array.Clear(buffer, 0, buffer.Length);
        used = 0;
        gpsWritten = false;
    }

    byte[] Node(int size) {
        // Only checks room; the node is written at used and counted by Advance.
        if (used + size > buffer.Length) throw new IOException("BWD node buffer full");
        return buffer;
    }

    void Advance(int size) { used += size; if (largest < size) largest = size; }

    void S32(int at, int value) { BitConverter.GetBytes(value).CopyTo(buffer, used + at); }
    void S16(int at, int value) { BitConverter.GetBytes((short)value).CopyTo(buffer, used + at); }

    void Str(int at, string text, int max) {
        // Copied without terminators.
        byte[] b = Encoding.ASCII.GetBytes(text ?? "");
        // Longer text is cut to max bytes; the zeroed buffer supplies the padding.
        Array.Copy(b, 0, buffer, used + at, Math.Min(b.Length, max));
    }

    // INCL.

    public void Include(string name, int kind) {
        // Eight header bytes, a two byte kind, the name and a zero, rounded down to 4: a 7 letter
        // name gives 20.
        int size = ((name.Length + 1 + 13) & ~3);
        Node(size);
        S32(0, Tag("INCL")); S32(4, size); S16(8, kind); Str(10, name, name.Length);
        Advance(size);
    }

    // BLKX.

    public void BlockTransform(int sx, int sy, int sz, int rx, int ry, int rz, int x, int y, int z) {
        Node(44);
        S32(0, Tag("BLKX")); S32(4, 44);
        S32(8, sx); S32(12, sy); S32(16, sz);
        // Rotations are whole numbers moved into 16.16 fixed point.
        S32(20, rx << 16); S32(24, ry << 16); S32(28, rz << 16);
        S32(32, x); S32(36, y); S32(40, z);
        Advance(44);
    }

    // BLK and ENDB must balance.

    int blocks;

    public void BlockBegin(int field0, int field1, int field2, int field3, int field4, int field5) {
        if (blocks != 0) Debug.LogWarning("MercsBwdWriter: Error - Existing BlockBegin or missing BlockEnd");
        blocks = 1;
        Node(32);
        S32(0, Tag("BLK")); S32(4, 32);
        S32(8, field0); S32(12, field1); S32(16, field2); S32(20, field3); S32(24, field4); S32(28, field5);
        Advance(32);
    }

    public void BlockEnd() {
        if (blocks == 0) Debug.LogWarning("MercsBwdWriter: Error - Missing BlockBegin");
        else blocks--;
        Node(8);
        S32(0, Tag("ENDB")); S32(4, 8);
        Advance(8);
    }

    // NAVP, the time in 16.16 fixed point.

    public void NavPoint(int x, int y, int z, double time, int team, int speed, int max,
        int mode, int priority, int extra, string name) {
        Node(80);
        S32(0, Tag("NAVP")); S32(4, 80);
        S32(8, x); S32(12, y); S32(16, z);
        // 1.5 becomes 98304.
        S32(20, (int)(time * 65536));
        S16(24, team); S16(26, speed); S16(28, max); S16(30, mode); S16(32, priority); S16(34, extra);
        Str(36, name, 21);
        Advance(80);
    }

    // GPS, one unit with its chassis, mek, callsign, pilot and skills. Skills
    // 0 and 4 outside 1 to 5 are written as 5.

    bool gpsWritten;

    public void Gps(bool playerSide, string callsign, string pilot, string chassis,
        bool group, string mek, int skill0, int skill1, int skill2, int skill3,
        int skill4, int skill5, int skill6) {
        // Only the first GPS node in a file is flagged as on the player side when playerSide is
        // false.
        bool none = !gpsWritten;
        gpsWritten = true;
        Node(100);
        S32(0, Tag("GPS")); S32(4, 100);
        S16(8, group ? -2 : -1);
        S16(10, -1);
        // Only the low byte of Group is stored, so it wraps after 255.
        buffer[used + 12] = (byte)Group;
        buffer[used + 13] = playerSide || none ? (byte)1 : (byte)0;
        buffer[used + 14] = playerSide ? (byte)0 : (byte)2;
        S16(16, (skill0 < 1 || skill0 > 5) ? 5 : skill0);
        S16(18, skill1); S16(20, skill2); S16(22, skill3);
        S16(24, (skill4 < 1 || skill4 > 5) ? 5 : skill4);
        S16(26, skill5); S16(28, skill6); S16(30, 0);
        S16(32, 6);
        S16(34, 4096);
        Str(36, chassis, 8);
        Str(45, mek, 8);
        Str(54, callsign, 21);
        Str(76, pilot, 21);
        Advance(100);
    }

    public void Orders(string text) { Text("ORDR", text); }
    public void Contents(string text) { Text("CTNT", text); }

    void Text(string tag, string text) {
        byte[] b = Encoding.ASCII.GetBytes(text);
        // Header, text and terminator rounded down to 4: 5 bytes give 16.
        int size = (b.Length + 1 + 11) & ~3;
        Node(size);
        S32(0, Tag(tag)); S32(4, size);
        Array.Copy(b, 0, buffer, used + 8, b.Length);
        Advance(size);
    }

    // MTBL, a star's mission table holding one mandatory, listed objective:
    // its action on the units, buildings and nav points target places.

    public void MissionTable(int star, int action, string target, string title) {
        // A 38 byte header and one 151 byte objective; no time limits, no sounds.
        Node(189);
        S32(0, Tag("MTBL")); S32(4, 189);
        S32(8, star); S32(12, -1); S16(16, -1); S16(27, -1);
        S32(38, action); S16(42, 'V'); S32(44, 1);
        // Its eight activation records unused.
        for (int i = 0; i < 8; i++) buffer[used + 48 + i * 4] = 255;
        S32(80, -1);
        buffer[used + 84] = 1; buffer[used + 85] = (byte)'M';
        S16(88, -1); S16(99, -1); S16(110, -1); Str(112, target, 8);
        Str(125, title, 63);
        Advance(189);
    }

    // CPGN, the campaign header with the scenario and faction, its size
    // counting the text that follows.

    public void Campaign(string scenario, string faction, int textLength) {
        Node(160);
        // The recorded size also covers the text written after this node; 10 characters give 172.
        S32(0, Tag("CPGN")); S32(4, (textLength + 163) & ~3);   // header, text and a zero terminator
        Str(20, scenario, 124);
        Str(144, faction ?? "", 16);
        // Only the 160 byte header is used here, so the text must follow as the next node.
        used += 160;
        if (largest < ((textLength + 163) & ~3)) largest = (textLength + 163) & ~3;
    }

    // The file length goes in at 4 and the largest node size at 8.

    public int End(string name) {
        if (!begun) Debug.LogWarning("MercsBwdWriter: Error - Missing BWDBegin");
        begun = false;
        try {
            using (MemoryStream file = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(file)) {
                // The header nodes are 12 and 28 bytes, so the recorded largest is at least 28.
                if (largest < 12) largest = 12;
                w.Write(Tag("BWD")); w.Write(0); w.Write(12);
                w.Write(Tag("REV")); w.Write(12);
                w.Write(Encoding.ASCII.GetBytes("1.22"));
                w.Write(Tag("DTBL")); w.Write(28); w.Write(new byte[20]);
                if (largest < 28) largest = 28;
                w.Write(buffer, 0, used);
                w.Flush();
                byte[] data = file.ToArray();
                // The length is only known once everything is written, so it is patched in
                // afterwards.
                BitConverter.GetBytes(data.Length).CopyTo(data, 4);
                BitConverter.GetBytes(largest).CopyTo(data, 8);
                File.WriteAllBytes(GameFiles.SimFile(name), data);
            }
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
            Debug.LogWarning("MercsBwdWriter: Error - Unable to create BWD file " + name + ": " + exception.Message);
            // Returns 1 on failure and 0 on success; Group is not counted up on failure.
            return 1;
        }
        if (gpsWritten) Group++;
        return 0;
    }
}
