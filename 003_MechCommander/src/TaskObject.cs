using Demech2;
using UnityEngine;

/// Position, orientation and movement of scene elements as mission scripts drive
/// them. They act on a node's own simulated transform.
public static class TaskObject
{
    /// <summary>
    /// Sets the node's local position directly in simulation units; an object with no simulated
    /// node is left unchanged.
    /// </summary>
    public static void SetPosition(Transform p_obj, long p_x, long p_y, long p_z)
    {
        SimNodes.Of(p_obj)?.SetLocalPosition(new FixVec(p_x, p_y, p_z));
    }

    public static void Move(Transform p_obj, long p_x, long p_y, long p_z)
    {
        SimNodes.Of(p_obj)?.MoveLocal(new FixVec(p_x, p_y, p_z));
    }

    public static void SetRotation(Transform p_obj, long p_x, long p_y, long p_z)
    {
        SimNodes.Of(p_obj)?.SetLocalRotation(SimRotation.Euler(p_x, p_y, p_z),
            Fixed.Rotation(p_x, p_y, p_z));
    }

    /// <summary>
    /// The simulated rotation and the scene quaternion are built from the same three angles so the
    /// two stay in step.
    /// </summary>
    public static void Rotate(Transform p_obj, long p_x, long p_y, long p_z)
    {
        SimNodes.Of(p_obj)?.RotateLocal(SimRotation.Euler(p_x, p_y, p_z),
            Fixed.Rotation(p_x, p_y, p_z));
    }

    /// <summary>
    /// Returns the fixed-point atan2 as a float, so headings agree with the simulation rather than
    /// with Mathf.Atan2.
    /// </summary>
    public static float Atan2(float p_x, float p_z)
    {
        return FloatMath.FixedAtan2(p_x, p_z);
    }
}
