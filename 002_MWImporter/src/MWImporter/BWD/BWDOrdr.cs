/*
 * Reads an ORDR chunk's body as briefing text, dropping newlines and turning backslashes into
 * percent signs, then attaches the chunk to its parent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MWImporter.BWD
{
    public class BWDOrdr : BWDNode
    {
        public string briefing;
        public string BwdName { get; private set; }
        public BWDRootNode BwdRoot { get; private set; }
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            // The body is the chunk size minus the 8-byte header.
            var size = (int)Size - 8;
            char[] text = br.ReadChars(size);
            var sanitized = new List<char>(text);

            // Walks backwards so that each removal leaves the indices below i unchanged, which
            // keeps text[i] lined up with sanitized[i].
            for (var i = sanitized.Count - 1; i >= 0; i--)
            {
                if (text[i] == '\n')
                    sanitized.RemoveAt(i);
            }

            for(var i = 0; i < sanitized.Count; i++)
            {
                if (sanitized[i] == '\\')
                    sanitized[i] = '%';
            }
            text = sanitized.ToArray();

            briefing = new string(text);
            br.BaseStream.Seek(-Size, SeekOrigin.Current);
            Parent.Children.Add(this);
        }
    }
}
