using System.IO;
using MekEngine.Formats;
using MWImporter.BWD;

namespace MWImporter
{
    /// <summary>
    /// A BWD file: loading it reads its chunks into a tree and into the shared load state.
    /// </summary>
    public class MWBWDFile : MWFile
    {
        public BWDTree Tree { get; private set; }

        public override void Load(BinaryReader r)
        {
            Tree = new BWDTree(r, this);
        }
    }
}
