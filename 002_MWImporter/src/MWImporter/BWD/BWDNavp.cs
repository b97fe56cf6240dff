/*
 * Reads a NAVP chunk: a position, a heading, a run of 16-bit fields and a 20-character target
 * text. The point is then registered in the shared navPs registry and attached to its parent.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDNavP : BWDNode
    {
        public Vector3 coords = Vector3.zero;
        public int unk0;
        public float startAngle;
        public bool enableTargetByGroup;
        public int flags;
        public int key;
        public int groupID = -1;
        public float radius;
        public int actionFlags;
        public int unk1;
        public string targetText = "ERROR Invalid Target Text";
        public string bwdFile;
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            bwdFile = tree.FileReference.FullName;
            var x = br.ReadInt32();
            var y = br.ReadInt32();
            var z = br.ReadInt32();

            // Coordinates are stored in hundredths, so x = 1500 gives 15.0.
            coords = new Vector3(x * 0.01f, y * 0.01f, z * 0.01f);

            unk0 = br.ReadInt16();
            // The raw value is divided by 65.535 and negated, so 13107 gives -200.0.
            startAngle = br.ReadInt16() / 65.535f * -1f;
            // True only when the stored value is exactly 1.
            enableTargetByGroup = br.ReadInt16() == 1;
            flags = br.ReadInt16();
            key = br.ReadInt16();
            groupID = br.ReadInt16();
            radius = br.ReadInt16();
            actionFlags = br.ReadInt16();
            targetText = new string(br.ReadChars(20));
            var charList = new char[]{ System.Convert.ToChar(0)};
            // Strips NUL characters from both ends of the fixed 20-character field.
            targetText = targetText.Trim(charList);
            unk1 = br.ReadInt16();

            tree.State.navPs.Add(tree.State.navPs.Count, this);
            parent.Children.Add(this);
        }
    }
}
