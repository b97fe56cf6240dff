/*
 * Gives missions and worlds extension state created on first access, and sends objective queries
 * to the combat session's scene model when Mercenaries objectives are on. Each override checks
 * SceneModel.MercsObjectives first: bool hooks return false when it is off, and object hooks fall
 * back to the base rules. The world's Mercs stack word carries a LOOP counter from LoopEnded to
 * the next LoopStart. SpareState reads objective indices beyond the mission's own list from the
 * spare array.
 */
using Demech2;

/* Mission-side extension state. */
public sealed class MissionExt
{
    public int m_affiliation;
    /// <summary>
    /// Indexed by the objective number itself, not by its offset past the mission's list; a null
    /// entry reads as state 0.
    /// </summary>
    public readonly MissionObjective[] m_spare = new MissionObjective[48];
}

public sealed class WorldExt
{
    public int m_mercsStackWord;
}

public static class ObjectiveExtensions
{
    public static MissionExt X(this MissionTable p_mission)
    {
        // Created and stored on first access; any other object already in m_ext makes the cast
        // throw.
        return (MissionExt)(p_mission.m_ext ?? (p_mission.m_ext = new MissionExt()));
    }

    public static WorldExt X(this World p_world)
    {
        return (WorldExt)(p_world.m_ext ?? (p_world.m_ext = new WorldExt()));
    }
}

/* The objective rules: Mercenaries objectives are answered by the
 * combat session's scene model, other editions use the base rules. */
public sealed class EditionObjectiveRules : ObjectiveRules
{
    private static SceneModel World
    {
        get { return CombatSession.World; }
    }

    private static bool Mercs
    {
        get { return SceneModel.MercsObjectives; }
    }

    public override bool TeamNearTarget(int p_target, int p_team, out bool p_near)
    {
        // p_near stays false whenever the hook declines.
        p_near = false;
        if (!Mercs)
        {
            return false;
        }
        p_near = World.MercsIsTeamNearTarget(p_target, p_team);
        return true;
    }

    public override MissionObjective Slot(World p_world, int p_star, int p_index)
    {
        return Mercs ? World.MercsSlot(p_star, p_index) : base.Slot(p_world, p_star, p_index);
    }

    public override bool Announce(MissionObjective p_objective, int p_state)
    {
        if (!Mercs)
        {
            return false;
        }
        // Only state 5, using the success sound, or state 6, using the fail sound, supplies a
        // sound id; other states pass null with the announcement text.
        string t_success = p_state == 5 ? p_objective.m_successSound : null;
        string t_failed = p_state == 6 ? p_objective.m_failSound : null;
        MissionSpeech.SayLine(t_state(), SceneModel.MercsAnnouncement(p_objective, p_state));
        string t_state() { return t_success != null ? t_success : t_failed; }
        return true;
    }

    public override bool AnnounceMissionResult(World p_world, int p_star, int p_status)
    {
        if (!Mercs)
        {
            return false;
        }
        // Statuses 2, 3 and 4 speak success, failure or time-out. Any other status says nothing
        // but still returns true.
        if (p_status == 2)
        {
            MissionSpeech.SayLine(p_world.m_missions[p_star].m_successSound, "Mission successful");
        }
        else if (p_status == 3)
        {
            MissionSpeech.SayLine(p_world.m_missions[p_star].m_failSound, "Mission failed");
        }
        else if (p_status == 4)
        {
            MissionSpeech.SayLine("BET68", "Mission time exceeded");
        }
        return true;
    }

    public override bool SpareState(MissionTable p_mission, int p_objective, out int p_state)
    {
        p_state = 0;
        // Only indices past the mission's own objectives and inside the 48-entry array apply. For
        // example, with 10 objectives index 12 reads m_spare[12], while 5 or 48 return false.
        if (!Mercs || p_mission == null || p_objective < p_mission.m_objectives.Count
            || p_objective >= p_mission.X().m_spare.Length)
        {
            return false;
        }
        p_state = p_mission.X().m_spare[p_objective] != null ? p_mission.X().m_spare[p_objective].m_state : 0;
        return true;
    }

    public override MissionTable TargetMissionOf(World p_world, MissionObjective p_objective)
    {
        return Mercs ? World.MercsTargetMissionOf(p_objective) : base.TargetMissionOf(p_world, p_objective);
    }

    public override MissionObjective TargetObjectiveOf(World p_world, MissionObjective p_objective)
    {
        return Mercs ? World.MercsTargetObjectiveOf(p_objective) : base.TargetObjectiveOf(p_world, p_objective);
    }

    /* The LOOP stack word lives in world state. */
    public override int LoopStart(World p_world)
    {
        // Starts from 0 outside Mercs; in Mercs it resumes from the counter last stored by
        // LoopEnded.
        return Mercs ? p_world.X().m_mercsStackWord : 0;
    }

    public override void LoopEnded(World p_world, int p_counter)
    {
        if (Mercs)
        {
            p_world.X().m_mercsStackWord = p_counter;
        }
    }

    public override bool ClearAnnounced(World p_world, int p_index)
    {
        if (!Mercs)
        {
            return false;
        }
        World.MercsClearAnnounced(p_index);
        return true;
    }

    public override bool LinesCarryText
    {
        // Follows the host variant, not the objectives flag that the other hooks use.
        get { return EditionHost.Variant.IsMercenaries; }
    }
}
