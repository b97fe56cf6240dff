/*
 * Reads a CD's audio tracks through Windows device control calls and writes each one as a WAV
 * file. AudioTracks opens the drive, reads the table of contents and turns each pair of
 * consecutive descriptors into a start sector and a length, skipping data tracks. Rip opens the
 * drive again and writes a WAV header sized from the track's length. It then copies raw sectors
 * into the file in fixed-size chunks, adding to a shared byte count as it goes, and deletes the
 * file on any exit that does not complete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Ripping a drive's CD audio tracks (IOCTL_CDROM_READ_TOC + RAW_READ) to WAV files.
/// </summary>
public static class CdAudio
{
    /// <summary>
    /// Bytes is the track's size as raw audio; for example, 100 sectors give 235200 bytes.
    /// </summary>
    public sealed class Track
    {
        public int number;
        public long lba, sectors;
        public long Bytes => sectors * SectorBytes;
    }

    /// <summary>
    /// One raw audio sector holds 588 stereo 16-bit frames, which is 1/75 s at 44100 Hz.
    /// </summary>
    public const int SectorBytes = 2352;
    const uint GenericRead = 0x80000000, ShareReadWrite = 3, OpenExisting = 3, IoctlReadToc = 0x00024000, IoctlRawRead = 0x0002403E;
    /// <summary>
    /// Each read fetches 26 sectors, so the data buffer is 61152 bytes.
    /// </summary>
    const int CddaMode = 2, SectorsPerRead = 26;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code,
        byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    /// <summary>Device path accepting both "D" and "D:\".</summary>
    static string Device(string driveRoot) => @"\\.\" + driveRoot.TrimEnd('\\', '/');

    /// <summary>
    /// Throws IOException when the handle is invalid. AudioTracks catches that exception and Rip
    /// lets it propagate.
    /// </summary>
    static SafeFileHandle Open(string driveRoot)
    {
        SafeFileHandle handle = CreateFile(Device(driveRoot), GenericRead, ShareReadWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            throw new IOException($"Can't open {Device(driveRoot)} (error {Marshal.GetLastWin32Error()}).");
        }

        return handle;
    }

    /// <summary>The disc's audio tracks, or none if the drive won't say (not a drive, no disc, no permission).</summary>
    public static List<Track> AudioTracks(string driveRoot)
    {
        var tracks = new List<Track>();
        try
        {
            using SafeFileHandle handle = Open(driveRoot);
            // Room for the 4-byte header followed by 100 descriptors of 8 bytes each.
            var toc = new byte[4 + 8 * 100];
            if (!DeviceIoControl(handle, IoctlReadToc, null, 0, toc, toc.Length, out _, IntPtr.Zero))
            {
                return tracks;
            }

            // For example, first 1 and last 3 give a count of 4 descriptors, and the loop walks
            // descriptors 0 to 2; the last of these is paired with descriptor 3, the leadout.
            int first = toc[2], last = toc[3], count = last - first + 2; // descriptors for the leadout too
            // The bound ensures the following descriptor, which supplies the end address, lies
            // inside the buffer.
            for (int i = 0; i < count - 1 && 4 + (i + 1) * 8 + 8 <= toc.Length; i++)
            {
                int at = 4 + i * 8, control = toc[at + 1];
                if ((control & 4) != 0) // data
                {
                    continue;
                }

                // Lba converts the MSF address to a sector number: minute 0, second 2, frame 0
                // gives (0×60+2)×75+0−150 = 0. The next descriptor's start marks this track's end.
                long lba = Lba(toc, at), next = Lba(toc, at + 8);
                if (next > lba)
                {
                    tracks.Add(new Track { number = toc[at + 2], lba = lba, sectors = next - lba });
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or DllNotFoundException or EntryPointNotFoundException)
        {
            // not CD audio: a network drive, non-Windows, a blank disc
        }

        return tracks;
    }

    /// <summary>A TOC descriptor's LBA from its MSF address, less the 150-sector offset.</summary>
    static long Lba(byte[] toc, int at) => ((toc[at + 5] * 60L) + toc[at + 6]) * 75 + toc[at + 7] - 150;

    /// <summary>Ripping one track as a 16-bit PCM WAV (2352-byte sectors, 176400 bytes/s); a cancelled or failed rip leaves no file behind.</summary>
    public static void Rip(string driveRoot, Track track, string wavPath, DiscInstaller.Counter copied, Func<bool> cancel)
    {
        using SafeFileHandle handle = Open(driveRoot);
        bool done = false;
        try
        {
            using (var stream = new FileStream(wavPath, FileMode.Create, FileAccess.Write))
            {
                WriteWavHeader(stream, track.Bytes);
                // The offset is given in 2048-byte units, so starting sector 1000 plus chunk
                // offset 26 is written as 1026×2048 = 2101248.
                var read = new byte[16];                                  // RAW_READ_INFO: disk offset, sector count, track mode
                var data = new byte[SectorsPerRead * SectorBytes];
                for (long sector = 0; sector < track.sectors; sector += SectorsPerRead)
                {
                    // Returning here leaves done false, so the finally block deletes the partial
                    // file.
                    if (cancel())
                    {
                        return;
                    }

                    // The last chunk is shorter: a track of 100 sectors is read as chunks of 26,
                    // 26, 26 and 22.
                    int n = (int)Math.Min(SectorsPerRead, track.sectors - sector);
                    BitConverter.GetBytes((track.lba + sector) * 2048L).CopyTo(read, 0);
                    BitConverter.GetBytes(n).CopyTo(read, 8);
                    BitConverter.GetBytes(CddaMode).CopyTo(read, 12);
                    int bytes = n * SectorBytes;
                    // one retry before giving up
                    if (!DeviceIoControl(handle, IoctlRawRead, read, read.Length, data, bytes, out _, IntPtr.Zero)
                        && !DeviceIoControl(handle, IoctlRawRead, read, read.Length, data, bytes, out _, IntPtr.Zero))
                    {
                        throw new IOException($"Can't read track {track.number} at sector {track.lba + sector} (error {Marshal.GetLastWin32Error()}).");
                    }

                    stream.Write(data, 0, bytes);
                    // The count is added atomically, since copied is shared outside this call.
                    Interlocked.Add(ref copied.bytes, bytes);
                }
            }

            // Reached only after the stream is closed with every sector written; a cancel or an
            // exception skips it.
            done = true;
        }
        finally
        {
            if (!done)
            {
                // The handle is still open at this point because it is disposed after this block.
                try { File.Delete(wavPath); } catch (IOException) { }
            }
        }
    }

    static void WriteWavHeader(Stream stream, long dataBytes)
    {
        // leaveOpen lets disposing the writer flush the header while leaving the FileStream open
        // for the sample data.
        using var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        // Writes the canonical 44-byte header, whose RIFF size counts 36 header bytes plus the
        // data.
        w.Write("RIFF".ToCharArray()); w.Write((uint)(36 + dataBytes));
        w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)2);
        // The format is PCM, stereo, 44100 Hz and 16 bits, so the byte rate is 44100×2×2 = 176400
        // and each block is 4 bytes.
        w.Write(44100); w.Write(176400); w.Write((short)4); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write((uint)dataBytes);
    }
}
