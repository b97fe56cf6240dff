/*
 * Reads a PALG chunk: twenty 16-bit palette ids, one for each PaletteID from DAY_STANDARD to
 * ALTERNATE. Each id is loaded from the archive's PAL listing into a lookup keyed by PaletteID.
 * The chunk is stored as its file's palette group in the per-file container and is not added to
 * its parent's children.
 */
using System.Collections.Generic;
using System.IO;

namespace MWImporter.BWD
{
    public class BWDPalg : BWDNode
    {
        /// <summary>
        /// The order of these palette IDs are VERY important
        /// </summary>
        public enum PaletteID
        {
            DAY_STANDARD,
            DAY_EXPLOSION,
            DAY_FLASH,
            DAY_SMOKE,
            DUSK_STANDARD,
            DUSK_EXPLOSION,
            DUSK_FLASH,
            DUSK_SMOKE,
            NIGHT_STANDARD,
            NIGHT_EXPLOSION,
            NIGHT_FLASH,
            NIGHT_SMOKE,
            IR_STANDARD,
            IR_EXPLOSION,
            IR_FLASH,
            IR_SMOKE,
            BLACK,
            RED,
            COCKPIT,
            ALTERNATE,

            // The names the sky and the viewers use: each phase's standard palette.
            DefaultPalette = DAY_STANDARD,
            pal_grndtm = DAY_STANDARD,
            pal_desert = DUSK_STANDARD,
            pal_night = NIGHT_STANDARD,
            pal_ir = IR_STANDARD
        }

        private Dictionary<PaletteID, MWColFile> palettes = new();

        /// <summary>
        /// Throws KeyNotFoundException for an id that was never loaded or set. An alias such as
        /// pal_night reads the NIGHT_STANDARD entry, since the two share a value.
        /// </summary>
        public MWColFile this[PaletteID id] => palettes[id];

        public void Set(PaletteID id, MWColFile file)
        {
            // Replaces any palette already held for that id.
            palettes[id] = file;
        }

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);

            var fs = MWArchive.Instance;
            var it = fs.ListDirectory(@"PAL");
            // The p-th id read goes to PaletteID p, so the order of the enum members must match
            // the file. An id of 1 selects the first PAL entry.
            for (int p = 0; p < 20; p++)
            {
                var id = br.ReadInt16();
                var col = fs.Load<MWColFile>(@"PAL/" + it[id - 1]);
                palettes[(PaletteID)p] = col;
            }

            var parentBWDFullName = tree.FileReference.FullName.ToUpper();
            if (!tree.State.bwdContainer.ContainsKey(parentBWDFullName))
            {
                tree.State.bwdContainer.Add(parentBWDFullName, new());
            }
            tree.State.bwdContainer[parentBWDFullName].palg = this;
        }
    }
}
