using UnityEngine;
using Demech2;

/// <summary>
/// The simulation context of the combat scene: the world, the difficulty, the career record
/// and the combat globals of the running mission.
/// </summary>
/// <remarks>
/// A second mission is a new world in the same context.
/// </remarks>
public static class CombatSession
{
    /// <summary>
    /// The scene's world; there is no world outside the combat scene.
    /// </summary>
    public static SceneModel World { get; private set; }

    /// <summary>
    /// The kills since the session began.
    /// </summary>
    public static int KillCount;

    /// <summary>
    /// Clears the session statics on domain resets.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // End clears the world and the simulation globals, so a reloaded domain starts without a
        // stale mission.
        End();
    }

    /// <summary>
    /// Installs the world, loads the difficulty, resets the career record and the combat
    /// globals, and clears the mech list.
    /// </summary>
    public static void Begin(SceneModel p_world)
    {
        World = p_world;
        // The simulation side of the world is installed with the scene's world, before any mech is
        // registered.
        SimMain.g_world = p_world.Sim;
        SimMain.g_difficulty = MekFile.LoadDifficulty();
        if (NetRules)
        {
            // Net sessions play by the same fixed rules on every peer, with the cheats off.
            DifficultyCfg difficulty = SimMain.g_difficulty;
            // Net rules override whatever the local difficulty file loaded, so every peer plays by
            // the same rules.
            difficulty.m_invulnerable = difficulty.m_unlimitedAmmo = false;
            difficulty.m_splashDamage = difficulty.m_collisionDamage = difficulty.m_heatTracking = true;
            difficulty.m_enemySkill = NetEnemySkill;
            Mech.g_lairdoCheat = false;
            Mech.g_zombieCheat = false;
            Mech.g_infiniteJumpFuel = false;
        }
        Career = new CareerRecord();
        MercsSalvageCapture.Reset();
        // Players are counted into slots 0 to 2 by side and things into 3 to 5; sides outside
        // these three are not counted.
        for (int i = 0; i < p_world.Players.Count; i++)
        {
            switch (p_world.PlayerSide(i))
            {
                case TeamName.Player: Career.SideCounts[0]++; break;
                case TeamName.Friendly: Career.SideCounts[1]++; break;
                case TeamName.Enemy: Career.SideCounts[2]++; break;
            }
        }
        for (int i = 0; i < p_world.GameThings.Count; i++)
        {
            switch (p_world.ThingSide(i))
            {
                case TeamName.Player: Career.SideCounts[3]++; break;
                case TeamName.Friendly: Career.SideCounts[4]++; break;
                case TeamName.Enemy: Career.SideCounts[5]++; break;
            }
        }
        // A fresh mission starts with outcome 1 and no winner (-1) until the end sets them.
        Career.Outcome = 1;
        Career.Winner = -1;
        SimMain.g_mechPoweredUp = false;
        SimMain.g_aimedShape = null;
        SimMain.g_lastHitShooter = -1;
        SimMain.g_autoEject = false;
        KillCount = 0;
        SimMain.g_localMechDestroyed = false;
        SimMain.g_ejectStarted = false;
        SimMain.g_hitFadePending = false;
        SimMain.g_hitFadeCount = 0;
        SimMain.g_criticalHeatWarned = false;
        // The mech list is cleared last, after every global that refers to mechs has been reset.
        SimMain.g_mechs.Clear();
    }

    /// <summary>Drops the context between missions.</summary>
    public static void End()
    {
        World = null;
        SimMain.End();
    }

    /// <summary>Registers a brought-up mech.</summary>
    public static void AddMech(MechPilot p_mech)
    {
        SimMain.AddMech(p_mech.Sim);
    }

    /// <summary>The mechs, for iteration foreach, which avoids boxing the enumerator.</summary>
    public static MechPilots Mechs
    {
        // The view holds no state; each read wraps the current simulation list.
        get { return default(MechPilots); }
    }

    public static MechPilot MechOf(int p_index)
    {
        return MechPilot.Of(SimMain.MechOf(p_index));
    }

    /// <summary>The local player's mech.</summary>
    public static MechPilot LocalMech
    {
        get { return MechOf(SimMain.g_localPlayerId); }
    }
    /// <summary>The enemy skill every peer plays with under net rules.</summary>
    public const int NetEnemySkill = 1;
    /// <summary>Whether net rules apply: a net match is running or one is replayed.</summary>
    public static bool NetRules
    {
        // A replay applies net rules when it records a net match, so it reproduces the same
        // outcome.
        get { return NetMatch.Active || Lockstep.ReplayNetRules; }
    }

    /// <summary>The end-of-mission career totals the mission-end reporting reads.</summary>
    public static CareerRecord Career = new CareerRecord();
}

/// <summary>
/// The mechs: a struct view over the simulation list, so foreach does not allocate an
/// enumerator or an array per iteration.
/// </summary>
public readonly struct MechPilots
{
    public struct Enumerator
    {
        private System.Collections.Generic.List<Mech>.Enumerator inner;
        public Enumerator(System.Collections.Generic.List<Mech>.Enumerator p_inner)
        {
            inner = p_inner;
        }
        /// <summary>
        /// Each mech is wrapped as it is reached, so nothing is allocated up front.
        /// </summary>
        public MechPilot Current { get { return MechPilot.Of(inner.Current); } }
        public bool MoveNext()
        {
            return inner.MoveNext();
        }
    }

    public int Count { get { return SimMain.g_mechs.Count; } }
    public MechPilot this[int p_index] { get { return MechPilot.Of(SimMain.g_mechs[p_index]); } }
    public Enumerator GetEnumerator()
    {
        return new Enumerator(SimMain.g_mechs.GetEnumerator());
    }
}
