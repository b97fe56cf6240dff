// Stand-in for Unity: UnityEngine.Animations constraints. They keep their sources and settings;
// nothing is animated here, so they don't move their transforms.
using System.Collections.Generic;

namespace UnityEngine.Animations
{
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

        public void SetSources(List<ConstraintSource> sources)
        {
            m_sources.Clear();
            m_sources.AddRange(sources);
        }

        internal override void ResetCopy()
        {
            base.ResetCopy();
            m_sources = new List<ConstraintSource>(m_sources);
        }
    }

    public sealed class PositionConstraint : Constraint
    {
        public Vector3 translationOffset { get; set; }
        public Vector3 translationAtRest { get; set; }
    }

    public sealed class RotationConstraint : Constraint
    {
        public Vector3 rotationOffset { get; set; }
        public Vector3 rotationAtRest { get; set; }
    }

    public sealed class LookAtConstraint : Constraint
    {
        public Vector3 rotationOffset { get; set; }
        public Vector3 rotationAtRest { get; set; }
        public float roll { get; set; }
        public bool useUpObject { get; set; }
    }
}
