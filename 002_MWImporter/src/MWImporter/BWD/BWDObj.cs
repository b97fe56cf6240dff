/*
 * Reads an OBJ chunk holding an object's ids, collision type, scale, rotation, position and mesh,
 * and resolves the mesh to a name in the archive's POLY listing. The object is registered in three
 * places: its file's container, the most recently loaded block and the global objects registry. It
 * is then attached to its parent.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDObj : BWDNode
    {
        public int ObjectId { get; private set; }
        public int ParentId { get; private set; }

        public short CollisionType { get; private set; }
        public Vector3 Scale;
        public Vector3 Rotation;
        public Vector3 Position;

        public short Scrounge { get; private set; }
        public int ObjectType { get; private set; }

        public int MeshId { get; private set; }

        public string Mesh;
        public string bwdFile;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            var polys = MWArchive.Instance.ListDirectory(@"POLY");
            ObjectId = br.ReadInt16();
            ParentId = br.ReadInt16();
            CollisionType = br.ReadInt16();
            var x = br.ReadInt32();
            var y = br.ReadInt32();
            var z = br.ReadInt32();
            // Scale keeps the raw integers without conversion.
            Scale = new Vector3(x, y, z);

            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();
            // Rotation is divided by 65535, so 32767 gives about 0.5.
            Rotation = new Vector3(x / 65535.0f, y / 65535.0f, z / 65535.0f);
            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();
            // Position is stored in hundredths, so 2500 gives 25.0.
            Position = new Vector3(x / 100.0f, y / 100.0f, z / 100.0f);

            Scrounge = br.ReadInt16();
            ObjectType = br.ReadInt32();
            MeshId = br.ReadInt32();
            // MeshId is 1-based, so 1 selects polys[0].
            Mesh = polys[MeshId - 1];
            bwdFile = tree.FileReference.FullName.ToUpper();

            if (!tree.State.bwdContainer.ContainsKey(bwdFile.ToUpper()))
            {
                tree.State.bwdContainer.Add(bwdFile.ToUpper(), new());
            }
            if (tree.State.bwdContainer[bwdFile.ToUpper()].obj == null)
            {
                tree.State.bwdContainer[bwdFile.ToUpper()].obj = new();
            }

            tree.State.bwdContainer[bwdFile.ToUpper()].obj.Add(tree.State.bwdContainer[bwdFile.ToUpper()].obj.Count, this);

            // Needs a block already registered under key blocks.Count - 1. If no block is loaded,
            // the lookup of key -1 throws, so a BLK chunk must come before its OBJ chunks.
            tree.State.blocks[tree.State.blocks.Count - 1].objects.Add(tree.State.blocks[tree.State.blocks.Count - 1].objects.Count, this);
            tree.State.objects.Add(tree.State.objects.Count, this);

            Parent.Children.Add(this);
        }
    }
}
