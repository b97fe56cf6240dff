using System.IO;
using MekEngine.Formats;
using UnityEngine;

namespace MWImporter
{
    /// <summary>
    /// A palette: 256 red, green and blue bytes in the VGA range 0..63; the top two bits of each
    /// are ignored.
    /// </summary>
    public class MWColFile : MWFile
    {
        public Color[] colors;

        public override void Load(BinaryReader r)
        {
            byte[] rgb = r.ReadBytes(256 * 3);
            if (rgb.Length < 256 * 3)
                throw new MWArchiveLoadException(FullName + " is too short for a palette");
            colors = new Color[256];
            for (int i = 0; i < 256; i++)
                colors[i] = new Color((rgb[i * 3] & 63) / 63f, (rgb[i * 3 + 1] & 63) / 63f, (rgb[i * 3 + 2] & 63) / 63f);
        }
    }
}
