/*
 * Reads a REPR chunk and makes it the tree's current node, one level up from the old current node.
 * Chunks loaded after it go under it, and a second REPR becomes its sibling rather than its child.
 */
using System.IO;
using UnityEngine;

namespace MWImporter.BWD
{
    class BWDRepr : BWDNode
    {
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            if (Tree.Current.Parent != null)
                Tree.Current = Tree.Current.Parent;

            Parent = Tree.Current;
            Parent.Children.Add(this);
            Tree.Current = this;
        }
    }
}
