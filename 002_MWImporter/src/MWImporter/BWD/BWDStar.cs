/*
 * Reads a star record chunk: after the base header it reads fixed entries of faction, disposition
 * and a 16-character formation name, and keys them by their order of arrival. It then registers
 * the node in the shared load state's star table, keeps the loaded file's full name, and adds
 * itself under its parent.
 */
using MekEngine.Formats;
using UnityEngine;
using System.IO;
using System.Collections.Generic;

namespace MWImporter.BWD
{
    public class BWDStar : BWDNode
    {

        public class Star
        {
            public enum Faction
            {
                Clan_Wolf = 0, Clan_Jade_Falcon = 1, NONE = -1,
                UNKNOWN2 = 2, UNKNOWN3 = 3, UNKNOWN4 = 4, UNKNOWN5 = 5,
                UNKNOWN6 = 6, UNKNOWN7 = 7, UNKNOWN8 = 8, UNKNOWN9 = 9
            }

            public enum Disposition
            {
                Friendly = 0, Enemy = 1, Neutral = 2
            }

            public Faction faction;
            public Disposition disposition;
            public string formation;
        }

        public Dictionary<int, Star> stars;
        public string bwdFile;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);

            stars = new Dictionary<int, Star>();

            // The count assumes 24 bytes per entry (two ints and 16 formation chars); for Size 56
            // that is (56 - 8) / 24 = 2 entries, and any leftover under 24 bytes is not read.
            var reads = (int)(Size - 8) / 24;

            for (var i = 0; i < reads; i++)
            {
                var star = new Star();
                star.faction = (Star.Faction)br.ReadInt32();
                star.disposition = (Star.Disposition)br.ReadInt32();
                // Strips NUL padding from both ends of the fixed 16-character field.
                star.formation = new string(br.ReadChars(16)).Trim(new [] { System.Convert.ToChar(0) });
                stars.Add(stars.Count, star);
            }

            // The shared table is keyed by its current count, so each loaded star node gets the
            // next index.
            tree.State.stars.Add(tree.State.stars.Count, this);
            bwdFile = tree.FileReference.FullName;
            parent.Children.Add(this);
        }

    }
}
