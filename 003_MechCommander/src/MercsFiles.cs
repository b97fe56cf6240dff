using System;
using System.IO;
using MWImporter;

/// <summary>
/// The campaign's .bwd files: the contracts the game ships and those it generates.
/// </summary>
public static class MercsFiles
{
    /// <summary>A shipped file: the catalog's, else a loose one in the MISSIONS folder; null when
    /// neither is there.</summary>
    public static byte[] Bwd(string name)
    {
        PrjFile prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : MWArchive.Instance.Prj;
        return ShellBwd.GetResource(prj, name) ?? Read(GameFiles.Locate(Path.Combine("MISSIONS", name + ".BWD")));
    }

    /// <summary>A file the game wrote itself (MercsBwdWriter puts them in the sim folder); null
    /// when there is none.</summary>
    public static byte[] LooseBwd(string name) => Read(GameFiles.SimFile(name + ".BWD"));

    static byte[] Read(string path)
    {
        try
        {
            return path != null && GameFs.FileExists(path) ? GameFs.ReadAllBytes(path) : null;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }
}
