namespace MWImporter.BWD
{
    /// <summary>
    /// A BSEC chunk, an animated texture id; BWDTextureID reads it.
    /// </summary>
    public class BWDBsec : BWDTextureID
    {
    }
}
