// Stand-in for Unity: UnityEngine.Animations constraints. They keep their sources and settings;
// nothing is animated here, so they don't move their transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    [Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }

    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public abstract class Constraint : Behaviour
    {
        private List<ConstraintSource> m_sources = new List<ConstraintSource>();

        public bool constraintActive { get; set; }
        public bool locked { get; set; }
        public float weight { get; set; } = 1f;
        public int sourceCount => m_sources.Count;

        public void SetSources(List<ConstraintSource> sources)
        {
            m_sources.Clear();
            m_sources.AddRange(sources);
        }

        public void GetSources(List<ConstraintSource> sources)
        {
            sources.Clear();
            sources.AddRange(m_sources);
        }

        public int AddSource(ConstraintSource source)
        {
            m_sources.Add(source);
            return m_sources.Count - 1;
        }

        public void RemoveSource(int index) => m_sources.RemoveAt(index);

        internal override void ResetCopy()
        {
            m_sources = new List<ConstraintSource>(m_sources);
        }
        public ConstraintSource GetSource(int index) => m_sources[index];
        public void SetSource(int index, ConstraintSource source) => m_sources[index] = source;
    }

    public sealed class PositionConstraint : Constraint
    {
        public Vector3 translationOffset { get; set; }
        public Vector3 translationAtRest { get; set; }
        public Axis translationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;
    }

    public sealed class RotationConstraint : Constraint
    {
        public Vector3 rotationOffset { get; set; }
        public Vector3 rotationAtRest { get; set; }
        public Axis rotationAxis { get; set; } = Axis.X | Axis.Y | Axis.Z;
    }

    public sealed class LookAtConstraint : Constraint
    {
        public Vector3 rotationOffset { get; set; }
        public Vector3 rotationAtRest { get; set; }
        public float roll { get; set; }
        public bool useUpObject { get; set; }
        public Transform worldUpObject { get; set; }
    }
}
