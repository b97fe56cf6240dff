/*
 * Checks that GameFs reads paths that run through disc image files, using an ISO 9660 image built
 * in memory with DiscUtils' CDBuilder that holds KEATING\INTRO.SFL. The first test opens the image
 * directly; the second wraps the same image in raw sectors behind a cue sheet with a data track
 * and an audio track.
 */
using System;
using System.IO;
using System.Text;
using DiscUtils.Iso9660;
using Xunit;

namespace MekEngine.Tests
{
    [Collection("MWImporter")]
    public class MWImporterDiscTests
    {
        private static byte[] Iso()
        {
            var builder = new CDBuilder { VolumeIdentifier = "MW2" };
            builder.AddFile(@"KEATING\INTRO.SFL", Encoding.ASCII.GetBytes("briefing"));
            using var iso = new MemoryStream();
            builder.Build(iso);
            return iso.ToArray();
        }

        [Fact]
        public void FileInsideAnIsoImageIsReadThroughItsPath()
        {
            using var dir = new MWImporterPrj();
            var image = Path.Combine(dir.Folder, "mw2.iso");
            File.WriteAllBytes(image, Iso());

            // Lookups inside the image ignore case: "keating" and "intro.sfl" find the upper-case
            // entries.
            Assert.True(GameFs.DirectoryExists(image + "/keating"));
            Assert.Equal("briefing", Encoding.ASCII.GetString(GameFs.ReadAllBytes(image + "/KEATING/intro.sfl")));
            Assert.Single(GameFs.GetFiles(Path.Combine(image, "KEATING"), "*.SFL"));
        }

        [Fact]
        public void CueSheetWithRawSectorsServesItsDataAndAudioTracks()
        {
            using var dir = new MWImporterPrj();
            var iso = Iso();
            using (var bin = File.Create(Path.Combine(dir.Folder, "MW2.BIN")))
            {
                // MODE1/2352: 16 bytes of sync and header, 2048 of data, 288 of error codes.
                for (int at = 0; at < iso.Length; at += 2048)
                {
                    // Each 2048-byte data sector is padded to a 2352-byte raw sector with zeros in
                    // its header and error-code parts.
                    bin.Write(new byte[16]);
                    bin.Write(iso, at, 2048);
                    bin.Write(new byte[288]);
                }
                // Two silent raw sectors make up the audio track.
                bin.Write(new byte[2352 * 2]);
            }
            // The audio track starts at the first sector after the data. Sectors are turned into
            // minutes, seconds and frames at 75 frames a second (4,500 a minute): sector 200 gives
            // 00:02:50.
            int audioStart = iso.Length / 2048;
            File.WriteAllText(Path.Combine(dir.Folder, "mw2.cue"),
                "FILE \"MW2.BIN\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n" +
                $"  TRACK 02 AUDIO\n    INDEX 01 {audioStart / 4500:00}:{audioStart / 75 % 60:00}:{audioStart % 75:00}\n");
            var cue = Path.Combine(dir.Folder, "mw2.cue");

            Assert.Equal("briefing", GameFs.ReadAllText(cue + "/KEATING/INTRO.SFL"));
            Assert.NotNull(GameFs.ImageOf(cue + "/KEATING").AudioTrack(2));
            // Track 1 is the data track, so it has no audio.
            Assert.Null(GameFs.Mount(cue).AudioTrack(1));
        }
    }
}
