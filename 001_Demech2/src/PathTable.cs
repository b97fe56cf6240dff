/*
 * Parses path records from a byte buffer into a shared list of named paths and finds them by name.
 * Each record has a 72-byte header that holds a zero-terminated name from offset 8. The header is
 * followed by 28-byte points of seven 32-bit integers.
 */
using System;
using System.Collections.Generic;

namespace Demech2 {
public static class PathTable {
    public static readonly List<Path> g_paths = new List<Path>();

    public sealed class Path {
        public string Name;
        public Point[] Points;

        public int Count {
            get { return Points.Length; }
        }
    }

    public struct Point {
        public int X;
        public int Y;
        public int Z;
        public int Pitch;
        public int Heading;
        public int Roll;
        public int Duration;
    }

    public static void Reset() {
        g_paths.Clear();
    }

    public static bool LoadPathTable(byte[] p_data, int p_offset, int p_size) {
        // Example: size 128 gives (128 - 72) / 28 = 2 points; sizes below 44 give a negative
        // count, which is clamped to zero points below.
        int count = (p_size - 72) / 28;
        // At most 64 paths are kept, and a record with more than 64 points is rejected.
        if (g_paths.Count >= 64 || count > 64) {
            return false;
        }
        Path path = new Path {
            Name = Libc.CString(p_data, p_offset + 8, p_offset + p_size),
            Points = new Point[Math.Max(count, 0)]
        };
        for (int i = 0; i < path.Points.Length; i++) {
            int at = p_offset + 72 + i * 28;
            // BitConverter reads in the machine's byte order.
            path.Points[i] = new Point {
                X = BitConverter.ToInt32(p_data, at),
                Y = BitConverter.ToInt32(p_data, at + 4),
                Z = BitConverter.ToInt32(p_data, at + 8),
                Pitch = BitConverter.ToInt32(p_data, at + 12),
                Heading = BitConverter.ToInt32(p_data, at + 16),
                Roll = BitConverter.ToInt32(p_data, at + 20),
                Duration = BitConverter.ToInt32(p_data, at + 24)
            };
        }
        g_paths.Add(path);
        return true;
    }

    public static Path Find(string p_name, int p_count) {
        // Only the first p_count paths are searched; names compare without regard to case, and the
        // first match wins.
        for (int i = 0; i < p_count && i < g_paths.Count; i++) {
            if (string.Equals(g_paths[i].Name, p_name, StringComparison.OrdinalIgnoreCase)) {
                return g_paths[i];
            }
        }
        return null;
    }
}
}
