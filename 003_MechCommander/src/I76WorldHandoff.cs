using System.Collections.Generic;

using UnityEngine;

/// <summary>Statics that carry choices and results between the front-end screens and the
/// level: the chosen mission, vehicle configuration and driver going in, and the outcome and
/// the player's part and weapon health coming out.</summary>
public static class I76WorldHandoff
{
	public static string Mission;
	public static string VcfName;
	public static string Driver;

	/// <summary>Shell result codes a level can set.</summary>
	public const int ShellTrip = 2;
	public const int ShellInstantMelee = 3;
	public const int ShellAutoMelee = 4;

	/// <summary>True while the shell result is an instant melee.</summary>
	public static bool Melee
	{
		// Only the instant melee code counts; ShellAutoMelee leaves this false.
		get { return ShellResult == ShellInstantMelee; }
	}

	/// <summary>The shell's result code.</summary>
	public static int ShellResult;

	/// <summary>The vehicle configuration data handed to the level; null when none was
	/// set.</summary>
	public static byte[] Vcf;
	public static int Outcome;
	public static bool ExitGame;
	public static bool Won;
	public static string ScoreName;

	/// <summary>The player's part healths captured at level exit, each divided by four:
	/// [0] engine, [1] brakes, [2] suspension, [3-8] wheels 1-6; -1 for a part the ride
	/// lacks. Null when no player was captured.</summary>
	public static int[] PartHealth;

	/// <summary>Indices into PartHealth: engine, brakes, suspension, then the six wheels.</summary>
	public const int VsfEngine = 0;

	public const int VsfBrakes = 1;

	public const int VsfSuspension = 2;

	public const int VsfTires = 3;

	public const int VsfSlots = 9;

	/// <summary>
	/// The player's parts hold this many times the shell's health in the level (I76CarDamage):
	/// Capture stores health divided by this, so 403 becomes 100, and ApplyStart multiplies the
	/// snapshot back.
	/// </summary>
	public const int PlayerPartDivisor = 4;

	/// <summary>Each mounted weapon's health at level exit, keyed by hardpoint id.</summary>
	public static readonly Dictionary<int, int> WeaponHealth = new Dictionary<int, int>();

	/// <summary>The weapon health snapshot, keyed by hardpoint id, that ApplyStart puts on the
	/// player's weapons.</summary>
	public static readonly Dictionary<int, int> StartWeaponHealth = new Dictionary<int, int>();

	/// <summary>Clears the statics so each play session starts clean.</summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Driver = null;
		VcfName = null;
		Mission = null;
		ShellResult = 0;
		Vcf = null;
		Outcome = 0;
		ExitGame = false;
		Won = false;
		ScoreName = null;
		PartHealth = null;
		WeaponHealth.Clear();
		StartPartHealth = null;
		StartWeaponHealth.Clear();
	}

	/// <summary>The part health snapshot, in PartHealth's layout, that ApplyStart puts on the
	/// player's parts; null when there is none.</summary>
	public static int[] StartPartHealth;

	/// <summary>Applies the start snapshot to the player's parts and weapons; weapons are
	/// matched by hardpoint id. Does nothing without a snapshot or a player.</summary>
	public static void ApplyStart(I76Combat p_player)
	{
		if (StartPartHealth == null || p_player == null || p_player.Damage == null)
		{
			return;
		}
		foreach (I76Component p in p_player.Damage.Components)
		{
			switch (p.Kind)
			{
				case I76Component.Part.Engine:
					// Assumes StartPartHealth has at least VsfSlots entries, in the same layout
					// Capture produces.
					p.Health = StartPartHealth[I76WorldHandoff.VsfEngine] * PlayerPartDivisor;
					break;
				case I76Component.Part.Brakes:
					p.Health = StartPartHealth[I76WorldHandoff.VsfBrakes] * PlayerPartDivisor;
					break;
				case I76Component.Part.Suspension:
					p.Health = StartPartHealth[I76WorldHandoff.VsfSuspension] * PlayerPartDivisor;
					break;
				case I76Component.Part.Wheel:
					// Wheels outside slots 0-5 have no entry in the layout and keep their health.
					if (p.Slot >= 0 && p.Slot < 6)
					{
						p.Health = StartPartHealth[I76WorldHandoff.VsfTires + p.Slot] * PlayerPartDivisor;
					}
					break;
				case I76Component.Part.Weapon:
					int ratio;
					if (p.Weapon != null && StartWeaponHealth.TryGetValue(p.Weapon.HardpointId, out ratio))
					{
						// The weapon and its component get the same value so the two stay in step.
						p.Health = p.Weapon.Health = ratio;
					}
					break;
			}
		}
	}

	/// <summary>Records the player's part and weapon health at level exit, clearing the
	/// previous capture first.</summary>
	public static void Capture(I76Combat p_player)
	{
		// Cleared before the null check so a level exit without a player leaves no earlier capture
		// behind.
		PartHealth = null;
		WeaponHealth.Clear();
		if (p_player == null || p_player.Damage == null)
		{
			return;
		}
		// Every slot starts at -1, so a part the ride lacks stays -1 after the loop.
		PartHealth = new int[I76WorldHandoff.VsfSlots];
		for (int i = 0; i < I76WorldHandoff.VsfSlots; i++)
		{
			PartHealth[i] = -1;
		}
		foreach (I76Component p in p_player.Damage.Components)
		{
			switch (p.Kind)
			{
				case I76Component.Part.Engine:
					// Integer division truncates, so any health below four is recorded as zero.
					PartHealth[I76WorldHandoff.VsfEngine] = p.Health / PlayerPartDivisor;
					break;
				case I76Component.Part.Brakes:
					PartHealth[I76WorldHandoff.VsfBrakes] = p.Health / PlayerPartDivisor;
					break;
				case I76Component.Part.Suspension:
					PartHealth[I76WorldHandoff.VsfSuspension] = p.Health / PlayerPartDivisor;
					break;
				case I76Component.Part.Wheel:
					if (p.Slot >= 0 && p.Slot < 6)
					{
						PartHealth[I76WorldHandoff.VsfTires + p.Slot] = p.Health / PlayerPartDivisor;
					}
					break;
			}
		}
		// Weapon health by hardpoint id from each mounted slot
		foreach (I76Weapon p in p_player.Slots)
		{
			if (p != null)
			{
				// Null slots are skipped; a repeated hardpoint id keeps the last weapon's health.
				WeaponHealth[p.HardpointId] = p.Health;
			}
		}
	}
}
