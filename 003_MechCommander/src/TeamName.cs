/// <summary>
/// Whose side a player or thing is on, seen from the local player, as the sides are counted
/// (SceneModel.PlayerSide). Enemy and Neutral are the Demech2 TerrainSide values; the local
/// player's own star takes the friendly side's 0, as the mech configs read it, so a star allied
/// to it has a value of its own.
/// </summary>
public static class TeamName
{
    public const int Player = 0;
    public const int Enemy = 1;
    public const int Neutral = 2;
    public const int Friendly = 3;
}
