/*
 * Reads a texture ID record, BSEC for the animated variant and any other tag as static. For files
 * whose name holds MAP at offset 4, it also gathers the parent's BWDBmpj frames. It finds or
 * creates the parent's BWDTextureContainer and moves those frames out of the parent into its own
 * list. It then registers itself under its edition-mapped slot unless that slot is already taken.
 */
using MekEngine.Formats;
using System.IO;
using System.Collections.Generic;

namespace MWImporter.BWD
{
    public class BWDTextureID : BWDNode
    {
        public bool IsAnimated;
        public List<BWDBmpj> Frames;
        public float Time;
        public int TextureID;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);

            var textureContainer = (BWDTextureContainer)Parent.Children
                .Find(tag => tag.GetType() == typeof(BWDTextureContainer));

            //if no texture container is found
            if (textureContainer == null)
            {
                textureContainer = new BWDTextureContainer();
                textureContainer.Load(br, Parent, Tree);
            }

            var file = parent.Tree.FileReference.Name;
            // Substring(4, 3) needs a file name of at least seven characters; a shorter name
            // throws.
            var mapName = file.Substring(4, 3);

            TextureID = BWDTextureContainer.RecordSlot(br.ReadUInt16(), FormatHost.Current.EditionOf(MWArchive.Loading.Prj));

            System.Collections.Generic.List<BWDBmpj> frames;

            //BSEC TextureID
            if (Tag == "BSEC")
            {
                var timeValue = br.ReadInt16();
                // A stored 364 becomes 364 / 182 = 2 seconds.
                Time = timeValue / 182.0f; //tick to second conversion rate
                IsAnimated = true;
            }
            //BTID TextureID
            else
            {
                // The two bytes are still consumed so the reader ends at the same offset as for
                // BSEC.
                br.ReadInt16();
                IsAnimated = false;
            }

            // Non-map files stop here, after both fields are read, so they never register a
            // texture.
            if (mapName.ToUpper() != "MAP" ) return;

            Frames = new List<BWDBmpj>();

            frames = Parent.GetTags<BWDBmpj>();

            // With no frames of its own, the record shares the frame list of the container's most
            // recently added entry.
            if (frames.Count == 0)
            {
                var textureId = textureContainer.Current;
                if (textureId != null)
                    Frames = textureId.Frames;
            }
            else
            {
                foreach (var frame in frames)
                {
                    Frames.Add(frame);
                    // Detaching each frame from the parent keeps a later record from collecting it
                    // again.
                    Parent.Children.Remove(frame);
                }
            }

            // The first record for a slot wins; a duplicate keeps its frames but is not
            // registered, and Current stays unchanged.
            if (textureContainer.Textures.ContainsKey(TextureID)) return;

            textureContainer.AddTexture(TextureID, this);
        }
    }
}
