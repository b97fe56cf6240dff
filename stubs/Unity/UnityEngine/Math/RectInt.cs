// Stand-in for Unity: UnityEngine.RectInt, an integer rectangle from (x, y) with width and height.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct RectInt
    {
        int m_XMin;
        int m_YMin;
        int m_Width;
        int m_Height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            m_XMin = xMin;
            m_YMin = yMin;
            m_Width = width;
            m_Height = height;
        }

        public int x { get { return m_XMin; } set { m_XMin = value; } }
        public int y { get { return m_YMin; } set { m_YMin = value; } }
        public int width { get { return m_Width; } set { m_Width = value; } }
        public int height { get { return m_Height; } set { m_Height = value; } }

        public int xMin
        {
            get { return Math.Min(m_XMin, m_XMin + m_Width); }
            set { int old = xMax; m_XMin = value; m_Width = old - m_XMin; }
        }

        public int yMin
        {
            get { return Math.Min(m_YMin, m_YMin + m_Height); }
            set { int old = yMax; m_YMin = value; m_Height = old - m_YMin; }
        }

        public int xMax
        {
            get { return Math.Max(m_XMin, m_XMin + m_Width); }
            set { m_Width = value - m_XMin; }
        }

        public int yMax
        {
            get { return Math.Max(m_YMin, m_YMin + m_Height); }
            set { m_Height = value - m_YMin; }
        }

        public Vector2Int min
        {
            get { return new Vector2Int(xMin, yMin); }
            set { xMin = value.x; yMin = value.y; }
        }

        public Vector2Int max
        {
            get { return new Vector2Int(xMax, yMax); }
            set { xMax = value.x; yMax = value.y; }
        }
    }
}
