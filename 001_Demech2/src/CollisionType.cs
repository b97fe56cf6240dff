namespace Demech2
{
    /// <summary>How a shape collides: the value of Shape.CollisionType.</summary>
    public enum CollisionType
    {
        // Faces and terrain are the types Mech.IsStandableShape treats as floor (0 and 5).
        FacesCollision = 0,
        // Not fixed by the code: the box, column, ray-faces and none values.
        CollideWithBox = 1,
        CollideWithColumn = 2,
        RayFacesCollision = 3,
        CollideWithNone = 4,
        TerrainCollision = 5,
        // Mech part shapes; scenery tests skip them (type 6 in the host's segment test).
        UseBottomFaces = 6
    }
}
