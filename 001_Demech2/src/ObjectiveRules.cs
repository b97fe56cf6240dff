/*
 * Holds the default objective rules that Host.Objectives uses. Lookups read the world's mission
 * tables or defer to the Objectives type, and the announcement hooks return false so nothing is
 * announced by default.
 */
using Demech2;
using UnityEngine;
namespace Demech2
{
	public class ObjectiveRules
	{
	public virtual bool TeamNearTarget(int p_target, int p_team, out bool p_near)
	{
		p_near = false;
		return false;
	}
	public virtual MissionObjective Slot(World p_world, int p_star, int p_index)
	{
		// Indexes missions by star and then objectives by position, with no range check of its
		// own.
		return p_world.m_missions[p_star].m_objectives[p_index];
	}
	public virtual bool Announce(MissionObjective p_objective, int p_state)
	{
		return false;
	}
	public virtual bool AnnounceMissionResult(World p_world, int p_star, int p_status)
	{
		return false;
	}
	public virtual bool SpareState(MissionTable p_mission, int p_objective, out int p_state)
	{
		p_state = 0;
		return false;
	}
	public virtual MissionTable TargetMissionOf(World p_world, MissionObjective p_objective)
	{
		// Finds the mission through the objective's m_targetStar rather than through the
		// objective's own mission.
		return Objectives.MissionOf(p_world, p_objective.m_targetStar);
	}
	public virtual MissionObjective TargetObjectiveOf(World p_world, MissionObjective p_objective)
	{
		return Objectives.TargetObjectiveOf(p_world, p_objective);
	}
	public virtual int LoopStart(World p_world)
	{
		// The loop counter starts at 0, and LoopEnded does nothing with it by default.
		return 0;
	}
	public virtual void LoopEnded(World p_world, int p_counter)
	{
	}
	public virtual bool ClearAnnounced(World p_world, int p_index)
	{
		return false;
	}
	public virtual bool LinesCarryText
	{
		get
		{
			return false;
		}
	}
	}
}
