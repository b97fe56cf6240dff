namespace Demech2
{
    /// <summary>Which side a player or thing is on, as seen by a viewer.</summary>
    public enum TerrainSide
    {
        // 0, 1 and 2 as Teams (side 2 is the fallback) and the hit counters read them.
        Friendly = 0,
        Enemy = 1,
        Neutral = 2
    }
}
