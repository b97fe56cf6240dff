using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// A match's lobby on one machine: the host listens and keeps the slots, joiners connect to it.
/// The host starts the match with the slots as they stand and, when it plays a map of its own,
/// sends the map file along. During the match the lobby carries the match's messages, which
/// NetMatchDriver takes; joiners talk to the host only.
/// </summary>
public sealed class NetLobby
{
    public enum Phase { Closed, Joining, InLobby, InMatch }

    /// <summary>One player of the lobby and the mech it brings.</summary>
    public sealed class MatchSlot
    {
        public ulong NetId;
        public string Name;
        /// <summary>The chassis by NetCatalog.ChassisKey, and its .bwd for a game that lacks it.</summary>
        public string ChassisKey;
        public string Bwd;
        public string Variant;
        public int Team;
        public int Faction;
        /// <summary>The mech's config as its own game wrote it, with that game and edition.</summary>
        public byte[] Config;
        public int ConfigGame;
        public int ConfigEdition;

        internal void Write(NetProtocol.Writer p_w)
        {
            p_w.U64(NetId).Str(Name).Str(ChassisKey).Str(Bwd).Str(Variant).U8(Team).U8(Faction)
                .Bytes(Config).U16(ConfigGame).U16(ConfigEdition);
        }

        internal static MatchSlot Read(NetProtocol.Reader p_r)
        {
            MatchSlot slot = new MatchSlot
            {
                NetId = p_r.U64(), Name = p_r.Str(), ChassisKey = p_r.Str(), Bwd = p_r.Str(), Variant = p_r.Str(),
                Team = p_r.U8(), Faction = p_r.U8(), Config = p_r.Bytes(), ConfigGame = p_r.U16(), ConfigEdition = p_r.U16(),
            };
            if (slot.Config.Length == 0)
                slot.Config = null;
            return slot;
        }
    }

    /// <summary>A connection to another machine; messages go behind a 32-bit length.</summary>
    private sealed class Link
    {
        private const int MaxMessage = 1 << 20;

        public readonly Socket Socket;
        /// <summary>The player at the other end, once known.</summary>
        public ulong NetId;
        public bool Closed;
        private byte[] buffer = new byte[16384];
        private int filled;

        public Link(Socket p_socket)
        {
            Socket = p_socket;
            Socket.NoDelay = true;
        }

        public void Send(byte[] p_message)
        {
            if (Closed)
                return;
            byte[] frame = new byte[4 + p_message.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), p_message.Length);
            p_message.CopyTo(frame, 4);
            try
            {
                Socket.Send(frame);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Closed = true;
            }
        }

