/*
 * Tests catalog reading and typed loading on catalogs that MWImporterPrj writes into a temporary
 * folder. They cover resource lookup by id and by name, the rejection of short or foreign headers
 * and unknown ids, palette decoding, raw sample sound and WAVE sound.
 */
using System;
using System.IO;
using System.Linq;
using MWImporter;
using UnityEngine;
using Xunit;

namespace MekEngine.Tests
{
    [Collection("MWImporter")]
    public class MWImporterArchiveTests
    {
        [Fact]
        public void ResourcesOfTwoTypesAreReadByIdAndByName()
        {
            using var dir = new MWImporterPrj();
            var path = dir.Write(0,
                ("POLY", 1, new[] { ("ONE.WTB", new byte[] { 1, 2 }), ("TWO.WTB", new byte[] { 3 }) }),
                ("BWD", 14, new[] { ("TIMBRWLF.BWD", new byte[] { 9, 8, 7 }) }));

            var prj = PrjFile.Open(path);

            // Ids count from 1 within a type, so POLY id 2 is TWO.WTB. Name lookup takes the table
            // number, not the tag. It matches "two" and "TIMBRWLF" without case or extension, and
            // it gives -1 when no name matches.
            Assert.Equal(new byte[] { 3 }, prj.ReadPrjResource("POLY", 2));
            Assert.Equal("TIMBRWLF.BWD", prj.GetResourceName("BWD", 1));
            Assert.Equal(2, prj.FindResourceIdByName(1, "two"));
            Assert.Equal(1, prj.FindResourceIdByName(14, "TIMBRWLF.BWD"));
            Assert.Equal(-1, prj.FindResourceIdByName(14, "NONE"));
            Assert.Equal(new byte[] { 9, 8, 7 }, prj.ReadPrjResource("BWD", prj.FindResourceIdByName(14, "TIMBRWLF")));
        }

        [Fact]
        public void ShortOrForeignCatalogsAndUnknownIdsFail()
        {
            using var dir = new MWImporterPrj();
            var path = Path.Combine(dir.Folder, "SHORT.PRJ");
            // Six bytes, shorter than the 16-byte header, even though they begin with the PRJ tag;
            // the next file is a full 16 bytes but all zero. Both must throw.
            File.WriteAllBytes(path, new byte[] { (byte)'P', (byte)'R', (byte)'J', 0, 0, 0 });
            Assert.Throws<MWArchiveLoadException>(() => PrjFile.Open(path));
            File.WriteAllBytes(path, new byte[16]);
            Assert.Throws<MWArchiveLoadException>(() => PrjFile.Open(path));

            var archive = new MWArchive();
            archive.Open(dir.Write(0, ("SNDS", 11, new[] { ("BEEP.SFL", new byte[] { 128 }) })));
            // The catalog holds a single SNDS entry, so id 2 must throw.
            Assert.Throws<MWArchiveLoadException>(() => archive.Load<MWSFLFile>("SNDS", 2));
        }

        [Fact]
        public void PaletteKeepsTheLowSixBitsOfEachComponent()
        {
            using var dir = new MWImporterPrj();
            // 768 bytes are 256 RGB triples. Entry 1 is 63, 0xFF and 0x55: their low six bits are
            // 63, 63 and 21, and each is divided by 63, giving 1, 1 and 21/63.
            var rgb = new byte[768];
            rgb[3] = 63; rgb[4] = 0xFF; rgb[5] = 0x40 | 21;
            var archive = new MWArchive();
            archive.Open(dir.Write(0, ("PAL", 7, new[] { ("DAY.COL", rgb) })));

            var colors = archive.Load<MWColFile>("PAL/DAY.COL").colors;

            Assert.Equal(new Color(0, 0, 0), colors[0]);
            Assert.Equal(new Color(1, 1, 21 / 63f), colors[1]);
        }

        [Fact]
        public void SoundOfBareSamplesBecomesAClip()
        {
            using var dir = new MWImporterPrj();
            var archive = new MWArchive();
            archive.Open(dir.Write(0, ("SNDS", 11, new[] { ("BEEP.SFL", new byte[] { 128, 255, 0, 192 }) })));

            var clip = archive.Load<MWSFLFile>("SNDS", 1).audioClip;

            // Samples are unsigned bytes centred on 128 and scaled by 1/128: 128 gives 0, 255
            // gives 127/128, 0 gives -1 and 192 gives 0.5.
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            Assert.Equal(MWSFLFile.SampleRate, clip.frequency);
            Assert.Equal(new[] { 0f, 127 / 128f, -1f, 0.5f }, samples);
        }
        [Fact]
        public void WaveSoundKeepsItsRateAndChannels()
        {
            // A minimal PCM WAVE: 2 channels at 22050 Hz, 16 bits, and a 4-byte data chunk that
            // holds one stereo frame. The RIFF size, byte rate and block align are left zero.
            var wav = new byte[48];
            System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0);
            System.Text.Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8);
            BitConverter.GetBytes(16).CopyTo(wav, 16);
            BitConverter.GetBytes((short)1).CopyTo(wav, 20);
            BitConverter.GetBytes((short)2).CopyTo(wav, 22);
            BitConverter.GetBytes(22050).CopyTo(wav, 24);
            BitConverter.GetBytes((short)16).CopyTo(wav, 34);
            System.Text.Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
            BitConverter.GetBytes(4).CopyTo(wav, 40);
            BitConverter.GetBytes((short)16384).CopyTo(wav, 44);
            BitConverter.GetBytes((short)-32768).CopyTo(wav, 46);

            var clip = MWSFLFile.ClipFromSampleData(wav, "WAVE");

            // GetData fills interleaved channels, so the buffer needs samples times channels
            // slots; 16384 reads as 0.5 and -32768 as -1.
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            Assert.Equal((2, 22050), (clip.channels, clip.frequency));
            Assert.Equal(new[] { 0.5f, -1f }, samples);
        }
    }
}
