// Stand-in for UnshieldSharp's InstallShieldCabinet: it checks that the file is an InstallShield
// cabinet or header ("ISc(") and reports no files in it, so nothing is extracted.
using System;
using System.IO;

namespace UnshieldSharp
{
    public sealed class InstallShieldCabinet
    {
        public Header HeaderList { get; private set; }

        /// <summary>Throws when the file can't be read or isn't a cabinet.</summary>
        public static InstallShieldCabinet Open(string path)
        {
            byte[] signature = new byte[4];
            using (FileStream file = File.OpenRead(path))
                if (file.Read(signature, 0, 4) < 4 || BitConverter.ToUInt32(signature, 0) != 0x28635349)
                    throw new InvalidDataException(path + " isn't an InstallShield cabinet");
            return new InstallShieldCabinet { HeaderList = new Header() };
        }

        public bool FileSave(int index, string path) => false;
    }

    public sealed class Header
    {
        public int FileCount => 0;

        public bool FileIsValid(int index) => false;

        public uint GetDirectoryIndexFromFile(int index) => 0;

        public string GetDirectoryName(int index) => null;

        public string GetFileName(int index) => null;

        public ulong GetExpandedFileSize(int index) => 0;
    }
}