        /// <summary>The whole messages that have arrived; Closed once the other end is gone.</summary>
        public void Receive(List<byte[]> p_messages)
        {
            try
            {
                while (!Closed && Socket.Poll(0, SelectMode.SelectRead))
                {
                    if (filled == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    int got = Socket.Receive(buffer, filled, buffer.Length - filled, SocketFlags.None);
                    if (got == 0)
                    {
                        Closed = true;
                        break;
                    }
                    filled += got;
                    int at = 0;
                    while (filled - at >= 4)
                    {
                        int length = BitConverter.ToInt32(buffer, at);
                        if (length < 1 || length > MaxMessage)
                        {
                            Closed = true;
                            break;
                        }
                        if (filled - at - 4 < length)
                        {
                            if (4 + length > buffer.Length)
                                Array.Resize(ref buffer, 4 + length);
                            break;
                        }
                        p_messages.Add(new ReadOnlySpan<byte>(buffer, at + 4, length).ToArray());
                        at += 4 + length;
                    }
                    Array.Copy(buffer, at, buffer, 0, filled - at);
                    filled -= at;
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Closed = true;
            }
        }

        public void Close()
        {
            Closed = true;
            Socket.Close();
        }
    }

    private const int MaxSlots = 8;
    private const int MapPartSize = 32768;
    private const int MapPartsPerPoll = 8;

    /// <summary>The lobby this machine is in; null when in none.</summary>
    public static NetLobby Current { get; private set; }

    public bool Hosting { get; }
    public Phase State { get; private set; }
    /// <summary>The port the host listens on.</summary>
    public int Port { get; private set; }
    /// <summary>The lobby's players, the host's first.</summary>
    public List<MatchSlot> Slots { get; private set; } = new List<MatchSlot>();

    /// <summary>The running match's players, fixed when it started, and this machine's among them.</summary>
    public IList<MatchSlot> Match { get; private set; } = Array.Empty<MatchSlot>();
    public int LocalSlot { get; private set; } = -1;
    /// <summary>The map's four-letter code.</summary>
    public string MatchCode { get; private set; }
    public bool MatchTeamMode { get; private set; }
    /// <summary>A lost mech may come back.</summary>
    public bool Regenerate { get; private set; }

    /// <summary>The host's map file it sends; null when each machine plays its own install's.</summary>
    public string MapPath { get; private set; }
    /// <summary>A joiner still receives the host's map, MapProgress of it (0 to 1).</summary>
    public bool MapPending { get; private set; }
    public float MapProgress { get; private set; }
    /// <summary>The received map's file; null until it is whole.</summary>
    public string MatchMap { get; private set; }

    private readonly MatchSlot me;
    private TcpListener listener;
    private readonly List<Link> links = new List<Link>();
    private readonly Queue<(int From, byte[] Message)> received = new Queue<(int, byte[])>();
    private FileStream mapFile;
    private string mapFilePath;
    private long mapSize;

    private NetLobby(MatchSlot p_me, bool p_hosting)
    {
        me = p_me;
        if (me.NetId == 0)
            me.NetId = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
        Hosting = p_hosting;
    }

    /// <summary>Opens a lobby on NetMatch.Address at p_port (0 picks a free one), with p_me in its first slot.</summary>
    public static NetLobby Host(MatchSlot p_me, int p_port)
    {
        NetLobby lobby = new NetLobby(p_me, true);
        lobby.listener = new TcpListener(IPAddress.Parse(NetMatch.Address), p_port);
        lobby.listener.Start();
        lobby.Port = ((IPEndPoint)lobby.listener.LocalEndpoint).Port;
        lobby.me.Name = Truncate(lobby.me.Name ?? "Host", 21);
        lobby.Slots.Add(lobby.me);
        lobby.State = Phase.InLobby;
        return lobby.Enter();
    }

    /// <summary>Joins the lobby at NetMatch.Address and p_port with p_me.</summary>
    public static NetLobby Join(MatchSlot p_me, int p_port)
    {
        NetLobby lobby = new NetLobby(p_me, false);
        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Parse(NetMatch.Address), p_port);
        Link host = new Link(socket);
        lobby.links.Add(host);
        NetProtocol.Writer hello = new NetProtocol.Writer(NetProtocol.PeerMsg.Hello);
        lobby.me.Write(hello);
        host.Send(hello.ToArray());
        lobby.State = Phase.Joining;
        return lobby.Enter();
    }

    private NetLobby Enter()
    {
        Current = this;
        NetMatch.Watch();
        return this;
    }

    /// <summary>Leaves the lobby (and its match): every connection closes.</summary>
    public void Leave()
    {
        foreach (Link link in links)
            link.Close();
        links.Clear();
        listener?.Stop();
        listener = null;
        CloseMap();
        State = Phase.Closed;
        if (Current == this)
            Current = null;
    }

    /// <summary>Takes in what the connections brought; run once a frame.</summary>
    public void Poll()
    {
        if (State == Phase.Closed)
            return;
        while (listener != null && listener.Pending())
        {
            Link link = new Link(listener.AcceptSocket());
            // Nobody joins a match under way, nor a full lobby.
            if (State != Phase.InLobby || Slots.Count >= MaxSlots)
                link.Close();
            else
                links.Add(link);
        }
        List<byte[]> messages = new List<byte[]>();
        foreach (Link link in links.ToArray())
        {
            messages.Clear();
            link.Receive(messages);
            foreach (byte[] message in messages)
                Take(link, message);
            if (link.Closed)
                Lost(link);
        }
        if (Hosting && mapFile != null)
            SendMapParts();
    }

