using Demech2;
using UnityEngine;

/// What the pilot is looking at and the drop command.
public static class PilotTargets
{
    /// <summary>
    /// The target word holds its kind in bits 8 to 11 and the index in the low byte; e.g. 0x205 is
    /// player 5.
    /// </summary>
    private const int TargetTypeMask = 0xF00;
    private const int TargetPlayer = 0x200;
    private const int TargetThing = 0x400;
    private const int TargetIndexMask = 0xFF;

    public static void Drop()
    {
        PilotCommands.Issue(PilotCommand.DropCheck, 0);
    }

    /// The local mech's target index when it is of the asked kind, -1 otherwise.
    public static int TargetedPlayer()
    {
        Mech player = SimMain.LocalMech;
        if (player == null || (player.m_targetInfo.m_target & TargetTypeMask)
            != TargetPlayer)
        {
            return -1;
        }
        // Index range is 0 to 255.
        return player.m_targetInfo.m_target & TargetIndexMask;
    }

    /// <summary>
    /// Same as TargetedPlayer but for things, e.g. 0x40A gives 10.
    /// </summary>
    public static int TargetedThing()
    {
        Mech player = SimMain.LocalMech;
        if (player == null || (player.m_targetInfo.m_target & TargetTypeMask)
            != TargetThing)
        {
            return -1;
        }
        return player.m_targetInfo.m_target & TargetIndexMask;
    }
}
