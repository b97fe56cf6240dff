/*
 * Lets a file type fill itself from a BinaryReader.
 */
using System.IO;

namespace MWImporter
{
    public interface IMWFile
    {
        void Load(BinaryReader r);
    }
}
