/*
 * Reads a CD image so the game's files and music can be read from it. Open picks the path by
 * extension: an .iso is read directly, while a .cue is parsed by ReadCue into audio Track entries
 * and, for its first data track, a SectorStream that shows only the 2048 user bytes of each
 * sector. Either stream is handed to CDReader for the ISO 9660 files. AudioTrack looks up a parsed
 * track, and AudioClip reads its bytes into a Unity clip. Dispose closes the reader and the data
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DiscUtils.Iso9660;
using UnityEngine;

// A disc image: an .iso of 2048-byte sectors, or a .cue sheet naming the
// files of its tracks.  A cue's first data track (MODE1/2048, MODE1/2352 or
// MODE2/2352 raw sectors) holds the ISO 9660 files; its AUDIO tracks are
// raw CD audio, 16-bit little-endian stereo at 44100 Hz.
public sealed class DiscImage : IDisposable
{
    /// <summary>
    /// A raw sector carries the 2048 user bytes plus header and error-correction bytes.
    /// </summary>
    private const int RawSector = 2352;
    private const int UserSector = 2048;
    /// <summary>
    /// Cue times count frames, and each frame is one sector.
    /// </summary>
    private const int FramesPerSecond = 75;

    /// <summary>
    /// Where an audio track's bytes lie within its file.
    /// </summary>
    public sealed class Track
    {
        internal string File;
        internal long Offset;
        internal long Length;
    }

    public string ImagePath { get; private set; }
    internal CDReader Files { get; private set; }

    private readonly Dictionary<int, Track> m_audio = new Dictionary<int, Track>();
    private Stream m_data;

    /// <summary>Null when the file can't be read as an image.</summary>
    internal static DiscImage Open(string p_path)
    {
        var image = new DiscImage { ImagePath = p_path };
        try
        {
            if (p_path.EndsWith(".cue", StringComparison.OrdinalIgnoreCase))
                image.ReadCue();
            else
                image.m_data = System.IO.File.OpenRead(p_path);
            // A cue with no data track leaves m_data null, so Files stays null and the image
            // serves audio only.
            if (image.m_data != null)
                image.Files = new CDReader(image.m_data, true, true);
            return image;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
        {
            Debug.LogWarning("DiscImage: " + p_path + ": " + e.Message);
            // Closes whatever was opened before the failure.
            image.Dispose();
            return null;
        }
    }

    /// <summary>The audio track of that number, or null.</summary>
    public Track AudioTrack(int p_number)
    {
        return m_audio.TryGetValue(p_number, out Track track) ? track : null;
    }

    public static AudioClip AudioClip(Track p_track, string p_name)
    {
        // Rounding down to a multiple of 4 keeps whole stereo frames of two 16-bit samples. For
        // example, 10 bytes become 8, which is 4 samples and 2 frames.
        byte[] pcm = new byte[p_track.Length & ~3L];
        using (FileStream s = System.IO.File.OpenRead(p_track.File))
        {
            s.Seek(p_track.Offset, SeekOrigin.Begin);
            int done = 0;
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full or the file ends. Any bytes not read stay zero.
            for (int n; done < pcm.Length && (n = s.Read(pcm, done, pcm.Length - done)) > 0;)
                done += n;
        }
        float[] samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
        // The clip's length is counted per channel, which is half the interleaved sample count.
        UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create(p_name, samples.Length / 2, 2, 44100, false);
        clip.SetData(samples, 0);
        return clip;
    }

    public void Dispose()
    {
        Files?.Dispose();
        m_data?.Dispose();
    }

    // FILE "name" BINARY, TRACK nn MODE, INDEX nn mm:ss:ff; other lines are passed over.
    private void ReadCue()
    {
        var tracks = new List<(string File, int Number, string Mode, long Start)>();
        string folder = Path.GetDirectoryName(ImagePath);
        string file = null;
        int number = 0;
        string mode = null;
        long start = -1;
        foreach (string raw in System.IO.File.ReadAllLines(ImagePath))
        {
            string line = raw.Trim();
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            switch (words[0].ToUpperInvariant())
            {
                case "FILE":
                    int open = line.IndexOf('"'), close = line.LastIndexOf('"');
                    // A quoted name may contain spaces. Without quotes, the second word is the
                    // name.
                    string name = close > open ? line.Substring(open + 1, close - open - 1) : words[1];
                    file = GameFs.Resolve(Path.Combine(folder, name));
                    break;
                case "TRACK":
                    // Each TRACK line closes the track before it. A track is kept only if it had a
                    // mode and an INDEX 01.
                    if (mode != null && start >= 0)
                        tracks.Add((file, number, mode, start));
                    number = int.Parse(words[1], CultureInfo.InvariantCulture);
                    mode = words[2].ToUpperInvariant();
                    start = -1;
                    break;
                case "INDEX":
                    // Index 0 begins the pause before a track, index 1 the track itself.
                    if (words[1] == "01" || words[1] == "1")
                        start = Frames(words[2]);
                    break;
            }
        }
        // Closes the last track, which no later TRACK line ends.
        if (mode != null && start >= 0)
            tracks.Add((file, number, mode, start));

        for (int t = 0; t < tracks.Count; t++)
        {
            var track = tracks[t];
            int sector = track.Mode == "MODE1/2048" ? UserSector : RawSector;
            // With one sector per frame, INDEX 01 00:02:00 gives 150 frames, which is 150 * 2352 =
            // 352800 bytes into a raw file.
            long offset = track.Start * sector;
            // A track ends where the next one in the same file starts, or else at the end of the
            // file.
            long end = t + 1 < tracks.Count && tracks[t + 1].File == track.File
                ? tracks[t + 1].Start * sector
                : new FileInfo(track.File).Length;
            // Only the first data track becomes m_data. Raw sectors skip 16 bytes of sync and
            // header in MODE1, and 24 in MODE2, which adds a subheader.
            if (track.Mode == "AUDIO")
                m_audio[track.Number] = new Track { File = track.File, Offset = offset, Length = end - offset };
            else if (m_data == null)
                m_data = new SectorStream(System.IO.File.OpenRead(track.File), offset, end - offset, sector,
                    track.Mode == "MODE2/2352" ? 24 : track.Mode == "MODE1/2352" ? 16 : 0);
        }
    }

    private static long Frames(string p_time)
    {
        string[] mmssff = p_time.Split(':');
        // mm:ss:ff to frames: 01:02:03 gives (1 * 60 + 2) * 75 + 3 = 4653.
        return (long.Parse(mmssff[0], CultureInfo.InvariantCulture) * 60 + long.Parse(mmssff[1], CultureInfo.InvariantCulture)) * FramesPerSecond
            + long.Parse(mmssff[2], CultureInfo.InvariantCulture);
    }

    // The 2048 user bytes of each sector of a track, read as one stream.
    private sealed class SectorStream : Stream
    {
        private readonly Stream m_file;
        private readonly long m_start;
        private readonly int m_sector;
        private readonly int m_skip;
        private long m_position;

        public SectorStream(Stream p_file, long p_start, long p_length, int p_sector, int p_skip)
        {
            m_file = p_file;
            m_start = p_start;
            m_sector = p_sector;
            m_skip = p_skip;
            // Only whole sectors count. 5000 raw bytes hold 2 sectors, so the stream is 4096 bytes
            // long.
            Length = p_length / p_sector * UserSector;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length { get; }

        public override long Position
        {
            get => m_position;
            set => m_position = value;
        }

        public override int Read(byte[] p_buffer, int p_offset, int p_count)
        {
            int done = 0;
            while (done < p_count && m_position < Length)
            {
                // A position splits into a sector and an offset within its user bytes. Position
                // 2050 is sector 1, offset 2.
                long sector = m_position / UserSector;
                int within = (int)(m_position % UserSector);
                // Each read stops at the sector's end, the amount still asked for, or the stream's
                // end, whichever comes first.
                int count = (int)Math.Min(Math.Min(UserSector - within, p_count - done), Length - m_position);
                m_file.Seek(m_start + sector * m_sector + m_skip + within, SeekOrigin.Begin);
                int n = m_file.Read(p_buffer, p_offset + done, count);
                // A short underlying file ends the read early with what was copied.
                if (n <= 0)
                    break;
                done += n;
                m_position += n;
            }
            return done;
        }

        public override long Seek(long p_offset, SeekOrigin p_origin)
        {
            m_position = p_origin == SeekOrigin.Begin ? p_offset : p_origin == SeekOrigin.Current ? m_position + p_offset : Length + p_offset;
            return m_position;
        }

        public override void Flush() { }
        public override void SetLength(long p_value) => throw new NotSupportedException();
        public override void Write(byte[] p_buffer, int p_offset, int p_count) => throw new NotSupportedException();

        protected override void Dispose(bool p_disposing)
        {
            // The stream owns the file it was given.
            if (p_disposing)
                m_file.Dispose();
            base.Dispose(p_disposing);
        }
    }
}
