/*
 * Wraps the load of one world file. The constructor binds the file and the shared load state,
 * makes a new root current, then parses everything through Root.Load, so the tree is fully read
 * once constructed. GetTags forwards to the root.
 */
using MekEngine.Formats;
using System.IO;
using System.Collections.Generic;

namespace MWImporter.BWD
{
    public class BWDTree
    {
        public BWDRootNode Root { get; private set; }
        public BWDNode Current { get; set; }
        public MWBWDFile FileReference { get; private set; }
        public BwdLoadState State { get; private set; }

        public BWDTree(BinaryReader br, MWBWDFile file)
        {
            FileReference = file;
            State = BwdLoadState.Current;
            Root = new BWDRootNode();
            Current = Root;
            Root.Load(br, null, this);
        }

        public List<T> GetTags<T>() where T : BWDNode, new()
        {
            return Root.GetTags<T>();
        }
    }
}