    private void Take(Link p_from, byte[] p_message)
    {
        NetProtocol.Reader r = new NetProtocol.Reader(p_message, 0, p_message.Length);
        NetProtocol.PeerMsg kind = (NetProtocol.PeerMsg)r.U8();
        if (kind >= NetProtocol.FirstMatchMsg)
        {
            if (State == Phase.InMatch)
                received.Enqueue((Hosting ? SlotOf(p_from.NetId) : 0, p_message));
            return;
        }
        switch (kind)
        {
            case NetProtocol.PeerMsg.Hello when Hosting && State == Phase.InLobby:
                MatchSlot slot = MatchSlot.Read(r);
                if (!r.Ok || Slots.Exists(p_slot => p_slot.NetId == slot.NetId))
                {
                    p_from.Close();
                    return;
                }
                slot.Name = UniqueName(slot.Name);
                p_from.NetId = slot.NetId;
                Slots.Add(slot);
                SendSlots();
                break;
            case NetProtocol.PeerMsg.Slots when !Hosting:
                List<MatchSlot> slots = ReadSlots(r);
                if (!r.Ok)
                    return;
                Slots = slots;
                if (State == Phase.Joining && slots.Exists(p_slot => p_slot.NetId == me.NetId))
                    State = Phase.InLobby;
                break;
            case NetProtocol.PeerMsg.Start when !Hosting:
                string code = r.Str();
                bool teams = r.U8() != 0, regenerate = r.U8() != 0;
                List<MatchSlot> match = ReadSlots(r);
                string mapName = Path.GetFileName(r.Str());
                long size = (long)r.U64();
                if (r.Ok)
                    BeginMatch(code, teams, regenerate, match, mapName, size);
                break;
            case NetProtocol.PeerMsg.MapPart when !Hosting && mapFile != null:
                byte[] part = r.Bytes();
                mapFile.Write(part, 0, part.Length);
                MapProgress = mapSize > 0 ? (float)mapFile.Length / mapSize : 1f;
                if (mapFile.Length >= mapSize)
                {
                    CloseMap();
                    MatchMap = mapFilePath;
                    MapPending = false;
                }
                break;
        }
    }

    /// <summary>A connection closed: the host drops the player from the lobby, or tells the match
    /// it left; a joiner that lost the host is out.</summary>
    private void Lost(Link p_link)
    {
        links.Remove(p_link);
        if (!Hosting)
        {
            Debug.LogWarning("NetLobby: the host is gone");
            Leave();
            return;
        }
        if (State == Phase.InMatch)
        {
            int slot = SlotOf(p_link.NetId);
            if (slot >= 0)
                received.Enqueue((slot, new NetProtocol.Writer(NetProtocol.PeerMsg.Left).ToArray()));
        }
        else if (Slots.RemoveAll(p_slot => p_slot.NetId == p_link.NetId && p_slot != me) > 0)
            SendSlots();
    }

    /// <summary>The host starts the match with the lobby's slots, on the map p_code names; with
    /// p_mapPath every joiner gets that map file.</summary>
    public void StartMatch(string p_code, bool p_teamMode, bool p_regenerate = false, string p_mapPath = null)
    {
        if (!Hosting || State != Phase.InLobby)
            return;
        long size = 0;
        if (!string.IsNullOrEmpty(p_mapPath))
        {
            mapFile = File.OpenRead(p_mapPath);
            size = mapFile.Length;
        }
        MapPath = p_mapPath;
        NetProtocol.Writer start = new NetProtocol.Writer(NetProtocol.PeerMsg.Start)
            .Str(p_code).U8(p_teamMode ? 1 : 0).U8(p_regenerate ? 1 : 0);
        WriteSlots(start, Slots);
        start.Str(p_mapPath != null ? Path.GetFileName(p_mapPath) : "").U64((ulong)size);
        Broadcast(start.ToArray());
        BeginMatch(p_code, p_teamMode, p_regenerate, new List<MatchSlot>(Slots), null, 0);
    }

    private void BeginMatch(string p_code, bool p_teams, bool p_regenerate, List<MatchSlot> p_match, string p_mapName, long p_mapSize)
    {
        MatchCode = p_code;
        MatchTeamMode = p_teams;
        Regenerate = p_regenerate;
        Match = p_match.AsReadOnly();
        LocalSlot = p_match.FindIndex(p_slot => p_slot.NetId == me.NetId);
        received.Clear();
        MatchMap = null;
        MapPending = false;
        MapProgress = 0f;
        if (!Hosting && !string.IsNullOrEmpty(p_mapName) && p_mapSize > 0)
        {
            string folder = Path.Combine(Application.persistentDataPath, "NetMaps");
            Directory.CreateDirectory(folder);
            mapFilePath = Path.Combine(folder, p_mapName);
            mapFile = File.Create(mapFilePath);
            mapSize = p_mapSize;
            MapPending = true;
        }
        State = Phase.InMatch;
    }

