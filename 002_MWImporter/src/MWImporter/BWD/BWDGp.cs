using System.IO;

namespace MWImporter.BWD
{
    public class BWDGp : BWDNode
    {
        /// <summary>The object that is the mech's body.</summary>
        public short ObjectId;
        public short Type;
        public string bwdFile;

        /// <summary>
        /// A game piece: one per file, held in its container.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            ObjectId = br.ReadInt16();
            Type = br.ReadInt16();
            bwdFile = tree.FileReference.FullName.ToUpper();

            if (!tree.State.bwdContainer.ContainsKey(bwdFile))
            {
                tree.State.bwdContainer.Add(bwdFile, new());
            }
            tree.State.bwdContainer[bwdFile].gp = this;
            tree.State.gamePieces.Add(tree.State.gamePieces.Count, this);
            Parent.Children.Add(this);
        }
    }
}
