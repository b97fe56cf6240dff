/*
 * Declares the handle used to move, rotate, show, detach and measure one scene object, and to read
 * or write its node pose as a FixVec position plus a long rotation array.
 */
using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// A scene object's transform, bounds, visibility and node pose.
    /// </summary>
    public interface ISceneObject
    {
        Transform Transform { get; }
        Vector3 Center { get; }
        float Radius { get; }
        bool Shown { get; }
        Vector3 Position { get; }
        void SetPosition(Vector3 p_units);
        void SetRotation(Quaternion p_rotation);
        void Show(bool p_shown);
        void Detach();
        float GetBounds(out Vector3 p_center);
        bool GetNodePose(out FixVec p_position, out long[] p_rotation);
        bool SetNodePose(FixVec p_position, long[] p_rotation, Quaternion p_turn);
        Shape Shape { get; }
    }
}
