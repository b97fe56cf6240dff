/*
 * Loads a BWD file that the current file includes by name. The included file's root is hung under
 * this chunk's parent, so the included tree sits beside the including file's chunks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MWImporter.BWD
{
    public class BWDIncl : BWDNode
    {
        public short BwdId { get; private set; }
        public string BwdName { get; private set; }

        public BWDRootNode BwdRoot { get; private set; }
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            BwdId = br.ReadInt16();
            BwdName = Encoding.UTF8.GetString(br.ReadBytes(10)).TrimEnd('\0');
            // Matches any archive entry that ends in the upper-cased name plus .BWD. The first
            // match wins, and no match leaves BwdRoot null.
            var fullInclFile = MWArchive.Instance.GetFileList().FirstOrDefault(f => f.EndsWith(BwdName.ToUpper() + ".BWD"));
            if (fullInclFile is not null)
            {
                // Set before the load so that chunks of the included file record the including
                // file as their bwdRoot.
                tree.State.parentBWD = tree.FileReference.FullName;
                var q = MWArchive.Instance.Load<MWBWDFile>(fullInclFile);
                BwdRoot = q.Tree.Root;
                Parent.Children.Add(q.Tree.Root);
            }
        }
    }
}
