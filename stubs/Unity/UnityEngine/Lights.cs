// Stand-in for Unity: Light keeps its settings and lights nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
    }
}
