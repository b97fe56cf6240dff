namespace MWImporter.BWD
{
    /// <summary>
    /// A BMID chunk; BWDTextureID reads it.
    /// </summary>
    public class BWDBmid : BWDTextureID
    {
    }
}
