using System.IO;
using System.Text;

namespace MWImporter.BWD
{
    public class BWDBmpj : BWDNode
    {
        public int TextureId;
        public string TextureName;
        public TextureInfo TextureReference;

        /// <summary>
        /// Reads a two-byte id and the bitmap's name, which fills the rest of the chunk, and asks
        /// the engine for its texture. The next BMID or BSEC collects it from the parent.
        /// </summary>
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            TextureId = br.ReadInt16();
            TextureName = Encoding.ASCII.GetString(br.ReadBytes((int)Size - 10)).Split('\0')[0];
            TextureReference = FormatHost.Current.GetTexture(TextureName);

            var file = tree.FileReference.FullName.ToUpper();
            if (!tree.State.bwdContainer.ContainsKey(file))
            {
                tree.State.bwdContainer.Add(file, new());
            }
            tree.State.bwdContainer[file].bmpj.Add(tree.State.bwdContainer[file].bmpj.Count, this);
            Parent.Children.Add(this);
        }
    }
}
