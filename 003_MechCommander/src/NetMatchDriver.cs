using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// <summary>
/// Runs a match's mission in lockstep over the lobby's connections. Every machine simulates the
/// whole match from the same bundles of input: joiners send their pilot's input to the host, the
/// host files it into each step's bundle and sends the bundles out, and every machine runs them
/// in order (Lockstep). So damage, firing and death happen alike everywhere and need no messages
/// of their own; only what one machine decides alone is sent (a won mission, a respawn, the
/// soccer ball). The host starts the steps once every machine has built its world.
/// </summary>
public sealed class NetMatchDriver : MonoBehaviour
{
    /// <summary>Steps between capturing input and running it, for it to reach the host in time.</summary>
    private const int InputDelay = 2;

    private static NetMatchDriver s_driver;
    private static NetLobby s_lobby;
    private static int[] s_slotPlayers = Array.Empty<int>();
    /// <summary>The last step each slot sent input for, for the soccer ball's answers.</summary>
    private static int[] s_lastInput = Array.Empty<int>();
    /// <summary>Respawns to run after a step: the step and the slots.</summary>
    private static readonly List<(int Step, int Slots)> s_respawns = new List<(int, int)>();
    /// <summary>The winner every machine names: the first win the host hears of; -1 until then.</summary>
    private static int s_winner = -1;
    /// <summary>A joiner: the step the host's match ended at, once heard; -1 until then.</summary>
    private static int s_endStep = -1;

