using System.IO;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDBlockTransform : BWDNode
    {
        public Vector3 Scale;
        public Vector3 Rotation;
        public Vector3 Position;

        /// <summary>
        /// Reads a block's scale, its rotation in 16.16 fixed-point degrees (65536 is one degree)
        /// and its position in hundredths; the next BLK takes it.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            Scale = new Vector3(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
            Rotation = new Vector3(br.ReadInt32() / 65536f, br.ReadInt32() / 65536f, br.ReadInt32() / 65536f);
            Position = new Vector3(br.ReadInt32() / 100f, br.ReadInt32() / 100f, br.ReadInt32() / 100f);

            var file = tree.FileReference.FullName.ToUpper();
            if (!tree.State.bwdContainer.ContainsKey(file))
            {
                tree.State.bwdContainer.Add(file, new());
            }
            tree.State.bwdContainer[file].blkx.Add(tree.State.bwdContainer[file].blkx.Count, this);
            tree.State.transforms.Add(tree.State.transforms.Count, this);
            tree.State.transform = this;
            Parent.Children.Add(this);
        }
    }
}
