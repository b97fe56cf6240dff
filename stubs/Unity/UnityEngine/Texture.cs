// Stand-in for Unity: UnityEngine.Texture, the size and sampling settings of an image.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Fixed 1 unless overridden; Unity reports the texture's real mip count.
        /// </summary>
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
    }
}