    private void SendMapParts()
    {
        byte[] part = new byte[MapPartSize];
        for (int i = 0; i < MapPartsPerPoll; i++)
        {
            int got = mapFile.Read(part, 0, part.Length);
            if (got <= 0)
            {
                CloseMap();
                return;
            }
            Broadcast(new NetProtocol.Writer(NetProtocol.PeerMsg.MapPart).Bytes(part.AsSpan(0, got).ToArray()).ToArray());
        }
    }

    private void CloseMap()
    {
        mapFile?.Dispose();
        mapFile = null;
    }

    /// <summary>The match is over on this machine; the lobby stands again.</summary>
    public void EndMatch()
    {
        received.Clear();
        CloseMap();
        if (State == Phase.InMatch)
            State = Phase.InLobby;
    }

    /// <summary>A match message the lobby took in, and the slot it came from (a joiner hears the host, slot 0).</summary>
    public bool TryReceive(out int p_from, out NetProtocol.Reader p_message)
    {
        p_from = -1;
        p_message = null;
        if (received.Count == 0)
            return false;
        (int from, byte[] message) = received.Dequeue();
        p_from = from;
        p_message = new NetProtocol.Reader(message, 0, message.Length);
        return true;
    }

    /// <summary>A joiner's message to the host.</summary>
    public void Send(byte[] p_message)
    {
        if (!Hosting && links.Count > 0)
            links[0].Send(p_message);
    }

    /// <summary>The host's message to every joiner.</summary>
    public void Broadcast(byte[] p_message)
    {
        foreach (Link link in links)
            if (link.NetId != 0)
                link.Send(p_message);
    }

    /// <summary>The host's message to the joiner in a match slot.</summary>
    public void SendTo(int p_slot, byte[] p_message)
    {
        Link link = p_slot >= 0 && p_slot < Match.Count ? links.Find(p_link => p_link.NetId == Match[p_slot].NetId) : null;
        link?.Send(p_message);
    }

    /// <summary>Whether the match slot's machine is still here (always, for this machine's own).</summary>
    public bool Connected(int p_slot)
    {
        if (p_slot == LocalSlot)
            return true;
        return p_slot >= 0 && p_slot < Match.Count && links.Exists(p_link => p_link.NetId == Match[p_slot].NetId && !p_link.Closed);
    }

    private int SlotOf(ulong p_netId)
    {
        for (int i = 0; i < Match.Count; i++)
            if (Match[i].NetId == p_netId)
                return i;
        return -1;
    }

    private void SendSlots()
    {
        NetProtocol.Writer w = new NetProtocol.Writer(NetProtocol.PeerMsg.Slots);
        WriteSlots(w, Slots);
        Broadcast(w.ToArray());
    }

    private static void WriteSlots(NetProtocol.Writer p_w, List<MatchSlot> p_slots)
    {
        p_w.U8(p_slots.Count);
        foreach (MatchSlot slot in p_slots)
            slot.Write(p_w);
    }

    private static List<MatchSlot> ReadSlots(NetProtocol.Reader p_r)
    {
        List<MatchSlot> slots = new List<MatchSlot>();
        for (int i = p_r.U8(); i > 0 && p_r.Ok; i--)
            slots.Add(MatchSlot.Read(p_r));
        return slots;
    }

    /// <summary>The name cut to a pilot name's 21 characters, and told apart from the others' by a number.</summary>
    private string UniqueName(string p_name)
    {
        string given = string.IsNullOrWhiteSpace(p_name) ? "Pilot" : p_name.Trim();
        string name = Truncate(given, 21);
        for (int n = 2; Slots.Exists(p_slot => p_slot.Name == name); n++)
            name = Truncate(given, 18) + " " + n;
        return name;
    }

    private static string Truncate(string p_text, int p_length) => p_text.Length <= p_length ? p_text : p_text.Substring(0, p_length);
}
