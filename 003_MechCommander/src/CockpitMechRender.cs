/*
 * Adapts a MechPilot to the cockpit interface. Heat, jump fuel, speed, velocity, ground height,
 * position, object Y, torso angles, heading, target, route, aim range and throttle come from the
 * pilot's Render values. Power state, flags, delta heat, autopilot, selected weapon, config and
 * height come straight from its Sim object.
 */
using Demech2;

/// <summary>
/// Mech readouts for the cockpit: display values come from the pilot's render state,
/// the rest straight from the simulation.
/// </summary>
public sealed class CockpitMechRender : ICockpitMech
{
	public readonly MechPilot Pilot;
	public CockpitMechRender(MechPilot p_pilot) => Pilot = p_pilot;

	public int PowerState => Pilot.Sim.PowerState;
	public int PlayerFlags =>  Pilot.Sim.PlayerFlags;
	/// <summary>
	/// Flags is the only writable member here, and a write goes straight into the simulation's
	/// m_flags rather than into any render copy.
	/// </summary>
	public int Flags { get => Pilot.Sim.m_flags; set => Pilot.Sim.m_flags = value; }
	public int Heat => Pilot.RenderHeat;
	public int DeltaHeat => Pilot.Sim.m_deltaHeat;
	public int Autopilot => Pilot.Sim.m_autopilot;
	public int SelectedWeapon => Pilot.Sim.m_selectedWeapon;
	public int JumpFuel => Pilot.RenderJumpFuel;
	public MechConfig Config => Pilot.Sim.m_config;
	public int SpeedValue => Pilot.RenderSpeedValue;
	/// <summary>
	/// Computed from the render velocity, not the simulation's, so it agrees with the Velocity
	/// property below.
	/// </summary>
	public int VelocityLength => ApproxLen.ApproximateVectorLength(Velocity.x, Velocity.y, Velocity.z);
	public UnityEngine.Vector3Int Velocity => Pilot.RenderVelocity;
	public int Height => Pilot.Sim.Height;
	public int GroundHeight => Pilot.RenderGroundHeight;
	public UnityEngine.Vector3Int Position => Pilot.RenderPosition;
	public int ObjectY => Pilot.RenderObjectY;
	public int TorsoTwist => Pilot.RenderTorsoTwist;
	public int TorsoPitch => Pilot.RenderTorsoPitch;
	public int HeadingFixed => Pilot.RenderHeadingFixed;
	public PlayerTargetInfo Target => Pilot.RenderTarget;
	public PlayerTargetInfo Route => Pilot.RenderRoute;
	public int AimRange => Pilot.RenderAimRange;
	public int Throttle => Pilot.RenderThrottle;
}
