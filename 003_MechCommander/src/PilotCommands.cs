using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// <summary>PilotCommand values a human pilot issued this microstep, waiting to be
/// copied into every remote replica as well as onto the pilot who issued them.</summary>
public static class PilotCommands
{
    /// <summary>
    /// Commands past 32 within one step are dropped without notice.
    /// </summary>
    const int MaxPending = 32;

    /// <summary>
    /// Filled by Issue and emptied by Drain, once per captured input.
    /// </summary>
    static readonly List<(PilotCommand Command, int Arg)> s_pending = new List<(PilotCommand, int)>();

    /// <summary>A pilot command: in lockstep it waits for the next captured input; otherwise
    /// it runs straight on the local mech, and is kept for sending when the match sends commands.</summary>
    public static void Issue(PilotCommand p_command, int p_arg)
    {
        // Replays issue nothing: recorded bundles already hold their commands.
        if (Lockstep.Current == Lockstep.Mode.Replay) return;
        // One host-timed path for every session: offline is simply a session of one.
        if (Lockstep.Active)
        {
            // In lockstep the command never runs at once: it waits for the next capture and runs
            // on every machine in the same step, the local one included.
            if (Lockstep.LocalSlot >= 0 && s_pending.Count < MaxPending)
                s_pending.Add((p_command, p_arg));
            return;
        }
        // Outside lockstep the command runs at once and is only kept if the match sends commands.
        CombatSession.LocalMech?.RunCommand(p_command, p_arg);
        if (NetMatchDriver.SendsCommands && s_pending.Count < MaxPending)
            s_pending.Add((p_command, p_arg));
    }

    /// <summary>Auto-eject toggle.  Under match rules the global flag is set as well; the
    /// command itself goes out like any other.</summary>
    public static void SetAutoEject(bool p_on)
    {
        // Under match rules the global flag is set here as well as being issued.
        if (CombatSession.NetRules) SimMain.g_autoEject = p_on;
        Issue(PilotCommand.PorAutoEject, p_on ? 1 : 0);
    }

    /// <summary>Everything issued since the last drain; one microstep's remote copies.</summary>
    public static List<(PilotCommand Command, int Arg)> Drain()
    {
        // Returns a copy, so clearing the list does not empty what the caller holds.
        var drained = new List<(PilotCommand, int)>(s_pending);
        s_pending.Clear();
        return drained;
    }

    public static void Clear() => s_pending.Clear();
}
