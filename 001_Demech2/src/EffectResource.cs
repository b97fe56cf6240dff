namespace Demech2
{
    /// <summary>Effect types spawned by name.</summary>
    public enum EffectResource
    {
        // Not fixed by the code: 6 is the large camera-taking blast (palette flash 2) of the
        // effect tables.
        GenExplosion = 6
    }
}
