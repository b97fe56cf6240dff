/*
 * Converts integer coordinates and angles into calls on the simulated node: MoveObj builds the
 * vector with FixVec.FromUnits, and RotateObj passes both a SimRotation and the matching
 * Quaternion. An object that SimNodes.Of does not resolve is skipped by the ?. operator.
 */
using Demech2;
using UnityEngine;

/// Unity bindings for moving and turning a simulated object.
public static class SimObject
{
    /// Simulation units per scene metre.
    public const float UnitsPerMetre = 100f;

    public static void MoveObj(Transform p_obj, int p_x, int p_y, int p_z)
    {
        SimNodes.Of(p_obj)?.MoveLocal(FixVec.FromUnits(p_x, p_y, p_z));
    }

    public static void RotateObj(Transform p_obj, int p_angleX, int p_angleY, int p_angleZ)
    {
        SimNodes.Of(p_obj)?.RotateLocal(
            SimRotation.Euler(p_angleX, p_angleY, p_angleZ),
            Angles(p_angleX, p_angleY, p_angleZ));
    }

    public static Quaternion Angles(int p_angleX, int p_angleY, int p_angleZ)
    {
        return Fixed.Rotation(p_angleX, p_angleY, p_angleZ);
    }
}
