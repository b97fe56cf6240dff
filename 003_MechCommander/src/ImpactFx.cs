/// <summary>What a weapon's hit shows besides its explosion: electric arcs crawling out from the
/// point it struck.</summary>
public sealed class ImpactFx
{
    /// <summary>The arcs take the explosion shape's place, which is then hidden.</summary>
    public bool ReplaceShape;
    public int Arcs = 5;
    public float Seconds = 0.6f;
    /// <summary>How far an arc reaches, in metres.</summary>
    public float Length = 2.5f;
}
