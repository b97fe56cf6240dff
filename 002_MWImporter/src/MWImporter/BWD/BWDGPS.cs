/*
 * Reads one unit record from a chunk: fixed-width ids, team and skill values, then four NUL-padded
 * names. It registers the unit in its file's container and in the load-wide GPS list, then
 * attaches it to its parent.
 */
using System.IO;
using System.Text;

namespace MWImporter.BWD
{
    public class BWDGPS : BWDNode
    {
        /// <summary>A BWD id; -1 when Chassis names it, -2 for a grouped unit.</summary>
        public short ChassisId;
        public short MekId;
        public byte Team;
        public byte Leader;
        public byte Ai;
        public short[] Skills = new short[8];
        public short EventFlags;
        public short Options;
        public string Chassis;
        public string Config;
        public string Name;
        public string Pilot;
        public string bwdFile;

        /// <summary>
        /// One unit of a star: a 100-byte chunk of ids, team, skills and four zero-padded names.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            ChassisId = br.ReadInt16();
            MekId = br.ReadInt16();
            Team = br.ReadByte();
            Leader = br.ReadByte();
            Ai = br.ReadByte();
            // One unread byte sits between Ai and the skills.
            br.ReadByte();
            for (var i = 0; i < Skills.Length; i++)
                Skills[i] = br.ReadInt16();
            EventFlags = br.ReadInt16();
            Options = br.ReadInt16();
            Chassis = Text(br, 9);
            Config = Text(br, 9);
            Name = Text(br, 22);
            Pilot = Text(br, 22);
            bwdFile = tree.FileReference.FullName.ToUpper();

            if (!tree.State.bwdContainer.ContainsKey(bwdFile))
            {
                tree.State.bwdContainer.Add(bwdFile, new());
            }
            // The container keeps only one record per file, so a later record replaces this one.
            // GPSs keeps every record, keyed by arrival order from 0.
            tree.State.bwdContainer[bwdFile].gps = this;
            tree.State.GPSs.Add(tree.State.GPSs.Count, this);
            Parent.Children.Add(this);
        }

        private static string Text(BinaryReader br, int length)
        {
            // The string stops at the first NUL; a name that fills its whole field keeps every
            // byte, such as nine letters for Chassis.
            return Encoding.ASCII.GetString(br.ReadBytes(length)).Split('\0')[0];
        }
    }
}
