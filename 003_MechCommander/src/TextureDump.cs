/// <summary>Textures written out for inspection go to GameFiles.TextureDumpFolder; kept across
/// games (GameReset).</summary>
public static class TextureDump
{
}
