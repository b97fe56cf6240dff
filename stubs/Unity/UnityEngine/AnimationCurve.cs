// Stand-in for Unity: AnimationCurve and Keyframe, a curve through keys with Hermite tangents.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_keys.Clone();
            set => m_keys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
        }

        public int length => m_keys.Length;

        public Keyframe this[int index] => m_keys[index];

        /// <summary>Sets a key's tangents from its neighbours' slope; weight is kept for Unity's signature.</summary>
        public void SmoothTangents(int index, float weight)
        {
            Keyframe key = m_keys[index];
            Keyframe before = m_keys[Math.Max(0, index - 1)];
            Keyframe after = m_keys[Math.Min(m_keys.Length - 1, index + 1)];
            float span = after.time - before.time;
            float slope = span > 0f ? (after.value - before.value) / span : 0f;
            key.inTangent = key.outTangent = slope;
            m_keys[index] = key;
        }

        public float Evaluate(float time)
        {
            if (m_keys.Length == 0)
                return 0f;
            // Before the first key and after the last, the end values are held. This matches
            // Unity's default wrap mode, but the stub has no loop or ping-pong modes.
            if (time <= m_keys[0].time)
                return m_keys[0].value;
            Keyframe last = m_keys[m_keys.Length - 1];
            if (time >= last.time)
                return last.value;
            int i = 1;
            while (m_keys[i].time < time)
                i++;
            Keyframe a = m_keys[i - 1], b = m_keys[i];
            float dt = b.time - a.time;
            float t = dt > 0f ? (time - a.time) / dt : 0f;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                   + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }
}
