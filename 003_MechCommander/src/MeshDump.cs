/// <summary>Meshes written out for inspection go to GameFiles.MeshDumpFolder; kept across games
/// (GameReset).</summary>
public static class MeshDump
{
}
