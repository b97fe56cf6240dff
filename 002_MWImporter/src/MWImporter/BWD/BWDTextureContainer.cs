/*
 * Holds the texture IDs parsed from a world file, keyed by slot, and remembers the last one added
 * so later records with no frames can reuse it. Its indexer never returns null: a missing key
 * yields a fresh one-frame entry with a 1x1 magenta texture. The static slot helpers map raw IDs
 * into the dictionary's key space by edition. Titanium editions and BattlePack get 16-bit record
 * slots, and their faces shift into a bank that starts at 256. Other editions pass face IDs
 * through unchanged and mask records to 8 bits.
 */
using MekEngine.Formats;
using UnityEngine;
using System.IO;
using System.Collections.Generic;

namespace MWImporter.BWD
{
    public class BWDTextureContainer : BWDNode
    {
        public const int FaceBank = 256;

        public Dictionary<int, BWDTextureID> Textures { get; private set; }
        public BWDTextureID Current { get; private set; }

        public BWDTextureID this[int key]
        {
            get
            {
                BWDTextureID tex;
                // On a miss TryGetValue leaves tex null; the placeholder is built but never
                // stored, so each miss creates a new Texture2D.
                Textures.TryGetValue(key, out tex);
                if (tex == null)
                {
                    tex = new BWDTextureID();
                    tex.Frames = new List<BWDBmpj> {
                        new BWDBmpj {
                            TextureId = -1,
                            TextureName = "Unknown (Generated)",
                            TextureReference = new TextureInfo
                            {
                                texture = new Texture2D(1, 1)
                            }
                        }
                    };

                    // Paints the single pixel magenta and uploads it with Apply.
                    tex.Frames[0].TextureReference.texture.SetPixel(0, 0, new Color(1, 0, 1));
                    tex.Frames[0].TextureReference.texture.Apply();
                }
                return tex;
            }
        }

        public BWDTextureContainer()
        {
            Textures = new Dictionary<int, BWDTextureID>();
        }

        public static int FaceSlot(int p_textureId)
        {
            return FaceSlot(p_textureId, FormatHost.Current.WorldEdition);
        }

        public static int FaceSlot(int p_textureId, GameEdition p_edition)
        {
            // For editions that GameEditions.IsTitanium accepts, and for BattlePack, id 0x1234
            // becomes 256 + 0x34 = 308; other editions get the id back unchanged.
            if (!GameEditions.IsTitanium(p_edition) && p_edition != GameEdition.BattlePack)
                return p_textureId;

            return FaceBank + (p_textureId & 0xFF);
        }

        public static int RecordSlot(int p_raw)
        {
            return RecordSlot(p_raw, FormatHost.Current.WorldEdition);
        }

        public static int RecordSlot(int p_raw, GameEdition p_edition)
        {
            // Raw 0x1234 gives 0x34 = 52 outside Titanium and BattlePack, and 0x1234 = 4660 within
            // them.
            if (!GameEditions.IsTitanium(p_edition) && p_edition != GameEdition.BattlePack)
                return p_raw & 0xFF;

            return p_raw & 0xFFFF;
        }

        public void AddTexture(int id, BWDTextureID tex)
        {
            // Assigning through the indexer overwrites an existing id, and Current always follows
            // the latest call.
            Textures[id] = tex;
            Current = tex;
        }

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            // Does not call base.Load, so no header bytes are read from br; it only resets the
            // table and attaches itself to the parent.
            Textures = new Dictionary<int, BWDTextureID>();
            Tree = tree;
            Parent = parent;
            Parent.Children.Add(this);
        }
    }
}
