/*
 * Builds BWD files chunk by chunk, loads them through MWArchive.Instance from a one-type catalog,
 * and inspects the static BwdLoadState.Current. Each chunk starts with a 4-byte ASCII tag,
 * zero-padded, followed by its whole size as a 32-bit value at offset 4. Bwd puts a BWD header and
 * a REV chunk in front of the chunks, and LoadBwd resets the shared state before each load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MWImporter;
using MWImporter.BWD;
using Xunit;

namespace MekEngine.Tests
{
    [Collection("MWImporter")]
    public class MWImporterBwdTests
    {
        /// <summary>
        /// The tag is copied in first and the size written over bytes 4 to 7; fill then writes the
        /// chunk's fields from offset 8 onwards.
        /// </summary>
        private static byte[] Chunk(string tag, int size, Action<byte[]> fill = null)
        {
            var b = new byte[size];
            Encoding.ASCII.GetBytes(tag).CopyTo(b, 0);
            BitConverter.GetBytes(size).CopyTo(b, 4);
            fill?.Invoke(b);
            return b;
        }

        /// <summary>
        /// A 60-byte OBJ chunk: the object id as a 16-bit value at 8, and the 32-bit value 1 at 56.
        /// </summary>
        private static byte[] Obj(short id) => Chunk("OBJ", 60, b =>
        {
            BitConverter.GetBytes(id).CopyTo(b, 8);
            BitConverter.GetBytes(1).CopyTo(b, 56);
        });

        private static byte[] Bwd(params byte[][] chunks)
        {
            var data = new List<byte>(Chunk("BWD", 12));
            data.AddRange(Chunk("REV", 12));
            foreach (var c in chunks)
                data.AddRange(c);
            var bytes = data.ToArray();
            // The BWD header's size is rewritten as the whole file's length, so it encloses every
            // chunk: one 60-byte OBJ gives 12 + 12 + 60 = 84.
            BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 4);
            return bytes;
        }

        [Fact]
        public void NestedBlocksHoldTheirObjectsAndPaddedChunksAreStepped()
        {
            // BLKX carries 150 at offset 32, which the test expects to read as x 1.5 on the outer
            // block. The two BLK chunks nest, each closed by one ENDB. GP's 16-bit value 7 becomes
            // its ObjectId, and AFFL's value 1 becomes the Jade Falcon faction.
            var file = Bwd(
                Chunk("MUSI", 24, b => { BitConverter.GetBytes((short)3).CopyTo(b, 8); Encoding.ASCII.GetBytes("WAR").CopyTo(b, 10); }),
                Chunk("BLKX", 44, b => BitConverter.GetBytes(150).CopyTo(b, 32)),
                Chunk("BLK", 32),
                Obj(1),
                Chunk("BLK", 32),
                Obj(2),
                Chunk("ENDB", 8),
                Chunk("ENDB", 8),
                // four bytes more than GP reads
                Chunk("GP", 16, b => BitConverter.GetBytes((short)7).CopyTo(b, 8)),
                Chunk("AFFL", 12, b => BitConverter.GetBytes((short)1).CopyTo(b, 8)));
            using var dir = new MWImporterPrj();
            // The load state is static, so it is cleared before this load.
            BwdLoadState.Current.Reset();
            MWArchive.Instance.Open(dir.Write(0,
                ("POLY", 1, new[] { ("BOX.WTB", new byte[] { 0 }) }),
                ("BWD", 14, new[] { ("test.bwd", file) })));

            // The file is stored as "test.bwd" but loaded, and keyed in the container, under the
            // upper-case "TEST.BWD".
            var root = MWArchive.Instance.Load<MWBWDFile>("BWD/TEST.BWD").Tree.Root;

            var state = BwdLoadState.Current;
            // Blocks are kept in file order, so the first BLK is the outer block and the second
            // BLK the inner one; the container counts two of each, blocks and objects.
            BWDBlk outer = state.blocks[0], inner = state.blocks[1];
            Assert.Equal(1.5f, outer.Transform.Position.x);
            Assert.Equal(1, outer.objects[0].ObjectId);
            Assert.Equal(2, inner.objects[0].ObjectId);
            Assert.Same(outer, inner.Parent);
            Assert.Same(inner, inner.objects[0].Parent);
            Assert.Contains(outer, root.Children);
            var container = state.bwdContainer["TEST.BWD"];
            Assert.Equal(2, container.obj.Count);
            Assert.Equal(2, container.blk.Count);
            Assert.Equal(7, container.gp.ObjectId);
            Assert.Contains(container.gp, root.Children);
            Assert.Equal("WAR", container.musi.trackName);
            Assert.Equal(BWDStar.Star.Faction.Clan_Jade_Falcon, container.faction);
        }

        private static BwdLoadState LoadBwd(byte[] file)
        {
            using var dir = new MWImporterPrj();
            BwdLoadState.Current.Reset();
            MWArchive.Instance.Open(dir.Write(0,
                ("POLY", 1, new[] { ("BOX.WTB", new byte[] { 0 }) }),
                ("BWD", 14, new[] { ("test.bwd", file) })));
            MWArchive.Instance.Load<MWBWDFile>("BWD/TEST.BWD");
            return BwdLoadState.Current;
        }

        [Fact]
        public void SpinnerTimeIsReadWithAPointWhateverTheCulture()
        {
            // The time field "2.5" is the fourth number after the semicolon. The current culture
            // is switched to a comma decimal separator and a point group separator, so a
            // culture-bound parse would not give 2.5.
            var text = Encoding.ASCII.GetBytes("1;0,90,0,2.5");
            // The TSK chunk is sized to end exactly where its text ends.
            var file = Bwd(Chunk("BLK", 32), Obj(1), Chunk("TSK", 14 + text.Length, b => text.CopyTo(b, 14)), Chunk("ENDB", 8));
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                Assert.Equal(2.5f, LoadBwd(file).tasks[0].GetParam<float>("time"));
            }
            finally
            {
                // Put back whatever happens, so later tests parse in the culture they started
                // with.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ObjectiveKeepsOnlyItsFilledActivationRecords()
        {
            // A mission table with one objective: slot 0 asks for objective 0 completed ('C'), the
            // other slots hold the no-entry values 255 and 242.
            var file = Bwd(Chunk("MTBL", 189, b =>
            {
                // Records are 4 bytes apart from offset 48: slot 0 holds 'C', slots 1 to 3 hold
                // 255 and slots 4 to 7 hold 242.
                BitConverter.GetBytes(-1).CopyTo(b, 12);
                BitConverter.GetBytes((short)-1).CopyTo(b, 16);
                BitConverter.GetBytes((short)-1).CopyTo(b, 27);
                b[48] = (byte)'C';
                for (var i = 1; i < 8; i++)
                    b[48 + i * 4] = (byte)(i < 4 ? 255 : 242);
            }));

            // Exactly one record may survive, the one holding 'C'.
            var record = Assert.Single(LoadBwd(file).missionTables[0].Objectives[0].recordList);
            Assert.Equal((byte)'C', record.Result);
        }
    }
}
