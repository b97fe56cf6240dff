/*
 * Reads a BWD file's top-level chunk, then walks the chunks inside it. For each known tag it
 * creates a loader from the handler table and calls Load with the tree's current node as parent.
 * Each loader attaches itself where it chooses, and chunks with unknown tags are skipped by their
 * size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDRootNode : BWDNode
    {
        private Dictionary<string, Type> _handlers;

        public override void Load(BinaryReader br, BWDNode parent = null, BWDTree tree = null)
        {
            base.Load(br, parent, tree);
            // Four more bytes follow the header and are skipped, so the head takes 12 bytes and
            // the loop covers Size - 12.
            br.ReadBytes(4);

            for (var i = 0; i < Size - 12;)
            {
                var tag = Encoding.UTF8.GetString(br.ReadBytes(4)).TrimEnd('\0');
                var size = br.ReadInt32();
                // A size of 0 would never advance either i or the stream, so the load stops here
                // after logging the position and the tag.
                if (size == 0)
                {
                    Debug.LogError("Invalid Size causing infinite loop!");
                    Debug.LogError($"Position: {br.BaseStream.Position} in {tree.FileReference.FullName}");
                    Debug.LogError(tag);
                    return;
                }
                // Steps back over the tag and size so that the loader reads its own header.
                br.BaseStream.Seek(-8, SeekOrigin.Current);
                var start = br.BaseStream.Position;
                // A tag missing from _handlers throws KeyNotFoundException, which is caught, so
                // that chunk is skipped.
                try
                {
                    ((BWDNode)Activator.CreateInstance(_handlers[tag])).Load(br, Tree.Current, Tree);
                }
                catch (KeyNotFoundException)
                {
                }
                // Goes on from the chunk's end, whether its handler read all of it, less or more.
                br.BaseStream.Seek(start + size, SeekOrigin.Begin);
                i += size;
            }
        }

        public BWDRootNode()
        {
            // BMID and BSEC both map to BWDTextureID. Tags are looked up after trailing NULs are
            // trimmed, so a chunk tagged GP followed by two NULs finds the GP entry.
            _handlers = new Dictionary<string, Type>
            {
                { "AFFL", typeof(BWDAffl) },
                { "BLK", typeof(BWDBlk) },
                { "BLKX", typeof(BWDBlockTransform) },
                { "BMID", typeof(BWDTextureID) },
                { "BMPJ", typeof(BWDBmpj) },
                { "BSEC", typeof(BWDTextureID) },
                { "ENDB", typeof(BWDEndB) },
                { "GP", typeof(BWDGp) },
                { "GPS", typeof(BWDGPS) },
                { "GT", typeof(BWDGt) },
                { "INCL", typeof(BWDIncl) },
                { "MTBL", typeof(BWDMtbl) },
                { "MUSI", typeof(BWDMusi) },
                { "NAVP", typeof(BWDNavP) },
                { "OBJ", typeof(BWDObj) },
                { "ORDR", typeof(BWDOrdr) },
                { "PALG", typeof(BWDPalg) },
                { "POFO", typeof(BWDPofo) },
                { "STAR", typeof(BWDStar) },
                { "PTBL", typeof(BWDPtbl) },
                { "TSK", typeof(BWDTsk) }
            };
        }
    }
}
