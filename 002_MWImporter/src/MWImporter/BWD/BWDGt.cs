/*
 * Reads a GT chunk. The chunk holds two object ids, a health and a goals value, a 32-bit value and
 * two 22-byte NUL-padded texts. Load then links the ids to OBJ chunks already attached to the same
 * parent and registers the result in the shared load state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MWImporter.BWD
{
    public class BWDGt : BWDNode
    {
        public short ObjectId;
        public BWDObj ObjectReference;

        public short AlternateId;
        public BWDObj AlternateReference;

        public short Health;
        public short Goals;

        public int Chunky;

        public string Name;
        public string Description;
        public string bwdFile;
        public string bwdRoot;

        public override void Load(BinaryReader br, BWDNode parent = null, BWDTree tree = null)
        {
            // Read before base.Load so that it captures the including file, which BWDIncl sets in
            // parentBWD before it loads an included file.
            bwdRoot = tree.State.parentBWD;
            base.Load(br, parent, tree);
            bwdFile = tree.FileReference.FullName;
            ObjectId = br.ReadInt16();
            AlternateId = br.ReadInt16();
            // The twelve bytes between the ids and Health are skipped unread.
            br.ReadBytes(12);
            Health = br.ReadInt16();
            Goals = br.ReadInt16();
            Chunky = br.ReadInt32();
            Name = Encoding.UTF8.GetString(br.ReadBytes(22)).TrimEnd('\0');
            Description = Encoding.UTF8.GetString(br.ReadBytes(22)).TrimEnd('\0');

            // First throws if no sibling OBJ has this id, so those OBJ chunks must come before the
            // GT under the same parent. The alternate id may match nothing, which leaves
            // AlternateReference null.
            ObjectReference = Parent.GetTags<BWDObj>().First(tag => tag.ObjectId == ObjectId);
            AlternateReference = Parent.GetTags<BWDObj>().FirstOrDefault(tag => tag.ObjectId == AlternateId);
            // gameThings is keyed by load order across every file read with this state.
            tree.State.gameThings.Add(tree.State.gameThings.Count, this);
            Parent.Children.Add(this);
        }
    }
}
