/*
 * Reads per-frame values from a shared byte buffer: a 4-byte amount per frame at AmountsAt, and at
 * EventsAt an 8-byte entry per frame that holds 32-bit flags followed by signed byte values read
 * by index.
 */
namespace Demech2 {
public sealed class Reel {
    public int ByName;
    public int FrameCount;
    public int Kind;
    public byte[] Data;
    public int AmountsAt;
    public int EventsAt;
    public int Amount(int frame) {
        return global::System.BitConverter.ToInt32(Data, AmountsAt + frame * 4);
    }
    public uint EventFlags(int frame) {
        return global::System.BitConverter.ToUInt32(Data, EventsAt + frame * 8);
    }
    public sbyte EventValue(int frame, int i) {
        return (sbyte)Data[EventsAt + frame * 8 + 4 + i];
    }
}
}
