using UnityEngine;

/// <summary>
/// One contact handed to a car's sim: from its own terrain probes, or from the collision
/// world against another car or a placed object.
/// </summary>
public struct I76Contact
{
    public bool Active;
    /// <summary>Seconds into the step at which the contact was made.</summary>
    public float Time;
    /// <summary>The contact point in the car's own frame.</summary>
    public Vector3 Point;
    /// <summary>The car's velocity into the contact, reversed.</summary>
    public Vector3 Against;
    /// <summary>The surface normal, pointing away from what was hit.</summary>
    public Vector3 Normal;
    /// <summary>The velocity of what was hit.</summary>
    public Vector3 Velocity;
    /// <summary>The other car's sim; null for terrain and objects.</summary>
    public I76VehicleSim Car;
    /// <summary>The placed object hit, when it was one.</summary>
    public Transform Object;
    /// <summary>The object class of what was hit (1 a car, 9 a helicopter, otherwise the placed object's class).</summary>
    public int Class;
    /// <summary>The other car's mass; 0 for terrain and objects.</summary>
    public float Mass;
}
