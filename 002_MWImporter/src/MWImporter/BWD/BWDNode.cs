/*
 * Base of every BWD chunk. It reads the common 8-byte header of a 4-byte tag and a 32-bit size,
 * keeps links to the parent and the tree, and offers typed searches over the children. Subclasses
 * call base.Load first, then read their own fields and attach themselves to a parent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MWImporter.BWD
{
    public class BWDNode
    {
        public List<BWDNode> Children { get; private set; }
        public string Tag { get; private set; }
        /// <summary>
        /// Counts the whole chunk including its header, which is why subclasses subtract 8 from it.
        /// </summary>
        public uint Size { get; private set; }

        public BWDNode Parent { get; protected set; }
        public BWDTree Tree { get; protected set; }

        public BWDNode() { Children = new(); }

        public virtual void Load(BinaryReader br, BWDNode parent = null, BWDTree tree = null)
        {
            Tag = Encoding.UTF8.GetString(br.ReadBytes(4)).TrimEnd('\0');
            Size = br.ReadUInt32();
            Parent = parent;
            Tree = tree;
        }

        public List<T> GetTags<T>() where T : BWDNode, new()
        {
            // Compares exact runtime types, so a subclass of T is not returned.
            return Children.FindAll(t => t.GetType() == typeof(T)).Cast<T>().ToList();
        }

        public List<T> GetTagsInChildren<T>() where T : BWDNode, new()
        {
            var nodes = new List<T>();
            foreach (var i in Children)
            {
                // Matches from descendants come first, gathered depth first, and this node's own
                // direct children are added after them.
                i.GetTagsInChildren<T>().ForEach(n => nodes.Add(n));
            }
            GetTags<T>().ForEach(n => nodes.Add(n));
            return nodes;
        }
    }
}
