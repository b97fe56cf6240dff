// Stand-in for Unity: UnityEngine.TextCore.LowLevel. There is no font engine here: no face loads.
namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError
    {
        Success = 0,
        Invalid_File_Path = 1,
        Invalid_File_Format = 2,
        Invalid_File_Structure = 3,
        Invalid_File = 4,
        Invalid_Library = 33,
        Invalid_Face = 35
    }

    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121,
        SMOOTH = 4117,
        RASTER_HINTED = 4122,
        RASTER = 4118,
        SDF = 4134
    }

    public static class FontEngine
    {
        /// <summary>
        /// Returns Invalid_Library every time, where Unity sets up its font library and returns
        /// Success.
        /// </summary>
        public static FontEngineError InitializeFontEngine() => FontEngineError.Invalid_Library;

        public static FontEngineError LoadFontFace(string filePath, int pointSize)
        {
            return System.IO.File.Exists(filePath) ? FontEngineError.Invalid_Library : FontEngineError.Invalid_File_Path;
        }

        public static FaceInfo GetFaceInfo() => default;
    }
}
