using System.IO;
using MekEngine.Formats;

namespace MWImporter
{
    /// <summary>
    /// An 8-bit texture: int16 width, int16 height, int32 flags (non-zero when it has clear
    /// pixels), then one palette index a pixel, row by row from the top; index 255 is clear.
    /// </summary>
    public class MWXelFile : MWFile
    {
        public class XelTexture
        {
            public int Width;
            public int Height;
            public int Flags;
            public byte[] Pixels;
        }

        public XelTexture tex;

        public override void Load(BinaryReader r)
        {
            var t = new XelTexture { Width = r.ReadInt16(), Height = r.ReadInt16(), Flags = r.ReadInt32() };
            if (t.Width <= 0 || t.Height <= 0)
                throw new MWArchiveLoadException(FullName + " has no pixels");
            t.Pixels = r.ReadBytes(t.Width * t.Height);
            if (t.Pixels.Length < t.Width * t.Height)
                throw new MWArchiveLoadException(FullName + " is too short for a " + t.Width + "x" + t.Height + " texture");
            tex = t;
        }
    }
}
