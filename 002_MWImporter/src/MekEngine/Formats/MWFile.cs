using System.IO;
using MWImporter;

namespace MekEngine.Formats
{
    /// <summary>
    /// A file served by an archive. The archive sets the names before it calls Load.
    /// </summary>
    public abstract class MWFile : IMWFile
    {
        /// <summary>The file name without its folder or extension, e.g. "TIMBRWLF".</summary>
        public string Name { get; internal set; }
        /// <summary>The file name with its extension, e.g. "TIMBRWLF.BWD".</summary>
        public string FullName { get; internal set; }

        public abstract void Load(BinaryReader r);
    }
}
