/*
 * Reads a mission file by walking its tree of sized chunks and storing what each tag holds in
 * fields and lists, then, through Read, loads the terrain file that the ZONE chunk names from the
 * mission's own folder. Walk recurses into every chunk whose tag ends in DEF and passes each other
 * chunk to Chunk, which reads values at fixed offsets for each tag. ReadMovies sets wrldOnly, so
 * only the music track and the two movie names get filled. The cell queries map a cell to a zone
 * through ZoneMap, then to a 16-bit terrain word whose low 12 bits are height, bit 12 an obstacle
 * and the top 3 bits the surface type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A mission file: nested <c>...DEF</c> containers of chunks.
/// WRLD keeps movies, palette, map and terrain names; ZMAP holds the 80x80 zone grid (255 = hole);
/// ZONE names the terrain file.</summary>
public sealed class I76Mission {
    public string Name, Palette, Sky, TerrainTexture, Map, Terrain, Notepad, Horizon;
    public int Hour = 12, ViewDistance = 600;
    public int MusicTrack = -1;
    public const int Surfaces = 8, SurfaceFields = 5;
    /// <summary>
    /// Eight surface types of five floats each, read in order from the WRLD chunk; Surface finds
    /// one at type * 5 + field.
    /// </summary>
    public readonly float[] SurfaceParams = new float[Surfaces * SurfaceFields];
    /// <summary>
    /// Row-major, zz * 80 + zx. Read fills it with 255 before walking, so zones that no ZMAP chunk
    /// sets stay holes.
    /// </summary>
    public readonly byte[] ZoneMap = new byte[ZoneMapSize * ZoneMapSize];
    public I76Script Script;            // the mission script - null when the file has no FSM
    public string IntroMovie, OutroMovie;
    /// <summary>The placed objects with their flags.</summary>
    public readonly List<(I76Part Part, int Flags)> Objects = new();
    public readonly List<(int Type, Vector3[] Pos, Vector3[] Dir)> Roads = new();
    private byte[] terrain;
    /// <summary>
    /// Set only by ReadMovies; it makes Chunk skip every tag but WRLD and stop reading WRLD after
    /// the outro movie.
    /// </summary>
    private bool wrldOnly;
    public const int ZoneSize = 128, ZoneMapSize = 80;
    public const float CellSize = 5f;
    public const float HeightScale = 0.1f;

    /// <summary>Just the WRLD chunk - music and movie names - without the rest of <see cref="Read"/>.</summary>
    public static I76Mission ReadMovies(string path) {
        // Only I/O and access failures are caught here, and they give null; Read has no such
        // catch, so for it they propagate.
        try {
            byte[] data = File.ReadAllBytes(path);
            var mission = new I76Mission { Name = Path.GetFileNameWithoutExtension(path), wrldOnly = true };
            mission.Walk(data, 0, data.Length);
            return mission;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            Debug.LogWarning($"{nameof(I76Mission)}: {path} could not be read: {e.Message}");
            return null;
        }
    }

    public static I76Mission Read(string path) {
        byte[] data = File.ReadAllBytes(path);
        var mission = new I76Mission { Name = Path.GetFileNameWithoutExtension(path) };
        for (int i = 0; i < mission.ZoneMap.Length; i++) mission.ZoneMap[i] = 255;  // empty = hole
        mission.Walk(data, 0, data.Length);
        // The name is resolved next to the mission file. Without a ZONE chunk or with a missing
        // file, terrain stays null, HasTerrain is false and every cell reads 0.
        string trn = mission.Terrain == null ? null
            : Path.Combine(Path.GetDirectoryName(path), mission.Terrain);
        if (trn != null && File.Exists(trn)) mission.terrain = File.ReadAllBytes(trn);
        return mission;
    }

    /// <summary>The chunks are children of <c>...DEF</c> containers.</summary>
    private void Walk(byte[] data, int start, int end) {
        int pos = start;
        // Each chunk is a 4-byte tag and a 32-bit size that counts its own 8-byte header, so a DEF
        // container's children run from pos + 8 to pos + size.
        while (pos + 8 <= end) {
            string tag = System.Text.Encoding.ASCII.GetString(data, pos, 4).TrimEnd('\0');
            int size = BitConverter.ToInt32(data, pos + 4);
            // A size under 8 would never move pos forward, and one past the parent's end would
            // overrun it; either stops this level of the walk.
            if (size < 8 || pos + size > end) return;
            // Trailing NUL padding is trimmed first, so a tag stored as "OBJ" plus a NUL matches
            // the "OBJ" case.
            if (tag.EndsWith("DEF")) Walk(data, pos + 8, pos + size);
            else Chunk(tag, data, pos, size);
            pos += size;
        }
    }

    private void Chunk(string tag, byte[] data, int at, int size) {
        if (wrldOnly && tag != "WRLD") return;
        switch (tag) {
            case "WRLD":
                // Offsets are from the chunk start: the payload begins at + 8 with the music
                // track, then 13-byte names at + 12 and + 25.
                if (at + 12 <= data.Length) MusicTrack = BitConverter.ToInt32(data, at + 8);
                IntroMovie = I76Catalog.Text(data, at + 12, 13);   // right after the music
                OutroMovie = I76Catalog.Text(data, at + 25, 13);
                if (wrldOnly) break;
                Palette = I76Catalog.Text(data, at + 38, 13);
                Notepad = I76Catalog.Text(data, at + 77, 13);
                Sky = I76Catalog.Text(data, at + 90, 13);
                TerrainTexture = I76Catalog.Text(data, at + 116, 13);
                Map = I76Catalog.Text(data, at + 129, 13);
                Horizon = I76Catalog.Text(data, at + 142, 13);
                if (at + 146 + 13 <= data.Length)
                    Hour = BitConverter.ToInt32(data, at + 142 + 13);   // after the horizon
                // Floats are read from at + 159 only while each one fits inside the chunk; a chunk
                // of size 179 gives five of them, since i + 1 <= 5, and the rest stay 0.
                for (int i = 0; i < SurfaceParams.Length && at + 146 + 13 + (i + 1) * 4 <= at + size; i++)
                    SurfaceParams[i] = BitConverter.ToSingle(data, at + 146 + 13 + i * 4);
                if (at + 310 + 13 <= data.Length)
                    ViewDistance = BitConverter.ToInt32(data, at + 306 + 13);
                break;
            case "ZMAP":
                // The zone grid starts one byte into the payload; up to 6400 bytes are copied,
                // fewer when the chunk is shorter.
                Array.Copy(data, at + 9, ZoneMap, 0, Math.Min(ZoneMap.Length, size - 9));
                break;
            case "ZONE":
                Terrain = I76Catalog.Text(data, at + 9, 13);
                break;
            case "OBJ":
                // Only chunks of exactly 108 bytes are taken: the part is read from the payload
                // and the flags from at + 100.
                if (size == 108)   // one placed object
                    Objects.Add((I76Part.Read(data, at + 8), BitConverter.ToInt32(data, at + 100)));
                break;
            case "FSM": Script = I76Script.Read(data, at + 8, size - 8); break;
            case "RSEG":
                int type = BitConverter.ToInt32(data, at + 8);
                int count = BitConverter.ToInt32(data, at + 12);
                // Each point takes 24 bytes, a position vector then a direction vector. For
                // example, size 100 allows at most (100 - 16) / 24 = 3 points.
                count = Math.Clamp(count, 0, Math.Max(0, (size - 16) / 24));   // no more points than the chunk holds
                var pos = new Vector3[count]; var dir = new Vector3[count];
                for (int i = 0; i < count && at + 16 + (i + 1) * 24 <= at + size; i++) {
                    pos[i] = I76Geo.Vec(data, at + 16 + i * 24);
                    dir[i] = I76Geo.Vec(data, at + 16 + i * 24 + 12);
                }
                Roads.Add((type, pos, dir));
                break;
        }
    }

    public bool HasTerrain => terrain != null;

    /// <summary>The zone at a grid position; -1 for a hole and for a position off the grid.</summary>
    public int ZoneAt(int zx, int zz) =>
        zx >= 0 && zz >= 0 && zx < ZoneMapSize && zz < ZoneMapSize
            && ZoneMap[zz * ZoneMapSize + zx] != 255 ? ZoneMap[zz * ZoneMapSize + zx] : -1;

    /// <summary>One 16-bit terrain cell: 128x128 cells per zone, 256 bytes a row.</summary>
    public int Cell(int zone, int ix, int iz) {
        // Each zone holds 128 rows of 256 bytes (32768 bytes), and masking with 127 wraps global
        // cell numbers into the zone. Zone 2, cell (130, 5): 65536 + 5 * 256 + 2 * 2 = 66820.
        int at = zone * 256 * 128 + (iz & 127) * 256 + (ix & 127) * 2;
        return terrain == null || at + 1 >= terrain.Length ? 0 : BitConverter.ToUInt16(terrain, at);
    }

    public int SurfaceAtCell(int cx, int cz) {
        // Integer division rounds cells -1 to -127 to zone column or row 0, which is why the
        // results below also need cx and cz to be at least 0.
        int zone = ZoneAt(cx / ZoneSize, cz / ZoneSize);
        // Holes, cells off the grid and negative cells all read as surface 5.
        return cx >= 0 && cz >= 0 && zone >= 0 ? Cell(zone, cx, cz) >> 13 & 7 : 5;
    }

    public bool ObstacleAtCell(int cx, int cz) {
        int zone = ZoneAt(cx / ZoneSize, cz / ZoneSize);
        return cx >= 0 && cz >= 0 && zone >= 0 && (Cell(zone, cx, cz) & 4096) != 0;
    }

    /// <summary>
    /// The type is masked into 0 to 7; the field is not range-checked here.
    /// </summary>
    public float Surface(int type, int field) => SurfaceParams[(type & 7) * SurfaceFields + field];

    public float HeightAtCell(int cx, int cz) {
        int zone = ZoneAt(cx / ZoneSize, cz / ZoneSize);
        // The low 12 bits scaled by 0.1 give heights from 0 to 409.5; a hole gives 0.
        return zone >= 0 ? (Cell(zone, cx, cz) & 4095) * HeightScale : 0f;
    }
}
