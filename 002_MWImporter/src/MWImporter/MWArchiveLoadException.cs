using System;

namespace MWImporter
{
    /// <summary>
    /// A catalog that can't be read, or a file that no catalog, loose folder or pack holds.
    /// </summary>
    public class MWArchiveLoadException : Exception
    {
        public MWArchiveLoadException(string p_message) : base(p_message) { }
    }
}
