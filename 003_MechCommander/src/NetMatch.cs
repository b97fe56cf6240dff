using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The match this machine plays, as the mission sees it: the lobby it came from, the mission's
/// command line laid out from the lobby's slots, and the map. Peers find each other at the
/// address the Net.Address preference names, this machine (127.0.0.1) unless set.
/// </summary>
public static class NetMatch
{
    private static string s_cmdLine;
    private static bool s_inMatch;
    private static GameObject s_pump;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_cmdLine = null;
        s_inMatch = false;
        s_pump = null;
        Map = null;
        Results = null;
    }

    /// <summary>Where the lobby is hosted and joined.</summary>
    public static string Address => PlayerPrefs.GetString("Net.Address", "127.0.0.1");

    public static NetLobby Lobby => NetLobby.Current;

    /// <summary>The last match's results, which the shell shows when it comes back.</summary>
    public static NetResults Results { get; internal set; }

    /// <summary>A match is being played.</summary>
    public static bool Active => Lobby != null && Lobby.State == NetLobby.Phase.InMatch;

    /// <summary>The mission's command line: the lobby's slots laid out as the stars.</summary>
    public static string CmdLine
    {
        get
        {
            NetLobby lobby = Lobby;
            if (s_cmdLine == null && lobby != null && lobby.Match.Count > 0)
                s_cmdLine = NetHandoff.Write(lobby.Match, lobby.LocalSlot, lobby.MatchCode, lobby.MatchTeamMode);
            return s_cmdLine;
        }
    }

    /// <summary>The map catalog the world comes from: the host's own file on the host, the
    /// received one on a joiner once it is whole; null for the own install.</summary>
    public static string Map { get; private set; }

    /// <summary>The host's map has arrived whole: the world comes from it.</summary>
    public static void MapReceived()
    {
        Map = Lobby?.MatchMap;
    }

    /// <summary>The player this machine flies: the one its slot became, by name, else the one
    /// the stars left to no AI.</summary>
    public static int LocalPlayerIndex(SceneModel p_world)
    {
        NetLobby lobby = Lobby;
        IList<NetLobby.MatchSlot> match = lobby != null ? lobby.Match : Lockstep.ReplayMatch;
        int slot = lobby != null ? lobby.LocalSlot : Lockstep.ReplayLocalSlot;
        int player = match != null && slot >= 0 && slot < match.Count ? PlayerOf(p_world, match[slot]) : -1;
        if (player >= 0)
            return player;
        Player local = p_world.Players.Find(p_player => p_player.m_aiMode == 0);
        return local != null ? local.m_index : SimMain.g_localPlayerId;
    }

    /// <summary>The world's player a slot became: the star writes the slot's name, cut to 21.</summary>
    public static int PlayerOf(SceneModel p_world, NetLobby.MatchSlot p_slot)
    {
        string name = p_slot.Name == null ? "" : (p_slot.Name.Length > 21 ? p_slot.Name.Substring(0, 21) : p_slot.Name).Trim();
        Player player = p_world.Players.Find(p_player => p_player.m_name != null && p_player.m_name.Trim() == name);
        return player != null ? player.m_index : -1;
    }

    /// <summary>The match is over here: the host's end goes to every joiner, a joiner's going is
    /// its leaving; the results (of p_lobby's match when the lobby has closed) go to the log and
    /// the shell, the lobby stands again and the shell comes back.</summary>
    public static void Return(NetLobby p_lobby = null)
    {
        NetLobby lobby = p_lobby ?? Lobby;
        if (lobby != null)
        {
            if (lobby.Hosting)
                lobby.Broadcast(new NetProtocol.Writer(NetProtocol.PeerMsg.End).U32((uint)Lockstep.NextStep)
                    .U32((uint)CombatSession.Career.Winner).ToArray());
            else
                lobby.Send(new NetProtocol.Writer(NetProtocol.PeerMsg.Left).ToArray());
            NetResults results = Results = NetResults.Capture(lobby.Match, lobby.MatchTeamMode);
            if (results != null)
            {
                foreach (NetResults.Line line in results.Lines)
                    Debug.Log($"NetMatch: {line.Name} {(short)line.Score}");
                Debug.Log("NetMatch: winner " + (results.Winner != "" ? results.Winner : "none (a draw)"));
            }
            lobby.EndMatch();
        }
        s_inMatch = false;
        Lockstep.SaveRecording();
        ShellMain.ReturnFromSim();
    }

    /// <summary>Keeps the lobby polled every frame, from the shell into the match and back.</summary>
    internal static void Watch()
    {
        if (s_pump != null)
            return;
        s_pump = new GameObject("NetMatch");
        UnityEngine.Object.DontDestroyOnLoad(s_pump);
        s_pump.AddComponent<Pump>();
    }

    /// <summary>The lobby's match started: the mission loads.</summary>
    private static void Begin(NetLobby p_lobby)
    {
        s_inMatch = true;
        s_cmdLine = null;
        Map = p_lobby.Hosting ? p_lobby.MapPath : null;
        Lockstep.RecordMatch = p_lobby.Match;
        Lockstep.RecordMatchCode = p_lobby.MatchCode;
        Lockstep.RecordTeamMode = p_lobby.MatchTeamMode;
        SceneManager.LoadScene("World");
    }

    private sealed class Pump : MonoBehaviour
    {
        private void Update()
        {
            NetLobby lobby = NetLobby.Current;
            if (lobby == null)
                return;
            lobby.Poll();
            if (lobby.State == NetLobby.Phase.InMatch && !s_inMatch)
                Begin(lobby);
            else if (lobby.State != NetLobby.Phase.InMatch)
                s_inMatch = false;
        }

        private void OnDestroy()
        {
            if (s_pump == gameObject)
                s_pump = null;
        }
    }
}
