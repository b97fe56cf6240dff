/*
 * Reads a MUSI chunk, a MIDI track number followed by a 14-character track name. It is recorded as
 * the music of the file being loaded in that file's container, replacing any earlier MUSI from the
 * same file.
 */
using System;
using System.IO;

namespace MWImporter.BWD
{
    public class BWDMusi : BWDNode
    {
        public string trackName;
        public short midiTrackNum;
        public string bwdFile;
        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            midiTrackNum = br.ReadInt16();
            var trackNameStr = br.ReadChars(14);
            var trackNameIndex = 0;
            trackName = "";
            // Copies characters up to the first NUL, so a name padded with NULs keeps only its
            // text.
            while (trackNameStr[trackNameIndex] != 0)
            {
                trackName += new string(trackNameStr[trackNameIndex], 1);
                trackNameIndex++;
            }

            if (!tree.State.bwdContainer.ContainsKey(tree.FileReference.FullName.ToUpper()))
            {
                tree.State.bwdContainer.Add(tree.FileReference.FullName.ToUpper(), new());
            }
            tree.State.bwdContainer[tree.FileReference.FullName.ToUpper()].musi = this;

            parent.Children.Add(this);
        }
    }
}
