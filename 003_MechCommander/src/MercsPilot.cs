/// <summary>
/// A pilot of the unit: the registered player or a hired one.
/// </summary>
public sealed class MercsPilot
{
    /// <summary>Drawn from MercsMechs.NextId, so pilots and mechs never share one.</summary>
    public int Id;
    public string Name = "";
    /// <summary>The Id of the mech the pilot sits in, -1 for none.</summary>
    public int Mech = -1;
    public bool IsPlayer;
    /// <summary>Eight skills, -1 where unset.</summary>
    public readonly int[] Skills = new int[8];
}
