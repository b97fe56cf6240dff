using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns the needles the cockpit carries as named sub-nodes: speedometer type
/// 35 from the engine's wheel speed and tachometer type 36 from its rpm.
/// </summary>
public sealed class I76CockpitGauges : MonoBehaviour
{
    private sealed class Needle
    {
        public int Type;
        public Transform Node;
        public Quaternion Base;
    }

    private readonly List<Needle> needles = new List<Needle>();
    private I76Engine engine;

    public const int SpeedType = 35;
    public const int TachType = 36;

    /// <summary>Full scale of the speedometer in wheel speed units.</summary>
    private const float SpeedMax = 150f;

    /// <summary>Needle degrees per speed unit.</summary>
    private const float SpeedDegrees = 1.8533334f;

    /// <summary>Full scale of the tachometer.</summary>
    private const float RpmMax = 8400f;

    /// <summary>Needle degrees per rpm.</summary>
    private const float RpmDegrees = 0.028125f;

    public void Add(int p_type, Transform p_node)
    {
        // The needle's pose as loaded is its zero; the turn is applied on top of it each frame.
        needles.Add(new Needle { Type = p_type, Node = p_node, Base = p_node.localRotation });
    }

    public void Bind(I76Engine p_engine)
    {
        engine = p_engine;
    }

    private static float Wrap(float p_degrees)
    {
        // Above 180 degrees the angle is taken the short way round; 278 becomes -82, and the
        // quaternion turn is the same.
        return p_degrees > 180f ? p_degrees - 360f : p_degrees;
    }

    private void LateUpdate()
    {
        // Needles stay where they are until an engine is bound.
        if (engine == null)
        {
            return;
        }

        foreach (Needle needle in needles)
        {
            float degrees;

            if (needle.Type == SpeedType)
            {
                float speed = engine.WheelSpeed;
                if (speed > SpeedMax) speed = SpeedMax;
                if (speed < 0f) speed = 0f;
                degrees = Wrap(speed * SpeedDegrees);
            }
            else
            {
                float rpm = engine.Rpm;
                if (rpm > RpmMax) rpm = RpmMax;
                degrees = Wrap(rpm * RpmDegrees);
            }

            needle.Node.localRotation = needle.Base * Quaternion.AngleAxis(degrees, Vector3.up);
        }
    }
}
