/*
 * Reads a POFO chunk, an object number and a body part stored as 16-bit values. It is appended to
 * its file's pofo dictionary, keyed by arrival order, and is not attached to its parent's
 * children.
 */
using System;
using System.IO;

namespace MWImporter.BWD
{
    public class BWDPofo : BWDNode
    {
        public int objNum;
        public int bodyPart;
        public string bwdFile;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            objNum = br.ReadInt16();
            bodyPart = br.ReadInt16();
            bwdFile = tree.FileReference.FullName.ToUpper();
            if (!tree.State.bwdContainer.ContainsKey(bwdFile))
            {
                tree.State.bwdContainer.Add(bwdFile, new());
            }
            if (tree.State.bwdContainer[bwdFile].pofo == null)
            {
                tree.State.bwdContainer[bwdFile].pofo = new();
            }
            tree.State.bwdContainer[bwdFile].pofo.Add(tree.State.bwdContainer[bwdFile].pofo.Count, this);
        }

    }
}
