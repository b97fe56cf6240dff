using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The bytes a match's machines exchange: each message is its kind (PeerMsg) then its fields,
/// little-endian, and goes on the wire behind a 32-bit length.
/// </summary>
public static class NetProtocol
{
    public enum PeerMsg : byte
    {
        // The lobby's own.
        Hello = 1,          // joiner: its slot
        Slots,              // host: the lobby's slots
        Start,              // host: code, team mode, regenerate, the match's slots, the map's name and size
        MapPart,            // host: the next piece of the map file
        // The match's, handed on to the driver.
        Loaded = 16,        // joiner: its world is built
        Go,                 // host: everyone is in, run
        Input,              // joiner: step, its pilot input
        Bundle,             // host: one step's bundle
        Left,               // (raised by the host itself) a slot's machine went away
        Success,            // the player whose star won
        Respawn,            // host: step, slot mask; joiner: a request for its own slot
        SoccerBall,
        SoccerEvent,
        End,                // host: the match is over: the step it ended at, the winner
    }

    /// <summary>The first kind the lobby hands on to the match.</summary>
    public const PeerMsg FirstMatchMsg = PeerMsg.Loaded;

    /// <summary>A match's two teams, 0 and 1.</summary>
    public static readonly string[] TeamNames = { "Wolf", "Jade Falcon" };

    /// <summary>A team number as the match knows it: 1, or 0 for anything else.</summary>
    public static int CheckTeam(int p_team) => p_team == 1 ? 1 : 0;

    public sealed class Writer
    {
        private readonly List<byte> bytes = new List<byte>();

        public Writer()
        {
        }

        public Writer(PeerMsg p_msg)
        {
            U8((int)p_msg);
        }

        public Writer U8(int p_value)
        {
            bytes.Add((byte)p_value);
            return this;
        }

        public Writer U16(int p_value) => U8(p_value).U8(p_value >> 8);

        public Writer U32(uint p_value) => U16((int)(p_value & 0xFFFF)).U16((int)(p_value >> 16));

        public Writer U64(ulong p_value) => U32((uint)p_value).U32((uint)(p_value >> 32));

        public Writer F32(float p_value) => U32(BitConverter.SingleToUInt32Bits(p_value));

        /// <summary>A byte count, then the bytes; null goes as none.</summary>
        public Writer Bytes(byte[] p_value)
        {
            U32((uint)(p_value?.Length ?? 0));
            if (p_value != null)
                bytes.AddRange(p_value);
            return this;
        }

        public Writer Str(string p_value) => Bytes(Encoding.UTF8.GetBytes(p_value ?? ""));

        public byte[] ToArray() => bytes.ToArray();
    }

    /// <summary>Reads a message's fields in order. Reading past the end gives zeros and clears Ok.</summary>
    public sealed class Reader
    {
        private readonly byte[] data;
        private readonly int end;
        private int at;

        public Reader(byte[] p_data, int p_offset, int p_length)
        {
            data = p_data;
            at = p_offset;
            end = p_offset + p_length;
        }

        /// <summary>Nothing was read past the end.</summary>
        public bool Ok { get; private set; } = true;

        private bool Has(int p_count)
        {
            if (Ok && at + p_count <= end && p_count >= 0)
                return true;
            Ok = false;
            return false;
        }

        public int U8() => Has(1) ? data[at++] : 0;

        public int U16() => U8() | U8() << 8;

        public uint U32() => (uint)U16() | (uint)U16() << 16;

        public ulong U64() => U32() | (ulong)U32() << 32;

        public float F32() => BitConverter.UInt32BitsToSingle(U32());

        public byte[] Bytes()
        {
            int count = (int)U32();
            if (!Has(count))
                return Array.Empty<byte>();
            byte[] result = new byte[count];
            Array.Copy(data, at, result, 0, count);
            at += count;
            return result;
        }

        public string Str() => Encoding.UTF8.GetString(Bytes());
    }
}
