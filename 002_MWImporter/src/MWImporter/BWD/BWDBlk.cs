using System.Collections.Generic;
using System.IO;

namespace MWImporter.BWD
{
    public class BWDBlk : BWDNode
    {
        /// <summary>Six 32-bit values whose meaning is not known.</summary>
        public int[] Fields = new int[6];
        /// <summary>The BLKX read last before this block, or null.</summary>
        public BWDBlockTransform Transform;
        public Dictionary<int, BWDObj> objects = new();
        public string bwdFile;

        /// <summary>
        /// Opens a block: the chunks up to its ENDB become its children.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            for (var i = 0; i < Fields.Length; i++)
                Fields[i] = br.ReadInt32();
            Transform = tree.State.transform;
            bwdFile = tree.FileReference.FullName.ToUpper();

            if (!tree.State.bwdContainer.ContainsKey(bwdFile))
            {
                tree.State.bwdContainer.Add(bwdFile, new());
            }
            tree.State.bwdContainer[bwdFile].blk.Add(tree.State.bwdContainer[bwdFile].blk.Count, this);
            tree.State.blocks.Add(tree.State.blocks.Count, this);

            Parent.Children.Add(this);
            Tree.Current = this;
        }
    }
}
