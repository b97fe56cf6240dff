/*
 * Reads a chunk's int16 faction and keeps it on the shared load state, in the container for the
 * file being read.
 */
using System.IO;

namespace MWImporter.BWD
{
    public class BWDAffl : BWDNode
    {
        public BWDStar.Star.Faction Faction;

        /// <summary>
        /// Reads the file's two-byte faction into its container.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            Faction = (BWDStar.Star.Faction)br.ReadInt16();

            // Upper-casing the full name lets every chunk of one file reach the same container.
            var file = tree.FileReference.FullName.ToUpper();
            if (!tree.State.bwdContainer.ContainsKey(file))
            {
                tree.State.bwdContainer.Add(file, new());
            }
            tree.State.bwdContainer[file].faction = Faction;
        }
    }
}
