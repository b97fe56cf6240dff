/*
 * Reads a PTBL chunk, a named path of timed points. The path is registered under its file in the
 * per-file container and in the global paths registry, then attached to its parent.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDPtbl : BWDNode
    {
        public string bwdFile;
        public string bwdRoot;
        public string pathName;
        public PathNode[] nodes;
        private const int RECORD_SIZE = 28;
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            // Copied from the path that BWDIncl recorded for the including file.
            bwdRoot = tree.State.parentBWD;
            bwdFile = tree.FileReference.FullName.ToUpper();
            // After the 8-byte header and the 64-byte name, the rest is split into 28-byte points;
            // Size 128 gives (128 - 72) / 28 = 2 points.
            var nodeCount = (int)(Size - 8 - 64) / RECORD_SIZE;
            pathName = Encoding.UTF8.GetString(br.ReadBytes(64)).TrimEnd('\0');
            nodes = new PathNode[nodeCount];

            for (var i = 0; i < nodeCount; i++)
            {
                int x = br.ReadInt32();
                int y = br.ReadInt32();
                int z = br.ReadInt32();
                // Each point is seven 32-bit values: a position in hundredths, a rotation kept
                // raw, and a time.
                Vector3 pos = new Vector3(x / 100.0f, y / 100.0f, z / 100.0f);

                x = br.ReadInt32();
                y = br.ReadInt32();
                z = br.ReadInt32();
                Vector3 rotation = new Vector3(x, y, z);

                // Time is stored in units of 1/182, so 364 gives 2.0.
                float timeToNext = br.ReadInt32() * (1f/182f);

                // PathNode is a struct, so the fields are written straight into the array element.
                nodes[i].position = pos;
                nodes[i].euler = rotation;
                nodes[i].timeToNext = timeToNext;
            }

            if (!tree.State.bwdContainer.ContainsKey(bwdFile.ToUpper()))
            {
                tree.State.bwdContainer.Add(bwdFile.ToUpper(), new());
            }
            if (tree.State.bwdContainer[bwdFile.ToUpper()].path == null)
            {
                tree.State.bwdContainer[bwdFile.ToUpper()].path = new();
            }

            tree.State.bwdContainer[bwdFile.ToUpper()].path.Add(tree.State.bwdContainer[bwdFile.ToUpper()].path.Count, this);
            tree.State.paths.Add(tree.State.paths.Count, this);

            Parent.Children.Add(this);
        }
        [System.Serializable]
        public struct PathNode
        {
            public Vector3 position;
            public Vector3 euler;
            public float timeToNext;
        }
    }
}
