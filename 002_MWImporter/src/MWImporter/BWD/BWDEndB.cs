using System.IO;

namespace MWImporter.BWD
{
    public class BWDEndB : BWDNode
    {
        /// <summary>
        /// Closes the innermost block: the chunks that follow go to its parent again.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            Tree.Current = Tree.Current.Parent ?? Tree.Root;
        }
    }
}
