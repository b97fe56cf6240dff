/*
 * Recognises cheat words typed while Ctrl, Alt and Shift are held, and also runs them from the
 * console through Run. Update keeps the last letters typed during a live, unpaused mission and
 * calls Apply when they end with an entry of Codes; Run checks the same conditions and returns a
 * message instead of acting. Apply flips difficulty flags and static toggles, here and on other
 * systems, and reports through Say. Say writes to the console callback while Run holds it and to
 * the in-game overlay otherwise.
 */
using System;
using Demech2;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class CheatCodes : MonoBehaviour
{
	/// <summary>
	/// The longest code has 11 letters, so keeping 15 is enough to match any code as a suffix.
	/// </summary>
	private const int TypedLength = 15;

	public static bool FrontViewForRear;

	public static bool FrameOutlineParts;

	public static bool ShowBoundingSpheres;

	public static bool TimeCompressionKey;

	/// <summary>
	/// Codes still allowed during lockstep or MekNet play; all others are refused there.
	/// </summary>
	private static readonly string[] ViewOnly = new string[9] { "dei", "dorcs", "front", "fuck", "shit", "michelin", "tinkerbell", "xray", "hangaround" };

	public static readonly string[] Codes = new string[23]
	{
		"blorb", "lemmy", "cia", "coldmiser", "dei", "dorcs", "enolagay", "flygirl", "front", "fuck",
		"gankem", "hangaround", "icanthackit", "idkfa", "lairdo", "meepmeep", "michelin", "mightymouse", "shit", "tinkerbell",
		"xray", "zmak", "zombie"
	};

	/// <summary>
	/// Letters typed during the current chord hold, trimmed to the last TypedLength.
	/// </summary>
	private string typed = "";

	/// <summary>
	/// Console output target, set only while Run is inside Apply.
	/// </summary>
	private static Action<string> s_sink;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		// Clears the toggles at subsystem registration so every play session starts with them off.
		TimeCompressionKey = false;
		ShowBoundingSpheres = false;
		FrameOutlineParts = false;
		FrontViewForRear = false;
		Mech.g_infiniteJumpFuel = false;
		Mech.g_zombieCheat = false;
		Mech.g_lairdoCheat = false;
	}

	public static bool Entering
	{
		get
		{
			Keyboard current = Keyboard.current;
			if (current != null && current.ctrlKey.isPressed && current.altKey.isPressed)
			{
				return current.shiftKey.isPressed;
			}
			return false;
		}
	}

	public static Keyboard GameKeyboard
	{
		get
		{
			// Game input sees no keyboard while the cheat chord is held or the console blocks, so
			// cheat letters do not also act as game keys.
			if (Entering || DevConsole.Blocking)
			{
				return null;
			}
			return Keyboard.current;
		}
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Create()
	{
		// Hidden host that survives scene changes, created once after the first scene loads.
		GameObject gameObject = new GameObject("Cheat Codes")
		{
			hideFlags = HideFlags.HideInHierarchy
		};
		UnityEngine.Object.DontDestroyOnLoad(gameObject);
		gameObject.AddComponent<CheatCodes>();
	}

	private void Update()
	{
		Keyboard current = Keyboard.current;
		if (current == null)
		{
			return;
		}
		if (!Entering)
		{
			// Releasing the chord discards partial input, so a code must be typed within one hold.
			typed = "";
			return;
		}
		// Letters are ignored, not buffered, outside a running unpaused mission.
		if (!(CombatSession.World == null) && CombatSession.Mechs.Count != 0 && !SimMenus.Paused)
		{
			for (Key key = Key.A; key <= Key.Z; key++)
			{
				if (!current[key].wasPressedThisFrame)
				{
					continue;
				}
				// Maps Key.A..Key.Z to 'a'..'z'; the check runs after every letter, so a code
				// fires on its last letter, e.g. "xblorb" matches "blorb".
				typed += (char)(97 + (key - Key.A));
				if (typed.Length > TypedLength)
				{
					typed = typed.Substring(typed.Length - TypedLength);
				}
				// The first entry of Codes that is a suffix wins; the buffer is not cleared, so
				// later letters may complete another code.
				string text = Array.Find(Codes, typed.EndsWith);
				if (text != null)
				{
					Apply(text);
				}
			}
		}
	}

	private static void Say(string p_text, int p_duration = 362, int p_priority = 50)
	{
		if (s_sink != null)
		{
			s_sink(p_text);
		}
		else
		{
			TimedOverlays.ShowInGameMessage(p_text, 1, p_duration, p_priority);
		}
	}

	public static string Run(string p_code, Action<string> p_print)
	{
		if (Array.IndexOf(Codes, p_code) < 0)
		{
			return "Unknown cheat: " + p_code;
		}
		if (CombatSession.World == null || CombatSession.Mechs.Count == 0 || SimMenus.Paused)
		{
			return "Cheats work only in a mission";
		}
		if ((Lockstep.Active || NetMatch.Active) && Array.IndexOf(ViewOnly, p_code) < 0)
		{
			// The refusal names MekNet when a net match is running, and lockstep otherwise.
			if (!NetMatch.Active)
			{
				return "Not in lockstep";
			}
			return "Not in a MekNet match";
		}
		// Output goes to p_print only for this call; finally restores the overlay path even if
		// Apply throws.
		s_sink = p_print;
		try
		{
			Apply(p_code);
		}
		finally
		{
			s_sink = null;
		}
		return null;
	}

	private static void Apply(string p_code)
	{
		// Repeats the network check because Update calls Apply without going through Run.
		if ((Lockstep.Active || NetMatch.Active) && Array.IndexOf(ViewOnly, p_code) < 0)
		{
			return;
		}
		DifficultyCfg difficulty = SimMain.g_difficulty;
		switch (p_code)
		{
		case "blorb":
			difficulty.m_invulnerable = !difficulty.m_invulnerable;
			Say(difficulty.m_invulnerable ? "Invulnerability ON" : "Invulnerability OFF");
			break;
		case "lemmy":
			// lemmy sets these outright instead of toggling them, so repeating it changes nothing.
			difficulty.m_invulnerable = true;
			difficulty.m_unlimitedAmmo = true;
			difficulty.m_heatTracking = false;
			if (PlayerSteering.Local != null)
			{
				PlayerSteering.Local["grant_jump_jets"] = 1;
			}
			Mech.g_infiniteJumpFuel = true;
			Say("Invulnerable, Lot's o' Ammo, No Heat, & Jets");
			break;
		case "cia":
			difficulty.m_unlimitedAmmo = !difficulty.m_unlimitedAmmo;
			Say(difficulty.m_unlimitedAmmo ? "Unlimited Ammo ON" : "Unlimited Ammo OFF");
			break;
		case "coldmiser":
			difficulty.m_heatTracking = !difficulty.m_heatTracking;
			Say(difficulty.m_heatTracking ? "Heat tracking ON" : "Heat tracking OFF");
			break;
		case "dei":
			Say("F E I F");
			break;
		case "dorcs":
			Dorcs.ShowDorcs();
			Say("You asked for it!");
			break;
		case "enolagay":
		{
			int num2 = PilotTargets.TargetedPlayer();
			MechPilot mechPilot = CombatSession.MechOf(num2);
			// Without a targeted player nothing happens and nothing is printed.
			if (num2 >= 0 && mechPilot != null)
			{
				Effects.StartNuke(mechPilot.Sim.ObjectPosition);
			}
			break;
		}
		case "flygirl":
			if (PlayerSteering.Local != null)
			{
				PlayerSteering.Local["grant_jump_jets"] = 1;
			}
			Say("Jumpjets");
			break;
		case "front":
			FrontViewForRear = !FrontViewForRear;
			Say(FrontViewForRear ? "forward view instead of rear ON" : "forward view instead of rear OFF");
			break;
		case "fuck":
		case "shit":
			Say("Freebirth vulgarity will not be tolerated!");
			break;
		case "gankem":
		{
			int num = PilotTargets.TargetedPlayer();
			if (num >= 0)
			{
				// The kill is credited to the local player.
				CombatSession.MechOf(num)?.Sim.KillMech(SimMain.g_localPlayerId);
			}
			break;
		}
		case "hangaround":
			MissionEnd.TimerStopped = !MissionEnd.TimerStopped;
			if (MissionEnd.TimerStopped)
			{
				Say("That's better........", 181);
			}
			else
			{
				Say("Now how do I win!", 181);
			}
			break;
		case "icanthackit":
			Objectives.g_forceMissionSuccess = true;
			break;
		case "idkfa":
			Say("This ain't DOOM, Bub.", 362, 80);
			GameKeys.RunGameKey(59);
			break;
		case "lairdo":
			Mech.g_lairdoCheat = !Mech.g_lairdoCheat;
			Say("ATTENTION ENEMIES: Don't mess with the blimp.", 181);
			break;
		case "meepmeep":
			TimeCompressionKey = !TimeCompressionKey;
			Say(TimeCompressionKey ? "Time Compression key enabled" : "Time Compression key disabled", 181);
			break;
		case "michelin":
			FrameOutlineParts = !FrameOutlineParts;
			// Both flags flip together from their own current values, so they stay in step only if
			// nothing else sets one of them.
			ShowBoundingSpheres = !ShowBoundingSpheres;
			Say("bounding spheres");
			break;
		case "mightymouse":
			Mech.g_infiniteJumpFuel = !Mech.g_infiniteJumpFuel;
			Say(Mech.g_infiniteJumpFuel ? "Infinite Jumpjet juice ON" : "Infinite Jumpjet juice OFF");
			break;
		case "tinkerbell":
			Eyepoint.SetViewMode(2);
			Cockpit.MapFollowsFreeEye = true;
			Say("Free-eye mode ON");
			break;
		case "xray":
			SystemSettings.SetWireframe(2);
			Say("X-Ray vision enabled");
			break;
		case "zmak":
			SimLoop.TimeExpansion = !SimLoop.TimeExpansion;
			Say(SimLoop.TimeExpansion ? "Time expansion enabled" : "Time expansion disabled");
			break;
		case "zombie":
			Mech.g_zombieCheat = !Mech.g_zombieCheat;
			Say(Mech.g_zombieCheat ? "Zombies ON" : "Zombies OFF");
			break;
		}
	}
}