    private readonly HashSet<int> loaded = new HashSet<int>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_driver = null;
        s_lobby = null;
        s_slotPlayers = Array.Empty<int>();
        s_lastInput = Array.Empty<int>();
        s_respawns.Clear();
        s_winner = s_endStep = -1;
    }

    /// <summary>Every machine has built its world and the steps run.</summary>
    public bool Begun { get; private set; }

    /// <summary>The loading screen stays up until the match begins.</summary>
    public bool LoadingScreenWaits { get; set; }

    public static bool Started => s_driver != null && s_driver.Begun;
    public static bool Hosting => s_lobby != null && s_lobby.Hosting;
    public static bool Regenerate => s_lobby != null && s_lobby.Regenerate;
    /// <summary>This machine flies no mech, or no longer.</summary>
    public static bool Spectator => Lockstep.LocalSlot < 0;
    public static int StepCount => Lockstep.NextStep;

    // Lockstep runs every mech from the bundles on every machine: nobody follows another
    // machine's moves, damage lands everywhere alike, and no fire or damage needs reporting.
    public static bool FollowsHost => false;
    public static bool DamagesHere => true;
    public static bool SendsCommands => false;
    public static bool SpawnProtected(MechPilot p_mech) => false;
    public static bool FiresByEvent(MechPilot p_mech) => false;
    public static bool BeginDamage() => false;
    public static void MechDamaged(MechPilot p_victim, int p_attacker, int p_damage, int p_section) { }
    public static void EndDamage() { }
    public static void Fired(MechPilot p_mech, int p_slot, int p_target, int p_targetKind, int p_age) { }
    public static bool RewindMechs(int p_ticksAgo, int p_shooter) => false;
    public static void RestoreMechs() { }
    public static void Heated(MechPilot p_victim, int p_heat) { }
    public static void ThingDamaged(int p_owner, int p_thing, int p_kind, int p_damage, FixVec p_at) { }
    public static void LockJam(MechPilot p_victim, int p_ticks) { }

    public static int SlotCount => s_slotPlayers.Length;
    public static int SlotPlayer(int p_slot) => p_slot >= 0 && p_slot < s_slotPlayers.Length ? s_slotPlayers[p_slot] : -1;
    public static int SlotTeam(int p_slot) => s_lobby != null && p_slot >= 0 && p_slot < s_lobby.Match.Count ? s_lobby.Match[p_slot].Team : -1;

    public static MechPilot SlotMech(int p_slot)
    {
        int player = SlotPlayer(p_slot);
        return player >= 0 ? CombatSession.MechOf(player) : null;
    }

    /// <summary>A player target another machine named by its slot.</summary>
    public static int PlayerOfNetTarget(int p_netId) => SlotPlayer(p_netId);

    /// <summary>Before the pilots are made: each slot's player and lockstep's start, this
    /// machine's slot flown from its input.</summary>
    public static void Prepare(SceneModel p_world)
    {
        s_lobby = NetMatch.Lobby;
        s_respawns.Clear();
        s_winner = s_endStep = -1;
        IList<NetLobby.MatchSlot> match = s_lobby.Match;
        s_slotPlayers = new int[match.Count];
        s_lastInput = new int[match.Count];
        for (int slot = 0; slot < match.Count; slot++)
        {
            s_slotPlayers[slot] = NetMatch.PlayerOf(p_world, match[slot]);
            // Every slot's mech is flown from its pilot's input on each peer, as in a replay: the AI is off.
            if (s_slotPlayers[slot] >= 0)
                p_world.Players[s_slotPlayers[slot]].m_aiMode = 0;
        }
        int local = SlotPlayer(s_lobby.LocalSlot) >= 0 ? s_lobby.LocalSlot : -1;
        Lockstep.Begin(s_lobby.Hosting ? Lockstep.Mode.Host : Lockstep.Mode.Joiner, s_slotPlayers, local, InputDelay);
    }

    /// <summary>After the pilots are made: the driver joins the scene and tells the host this
    /// machine is ready.</summary>
    public static NetMatchDriver Begin(GameObject p_host, SceneModel p_world)
    {
        NetMatchDriver driver = p_host.AddComponent<NetMatchDriver>();
        s_driver = driver;
        // Respawns put a mech back where it started.
        for (int slot = 0; slot < SlotCount; slot++)
            SlotMech(slot)?.RememberStart();
        NetLobby lobby = s_lobby;
        Lockstep.BundleBuilt = p_bundle =>
        {
            NetProtocol.Writer w = new NetProtocol.Writer(NetProtocol.PeerMsg.Bundle);
            p_bundle.Write(w);
            lobby.Broadcast(w.ToArray());
        };
        Lockstep.LocalInput = (p_step, p_input) =>
        {
            NetProtocol.Writer w = new NetProtocol.Writer(NetProtocol.PeerMsg.Input).U32((uint)p_step);
            p_input.Write(w);
            lobby.Send(w.ToArray());
        };
        Lockstep.StepChecksum = (p_step, p_hash, p_parts) => AfterStep(p_step);
        if (lobby.Hosting)
            driver.loaded.Add(lobby.LocalSlot);
        else
            lobby.Send(new NetProtocol.Writer(NetProtocol.PeerMsg.Loaded).ToArray());
        return driver;
    }

    private void Update()
    {
        NetLobby lobby = s_lobby;
        if (lobby == null || s_driver != this)
            return;
        if (lobby.State == NetLobby.Phase.Closed)
        {
            Debug.LogWarning("NetMatchDriver: the match's connection is gone");
            s_lobby = null;
            NetMatch.Return(lobby);
            return;
        }
        while (lobby.TryReceive(out int from, out NetProtocol.Reader r))
            Take(lobby, from, r);
        // The host's match is over: it ends here too once this machine has run its steps.
        if (s_endStep >= 0 && Lockstep.NextStep >= s_endStep)
        {
            s_endStep = -1;
            NetMatch.Return();
            return;
        }
        if (!Begun && lobby.Hosting)
        {
            for (int slot = 0; slot < lobby.Match.Count; slot++)
                if (lobby.Connected(slot) && !loaded.Contains(slot))
                    return;
            lobby.Broadcast(new NetProtocol.Writer(NetProtocol.PeerMsg.Go).ToArray());
            Go();
        }
    }

    private void Go()
    {
        Begun = true;
        Lockstep.Running = true;
        Lockstep.MarkSynced();
    }

    private void Take(NetLobby p_lobby, int p_from, NetProtocol.Reader p_r)
    {
        switch ((NetProtocol.PeerMsg)p_r.U8())
        {
            case NetProtocol.PeerMsg.Loaded:
                loaded.Add(p_from);
                break;
            case NetProtocol.PeerMsg.Go:
                Go();
                break;
            case NetProtocol.PeerMsg.Input:
                int step = (int)p_r.U32();
                PilotInput input = PilotInput.Read(p_r);
                if (!p_r.Ok || p_from < 0 || p_from >= s_lastInput.Length)
                    break;
                Lockstep.ReceiveInput(p_from, step, input);
                s_lastInput[p_from] = Math.Max(s_lastInput[p_from], step);
                break;
            case NetProtocol.PeerMsg.Bundle:
                Bundle bundle = Bundle.Read(p_r);
                if (p_r.Ok)
                    Lockstep.ReceiveBundle(bundle);
                break;
            case NetProtocol.PeerMsg.Left:
                Lockstep.SlotLeft(p_from);
                break;
            case NetProtocol.PeerMsg.Success:
                int winner = (int)p_r.U32();
                // The host keeps the first win it hears of and answers a later one with it; a
                // joiner takes the host's word.
                if (p_lobby.Hosting && s_winner >= 0)
                {
                    p_lobby.SendTo(p_from, new NetProtocol.Writer(NetProtocol.PeerMsg.Success).U32((uint)s_winner).ToArray());
                    break;
                }
                s_winner = winner;
                CombatSession.Career.Winner = winner;
                if (p_lobby.Hosting)
                    for (int slot = 0; slot < p_lobby.Match.Count; slot++)
                        if (slot != p_from)
                            p_lobby.SendTo(slot, new NetProtocol.Writer(NetProtocol.PeerMsg.Success).U32((uint)winner).ToArray());
                break;
            case NetProtocol.PeerMsg.Respawn:
                if (p_lobby.Hosting)
                    ScheduleRespawn(1 << p_from);
                else
                {
                    int at = (int)p_r.U32(), slots = p_r.U8();
                    if (p_r.Ok)
                        s_respawns.Add((at, slots));
                }
                break;
            case NetProtocol.PeerMsg.SoccerBall:
                SoccerMatch.OnBall(p_r);
                break;
            case NetProtocol.PeerMsg.SoccerEvent:
                SoccerMatch.OnEvent(p_r);
                break;
            case NetProtocol.PeerMsg.End:
                int end = (int)p_r.U32(), named = (int)p_r.U32();
                if (!p_r.Ok || p_lobby.Hosting)
                    break;
                s_endStep = end;
                s_winner = named;
                CombatSession.Career.Winner = named;
                break;
        }
    }

    /// <summary>This machine's star won: the others hear whose. A win the host already heard of
    /// stands, this machine's own gives way to it.</summary>
    public static void SendSuccessMsg()
    {
        if (s_lobby == null)
            return;
        if (s_winner >= 0)
        {
            CombatSession.Career.Winner = s_winner;
            return;
        }
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.Success).U32((uint)SimMain.g_localPlayerId).ToArray();
        if (s_lobby.Hosting)
        {
            s_winner = SimMain.g_localPlayerId;
            s_lobby.Broadcast(message);
        }
        else
            s_lobby.Send(message);
    }

    /// <summary>The local pilot asks to come back; the host sets the step for every machine.</summary>
    public static void RequestRespawn()
    {
        if (s_lobby == null || !Regenerate || Lockstep.LocalSlot < 0)
            return;
        if (s_lobby.Hosting)
            ScheduleRespawn(1 << Lockstep.LocalSlot);
        else
            s_lobby.Send(new NetProtocol.Writer(NetProtocol.PeerMsg.Respawn).ToArray());
    }

    /// <summary>Every slot's mech stands again (the soccer kickoff); the host decides.</summary>
    public static void SoccerRespawnAll()
    {
        if (Hosting)
            ScheduleRespawn((1 << SlotCount) - 1);
    }

    /// <summary>
    /// The host sets a respawn for the end of the step after the next one: its message goes out
    /// ahead of that step's bundle, so every machine has it before it runs that step.
    /// </summary>
    private static void ScheduleRespawn(int p_slots)
    {
        int at = Lockstep.NextStep + 1;
        s_respawns.Add((at, p_slots));
        s_lobby.Broadcast(new NetProtocol.Writer(NetProtocol.PeerMsg.Respawn).U32((uint)at).U8(p_slots).ToArray());
    }

    private static void AfterStep(int p_step)
    {
        for (int i = s_respawns.Count - 1; i >= 0; i--)
        {
            if (s_respawns[i].Step != p_step)
                continue;
            int slots = s_respawns[i].Slots;
            s_respawns.RemoveAt(i);
            for (int slot = 0; slot < SlotCount; slot++)
            {
                MechPilot mech = (slots & 1 << slot) != 0 ? SlotMech(slot) : null;
                if (mech == null)
                    continue;
                mech.Sim.ReloadPlayerMech();
                if (slot == Lockstep.LocalSlot || mech.Sim.IsLocal)
                    MissionEnd.Regenerated();
            }
        }
    }

    /// <summary>The host's soccer message to every joiner.</summary>
    public static void SendSoccer(byte[] p_message, bool p_reliable)
    {
        if (Hosting)
            s_lobby.Broadcast(p_message);
    }

    /// <summary>The host's soccer message to each joiner, made with the last step it sent input for.</summary>
    public static void SendSoccerAcked(Func<int, byte[]> p_message)
    {
        if (!Hosting)
            return;
        for (int slot = 0; slot < s_lobby.Match.Count && slot < s_lastInput.Length; slot++)
            if (slot != s_lobby.LocalSlot && s_lobby.Connected(slot))
                s_lobby.SendTo(slot, p_message(s_lastInput[slot]));
    }

    private void OnDestroy()
    {
        if (s_driver == this)
            s_driver = null;
    }
}
