/*
 * Declares the host services the importer calls to look up editions and games, read packed or
 * loose data, and fetch textures by name.
 */
using System.Collections.Generic;

namespace MWImporter
{
    public interface IFormatHost
    {
        GameEdition EditionOf(PrjFile p_prj);
        MechWarriorGame GameOf(PrjFile p_prj);
        GameEdition WorldEdition { get; }
        List<string> LooseFolders(string p_archivePath);
        byte[] ReadPackedFile(string p_fileName);
        byte[] ReadLooseBwd(PrjFile p_prj, string p_fileName);
        TextureInfo GetTexture(string p_name);
    }
}
