// Stand-in for Unity: UnityEngine.Random, a xorshift128 generator as Unity's, from a fixed seed so
// runs repeat (InitState reseeds it).
namespace UnityEngine
{
    public static class Random
    {
        private static uint s_x, s_y, s_z, s_w;

        static Random()
        {
            InitState(0);
        }

        public static void InitState(int seed)
        {
            s_x = (uint)seed;
            s_y = s_x * 1812433253u + 1u;
            s_z = s_y * 1812433253u + 1u;
            s_w = s_z * 1812433253u + 1u;
        }

        /// <summary>From 0 to 1, both included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        /// <summary>From min up to, not including, max (min when they are equal).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
                return minInclusive;
            if (minInclusive > maxExclusive)
                return maxExclusive + 1 + (int)(Next() % (uint)(minInclusive - maxExclusive));
            return minInclusive + (int)(Next() % (uint)((long)maxExclusive - minInclusive));
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        private static uint Next()
        {
            uint t = s_x ^ (s_x << 11);
            s_x = s_y;
            s_y = s_z;
            s_z = s_w;
            s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
            return s_w;
        }
    }
}
