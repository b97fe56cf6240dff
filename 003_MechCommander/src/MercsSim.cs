/// <summary>The Mercenaries sim: it runs while Mercenaries is the game, from the same handoff.</summary>
public static class MercsSim
{
    public static bool Active => MechWarriorGames.Current == MechWarriorGame.Mercenaries;

    /// <summary>The command line of a Mercenaries handoff, or null.</summary>
    public static string CommandLine(byte[] p_cfg)
    {
        return SimHandoff.Parse(p_cfg) ? SimHandoff.CmdLine : null;
    }
}
