using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Demech2;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;

/// <summary>
/// A mission's world, built from its BWD and the files it includes: the placed objects under
/// this component's object, and the Demech2 World the sim plays, with its stars and their mechs,
/// nav points, game things and mission tables.
/// </summary>
/// <remarks>
/// Positions in the sim are in hundredths of a Unity unit, relative to this object.
/// </remarks>
public sealed class SceneModel : MonoBehaviour, ICockpitWorld
{
    /// <summary>The look and rules of a world.</summary>
    public sealed class WorldSettings
    {
        /// <summary>The clock from the INIT record: a phase 0-3 or a time of day.</summary>
        public int TimeOfDay = 1;
        public int DayOfYear;
        public int MusicResource = -1;
        public int Temperature = 25;
        /// <summary>Jump gravity in 16.16, 0 for the mech's own.</summary>
        public int Gravity;
        public int JumpJetDrag;
        public int SlideSlope;
        public bool HostileAtmosphere;
        public bool BrightenDamage;
        public bool DrawGround = true;
        public bool DrawSky = true;
        public bool HasLight;
        /// <summary>Toward the light, in the world's frame.</summary>
        public Vector3 Light;
        public int Directional;
        public int Ambient;
        public int FadeDistance;
        /// <summary>Palette entries of the ground and sky; -1 for none.</summary>
        public int GroundColor = -1;
        public int SkyColor = -1;
        public bool HorizonBand;
        public int HorizonBandHeight;
        public int HorizonIndex = -1;
        public bool HasStart;
        /// <summary>In sim units.</summary>
        public Vector3 StartPosition;
        /// <summary>Heading and pitch in degrees.</summary>
        public Vector2 StartAngles;
    }

    /// <summary>A placed object: its number, parent, kind and shape, in the file that placed it.</summary>
    public sealed class Block
    {
        public string File;
        public int Id;
        public int Parent;
        public int Type;
        public int Collision;
        public int Poly;
        /// <summary>The game thing this is the object of, or -1.</summary>
        public int Thing = -1;
        /// <summary>Shown only once its thing is destroyed.</summary>
        public bool Alternate;
        public bool Animated;
        public bool Path;
    }

    /// <summary>A built object and the node it was built from.</summary>
    public sealed class StaticEntry
    {
        public Transform Mesh;
        public Block Node;
    }

    /// <summary>One mech of a star as a net match lays it out.</summary>
    public sealed class GpSpec
    {
        public int MekId;
        public int ChassisId;
        public int Team;
        public int Ai;
        public int EventFlags;
        public int Options;
        public bool Leader;
        public string Chassis;
        public string Config;
        public string Name;
    }

    /// <summary>A file of the mission and what it holds.</summary>
    private sealed class Source
    {
        public string Name;
        public List<BwdRecord> Records;
        public readonly List<BWDNode> Nodes = new List<BWDNode>();
    }

    /// <summary>Logs the mechs on each star order reset.</summary>
    public static bool InertDiagEnabled;

    /// <summary>The world being played, whose things UpdateGeoCache keeps.</summary>
    private static SceneModel s_running;

    private const int ResultHeader = 20;
    private const int ResultEntry = 52;
    private const int ResultObjectives = 48;

    /// <summary>Stars stand in line along z this far apart, their mechs side by side this far apart.</summary>
    private const int StarSpacing = 20000;
    private const int SlotSpacing = 3000;

    public readonly List<StaticEntry> Statics = new List<StaticEntry>();

    private readonly List<string> problems = new List<string>();
    private readonly List<StaticEntry> thingObjects = new List<StaticEntry>();
    private readonly List<StaticEntry> thingAlternates = new List<StaticEntry>();
    private readonly Dictionary<int, CollisionShape> thingShapes = new Dictionary<int, CollisionShape>();
    private readonly List<Vector3Int> thingPositions = new List<Vector3Int>();
    private PrjFile prj;
    private int lightObject = -1;

    public World Sim { get; private set; } = new World();
    public WorldSettings Settings { get; } = new WorldSettings();
    public List<Player> Players => Sim.m_players;
    public List<NavPoint> Navs => Sim.m_navs;
    public List<GameThing> GameThings => Sim.m_gameThings;
    public IEnumerable<string> Problems => problems;

    public Transform Sky { get; private set; }
    public Transform SkyDome { get; private set; }
    public WtbShape SkyDomeShape { get; private set; }
    /// <summary>The object the LITO record names as the light, or null.</summary>
    public Transform LightObjectNode { get; private set; }

    public static bool MercsObjectives => EditionHost.Variant != null && EditionHost.Variant.IsMercenaries;

    // ---- building ------------------------------------------------------------------------

    /// <summary>
    /// Builds the mission p_name (a BWD name, or its resource id in digits) under p_root, a step
    /// a frame: its files, the objects they place, then the sim's world and the mechs.
    /// </summary>
    public static IEnumerator LoadWorldSteps(PrjFile p_prj, string p_name, GameObject p_root, Action<SceneModel> p_built,
        Action p_placing, string p_playerFormation, string p_otherFormation)
    {
        SceneModel world = p_root.AddComponent<SceneModel>();
        world.prj = p_prj;
        List<Source> files = world.ReadFiles(p_name);
        yield return LoadSteps.NextFrame;
        p_placing?.Invoke();
        foreach (Source file in files)
            world.Place(file);
        yield return LoadSteps.NextFrame;
        world.ReadSettings(files);
        world.AddShotsAndEffects(files);
        world.BuildSim(files);
        yield return LoadSteps.NextFrame;
        world.BuildModels();
        s_running = world;
        p_built(world);
    }

    /// <summary>One BWD's objects built under p_root, for viewing.</summary>
    public static SceneModel Create(PrjFile p_prj, int p_resId, GameObject p_root)
    {
        SceneModel world = p_root.AddComponent<SceneModel>();
        world.prj = p_prj;
        string name = p_prj.GetResourceName("BWD", p_resId);
        Source file = name == null ? null : world.ReadFile(name, BwdStream.Read(p_prj, p_resId));
        if (file != null)
            world.Place(file);
        return world;
    }

    /// <summary>The scenarios of a catalog: its SCN1 worlds by name.</summary>
    public static List<KeyValuePair<string, int>> ListScenarios(PrjFile p_prj)
    {
        List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
        foreach (int id in p_prj.GetResourceIds("BWD"))
        {
            string name = p_prj.GetResourceName("BWD", id);
            if (name != null && name.EndsWith("SCN1.BWD", StringComparison.OrdinalIgnoreCase))
                list.Add(new KeyValuePair<string, int>(name, id));
        }
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }

    /// <summary>The files of an include tree that place objects.</summary>
    public static List<KeyValuePair<string, int>> ListScenes(PrjFile p_prj, List<int> p_tree)
    {
        List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
        foreach (int id in p_tree)
            if (BwdStream.Read(p_prj, id).Exists(r => r.Tag == "OBJ"))
                list.Add(new KeyValuePair<string, int>(p_prj.GetResourceName("BWD", id), id));
        return list;
    }

    /// <summary>
    /// A BWD that isn't in the catalog: the command line's star file, then one the shell wrote,
    /// then the source's loose files. Null when none holds it.
    /// </summary>
    public static byte[] ReadLooseBwd(string p_name, AssetSource p_source = null)
    {
        string file = Path.HasExtension(p_name) ? p_name : p_name + ".BWD";
        byte[] data = SimCommandLine.ReadStar(file);
        if (data != null)
            return data;
        string written = GameFiles.SimFile(file);
        if (File.Exists(written))
            return File.ReadAllBytes(written);
        PrjFile prj = (p_source ?? AssetSource.World).Prj;
        return prj != null && FormatHost.Current != null ? FormatHost.Current.ReadLooseBwd(prj, file) : null;
    }

    /// <summary>The mission's files, depth first from the mission by its INCL records, each once.</summary>
    private List<Source> ReadFiles(string p_name)
    {
        List<Source> files = new List<Source>();
        string name = p_name.Length > 0 && char.IsDigit(p_name[0]) && int.TryParse(p_name, out int id)
            ? prj.GetResourceName("BWD", id) : p_name;
        AddFile(-1, name, files, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        if (files.Count == 0)
            problems.Add("no mission " + p_name);
        return files;
    }

    private void AddFile(int p_id, string p_name, List<Source> p_files, HashSet<string> p_seen)
    {
        if (p_id < 0 && !string.IsNullOrEmpty(p_name))
            p_id = PrjCache.FindResourceIdByName(prj, BwdStream.BwdTable, p_name);
        string name = p_id > 0 ? prj.GetResourceName("BWD", p_id) : p_name;
        if (string.IsNullOrEmpty(name))
            return;
        if (!Path.HasExtension(name))
            name += ".BWD";
        if (!p_seen.Add(name))
            return;
        List<BwdRecord> records = p_id > 0 ? BwdStream.Read(prj, p_id) : BwdStream.Read(ReadLooseBwd(name));
        Source file = ReadFile(name, records);
        p_files.Add(file);
        foreach (BwdRecord record in records)
            if (record.Tag == "INCL")
            {
                BwdResourceRef include = record.Ref(8);
                AddFile(include.Id >= 0 ? include.Id : -1, include.Name, p_files, p_seen);
            }
    }

    /// <summary>A file read through the archive's BWD reader, its own nodes in file order.</summary>
    private Source ReadFile(string p_name, List<BwdRecord> p_records)
    {
        Source file = new Source { Name = p_name.ToUpperInvariant(), Records = p_records };
        try
        {
            MWBWDFile bwd = MWArchive.Instance.Load<MWBWDFile>("BWD/" + file.Name);
            Gather(bwd.Tree.Root, file.Nodes);
        }
        catch (MWArchiveLoadException e)
        {
            // A net match lays out its stars itself.
            if (NetHandoff.Star(file.Name) == null)
                problems.Add(file.Name + ": " + e.Message);
        }
        return file;
    }

    /// <summary>A file's nodes, the included files' roots left out.</summary>
    private static void Gather(BWDNode p_node, List<BWDNode> p_nodes)
    {
        foreach (BWDNode child in p_node.Children)
        {
            if (child is BWDRootNode)
                continue;
            p_nodes.Add(child);
            Gather(child, p_nodes);
        }
    }

    /// <summary>Builds a file's placed objects: each block where its BLKX puts it, the objects in it.</summary>
    private void Place(Source p_file)
    {
        Dictionary<BWDObj, StaticEntry> built = new Dictionary<BWDObj, StaticEntry>();
        Dictionary<(BWDNode, int), StaticEntry> byId = new Dictionary<(BWDNode, int), StaticEntry>();
        HashSet<BWDObj> alternates = Alternates(p_file);
        foreach (BWDNode node in p_file.Nodes)
        {
            if (!(node is BWDObj obj) || (obj.ObjectType & 0xF0) == 0xA0)
                continue;
            Transform block = BlockOf(obj, p_file);
            GameObject part = Instantiate(Resources.Load<GameObject>("Prefabs/MeshLoader"));
            part.name = obj.Mesh;
            ObjectParams op = part.GetComponent<ObjectParams>();
            op.bwdFile = obj.bwdFile;
            op.objID = obj.ObjectId;
            op.parentID = obj.ParentId;
            op.objPos = obj.Position;
            op.blkxPos = block.localPosition;
            op.parentBWD = p_file.Name;
            op.scrounge = obj.Scrounge;
            StaticEntry entry = new StaticEntry
            {
                Mesh = part.transform,
                Node = new Block
                {
                    File = p_file.Name, Id = obj.ObjectId, Parent = obj.ParentId, Type = obj.ObjectType,
                    Collision = obj.CollisionType, Poly = obj.MeshId, Alternate = alternates.Contains(obj)
                }
            };
            built[obj] = entry;
            byId.TryAdd((obj.Parent, obj.ObjectId), entry);
            Statics.Add(entry);
        }
        foreach (KeyValuePair<BWDObj, StaticEntry> pair in built)
        {
            BWDObj obj = pair.Key;
            Transform part = pair.Value.Mesh;
            StaticEntry parent = obj.ParentId > 0 && byId.TryGetValue((obj.Parent, obj.ParentId), out StaticEntry above) ? above : null;
            if (obj.ParentId == -2)
            {
                part.SetParent(transform, false);
                part.localPosition = obj.Position;
                part.localEulerAngles = obj.Rotation;
            }
            else
            {
                part.SetParent(parent != null && parent.Mesh != part ? parent.Mesh : BlockOf(obj, p_file), false);
                part.localPosition = obj.Position;
                part.localEulerAngles = obj.Rotation;
            }
            part.GetComponent<ObjectParams>().ownLocalPos = part.localPosition;
            if (pair.Value.Node.Alternate)
                part.gameObject.SetActive(false);
        }
        foreach (BWDNode node in p_file.Nodes)
            if (node is BWDTsk task)
                foreach (StaticEntry entry in built.Values)
                    if (entry.Node.Id == task.objectIndex)
                    {
                        entry.Node.Animated = true;
                        entry.Node.Path |= task.taskType == BWDTsk.TaskType.PATH;
                    }
    }

    /// <summary>The alternates of the file's game things: the objects shown once a thing is destroyed.</summary>
    private static HashSet<BWDObj> Alternates(Source p_file)
    {
        HashSet<BWDObj> alternates = new HashSet<BWDObj>();
        foreach (BWDNode node in p_file.Nodes)
            if (node is BWDGt thing && thing.AlternateReference != null && thing.AlternateReference != thing.ObjectReference)
                alternates.Add(thing.AlternateReference);
        return alternates;
    }

    private readonly Dictionary<BWDNode, Transform> blocks = new Dictionary<BWDNode, Transform>();

    /// <summary>The object of an object's block, placed by the block's BLKX; the world itself outside a block.</summary>
    private Transform BlockOf(BWDObj p_obj, Source p_file)
    {
        if (!(p_obj.Parent is BWDBlk block))
            return transform;
        if (blocks.TryGetValue(block, out Transform built))
            return built;
        built = new GameObject(p_file.Name + " block " + blocks.Count).transform;
        built.SetParent(transform, false);
        if (block.Transform != null)
        {
            built.localPosition = block.Transform.Position;
            built.localEulerAngles = block.Transform.Rotation;
        }
        blocks[block] = built;
        return built;
    }

    /// <summary>The INIT clock, the MUSI track and the LITO light object of the mission's files.</summary>
    private void ReadSettings(List<Source> p_files)
    {
        bool clock = false;
        foreach (Source file in p_files)
        {
            foreach (BwdRecord record in file.Records)
                if (record.Tag == "INIT" && !clock)
                {
                    Settings.TimeOfDay = record.S32(16);
                    clock = true;
                }
                else if (record.Tag == "LITO" && lightObject < 0)
                    lightObject = record.S16(8);
            foreach (BWDNode node in file.Nodes)
                if (node is BWDMusi music && Settings.MusicResource < 0)
                    Settings.MusicResource = music.midiTrackNum;
        }
        if (lightObject >= 0)
            LightObjectNode = Statics.Find(s => s.Node.Id == lightObject && !s.Node.Alternate)?.Mesh;
    }

    /// <summary>
    /// The shapes the shot and effect tables are cloned from: each BTHG record claims the next
    /// shot record, each XPLO the next effect record, in file order. Their layout isn't in the
    /// tree; ours is S16(8) the object, S16(10) the shot or effect type, and for XPLO S16(12)
    /// the animation.
    /// </summary>
    private void AddShotsAndEffects(List<Source> p_files)
    {
        bool mercs = MWArchive.Instance.Version == MWArchive.ArchiveVersion.Mercenaries;
        foreach (Source file in p_files)
            foreach (BwdRecord record in file.Records)
                if (record.Tag == "BTHG" || record.Tag == "XPLO")
                {
                    StaticEntry entry = Statics.Find(s => s.Node.File == file.Name && s.Node.Id == record.S16(8) && !s.Node.Alternate);
                    WtbShape shape = entry != null && entry.Node.Poly > 0 ? WtbShape.Read(PrjCache.Resource(prj, "POLY", entry.Node.Poly), mercs) : null;
                    if (record.Tag == "BTHG")
                        ShotVisuals.AddBooyowThing(entry?.Mesh, shape, Vector3.one, Vector3.zero, record.S16(10));
                    else
                        EffectVisuals.AddXplode(entry?.Mesh, shape, Vector3.one, Vector3.zero, record.S16(12), record.S16(10));
                }
    }

    /// <summary>
    /// The sim's world: a team a star, the stars' mechs from their GPS records (or the net
    /// match's), the nav points, the game things and each star's mission table.
    /// </summary>
    private void BuildSim(List<Source> p_files)
    {
        World sim = Sim;
        for (int i = 0; i < World.c_maxTeams; i++)
        {
            sim.m_teams[i] = new Team { m_side = i == 0 ? (int)TerrainSide.Friendly : (int)TerrainSide.Enemy, m_leader = -1 };
            sim.m_starSides[i] = sim.m_teams[i].m_side;
        }
        int stars = 0;
        foreach (Source file in p_files)
        {
            foreach (BWDNode node in file.Nodes)
                if (node is BWDStar star)
                    foreach (BWDStar.Star entry in star.stars.Values)
                        if (stars < World.c_maxTeams)
                        {
                            Team team = sim.m_teams[stars];
                            team.m_side = (int)entry.disposition;
                            team.m_affiliation = (int)entry.faction;
                            sim.m_starSides[stars++] = team.m_side;
                        }
            IReadOnlyList<GpSpec> specs = NetHandoff.Star(file.Name);
            if (specs != null)
            {
                foreach (GpSpec spec in specs)
                    AddPlayer(file.Name, spec.ChassisId, spec.Chassis, spec.MekId, spec.Config, spec.Team,
                        spec.Leader, spec.Ai, spec.Options, spec.Name, "", null);
                continue;
            }
            foreach (BWDNode node in file.Nodes)
                if (node is BWDGPS gps)
                    AddPlayer(file.Name, gps.ChassisId, gps.Chassis, gps.MekId, gps.Config, gps.Team,
                        gps.Leader != 0, gps.Ai, gps.Options, gps.Name, gps.Pilot, gps.Skills);
        }
        Player local = sim.m_players.Find(p => p.m_aiMode == 0);
        SimMain.g_localPlayerId = local != null ? local.m_index : 0;
        sim.m_localStar = local != null ? local.m_team : sim.m_players.Count > 0 ? sim.m_players[0].m_team : -1;
        foreach (Player player in sim.m_players)
            stars = Math.Max(stars, player.m_team + 1);
        Stand(sim);

        foreach (Source file in p_files)
            foreach (BWDNode node in file.Nodes)
                if (node is BWDNavP nav && sim.m_navs.Count < World.c_maxNavs)
                    AddNav(file.Name, nav);
        foreach (Source file in p_files)
            foreach (BWDNode node in file.Nodes)
                if (node is BWDGt thing)
                    AddThing(file.Name, thing);
        foreach (Source file in p_files)
            foreach (BWDNode node in file.Nodes)
                if (node is BWDMtbl table && table.StarId >= 0 && table.StarId < World.c_maxTeams)
                {
                    AddMission(table, p_files);
                    stars = Math.Max(stars, table.StarId + 1);
                }
        sim.m_objectiveCount = Math.Min(stars, World.c_maxTeams);
        for (int star = 0; star < sim.m_objectiveCount; star++)
            Demech2.Objectives.RestartStarMission(sim, star);
    }

    private readonly Dictionary<Player, string> playerFiles = new Dictionary<Player, string>();
    private readonly Dictionary<NavPoint, string> navFiles = new Dictionary<NavPoint, string>();
    private readonly Dictionary<GameThing, string> thingFiles = new Dictionary<GameThing, string>();

    private void AddPlayer(string p_file, int p_chassisId, string p_chassis, int p_mekId, string p_config, int p_team,
        bool p_leader, int p_ai, int p_options, string p_name, string p_pilot, short[] p_skills)
    {
        if (Sim.m_players.Count >= World.c_maxPlayers || p_team < 0 || p_team >= World.c_maxTeams)
            return;
        string chassis = p_chassisId > 0 ? prj.GetResourceName("BWD", p_chassisId) : p_chassis;
        if (string.IsNullOrEmpty(chassis))
        {
            problems.Add(p_file + ": a mech without a chassis");
            return;
        }
        Player player = new Player
        {
            m_index = Sim.m_players.Count,
            m_team = p_team,
            m_aiMode = p_ai,
            m_flags = p_options,
            m_chassis = (Path.HasExtension(chassis) ? chassis : chassis + ".BWD").ToUpperInvariant(),
            m_config = p_config,
            m_mekId = p_mekId,
            m_name = p_name,
            m_shortName = p_pilot
        };
        for (int i = 0; p_skills != null && i < p_skills.Length && i < player.m_aiParams.Length; i++)
            player.m_aiParams[i] = p_skills[i];
        Sim.m_players.Add(player);
        Sim.m_teams[p_team].m_members.Add(player.m_index);
        if (p_leader && Sim.m_teams[p_team].m_leader < 0)
            Sim.m_teams[p_team].m_leader = player.m_index;
        playerFiles[player] = p_file;
    }

    /// <summary>
    /// The files place no star: each stands in line along z, StarSpacing apart and facing the
    /// first, its mechs side by side.
    /// </summary>
    private static void Stand(World p_sim)
    {
        for (int team = 0; team < World.c_maxTeams; team++)
        {
            List<int> members = p_sim.m_teams[team].m_members;
            for (int slot = 0; slot < members.Count; slot++)
            {
                Player player = p_sim.m_players[members[slot]];
                int side = (slot + 1) / 2 * (slot % 2 == 0 ? -1 : 1);
                player.m_position = new Vector3Int(side * SlotSpacing, 0, team * StarSpacing);
                player.m_heading = team == 0 ? 0 : 180 << 16;
            }
        }
    }

    private void AddNav(string p_file, BWDNavP p_nav)
    {
        NavPoint nav = new NavPoint
        {
            m_name = p_nav.targetText,
            m_position = Vector3Int.RoundToInt(p_nav.coords * 100f),
            m_heading = ((Mathf.RoundToInt(p_nav.startAngle * 65536f) % 23592960) + 23592960) % 23592960,
            m_radius = Mathf.RoundToInt(p_nav.radius * 100f),
            m_team = p_nav.groupID >= 0 ? p_nav.groupID : Math.Max(Sim.m_localStar, 0),
            m_owner = -1,
            m_used = 1
        };
        Sim.m_navs.Add(nav);
        navFiles[nav] = p_file;
    }

    private void AddThing(string p_file, BWDGt p_thing)
    {
        GameThing thing = new GameThing
        {
            m_name = p_thing.Name ?? "",
            m_shortName = p_thing.Description ?? "",
            m_hitPoints = p_thing.Health
        };
        StaticEntry shown = Statics.Find(s => s.Node.File == p_file && s.Node.Id == p_thing.ObjectId && !s.Node.Alternate);
        StaticEntry alternate = p_thing.AlternateReference == null ? null
            : Statics.Find(s => s.Node.File == p_file && s.Node.Id == p_thing.AlternateId && s.Node.Alternate);
        int index = Sim.m_gameThings.Count;
        if (shown != null)
        {
            shown.Node.Thing = index;
            thing.m_staticObject = Statics.IndexOf(shown);
        }
        Sim.m_gameThings.Add(thing);
        thingObjects.Add(shown);
        thingAlternates.Add(alternate);
        thingPositions.Add(shown != null ? Vector3Int.RoundToInt(transform.InverseTransformPoint(shown.Mesh.position) * 100f) : Vector3Int.zero);
        thingFiles[thing] = p_file;
    }

    /// <summary>A star's mission table: each objective, its conditions, and the entities of its target file.</summary>
    private void AddMission(BWDMtbl p_table, List<Source> p_files)
    {
        MissionTable mission = Sim.m_missions[p_table.StarId] ?? (Sim.m_missions[p_table.StarId] = new MissionTable());
        mission.m_timeLimit = float.IsInfinity(p_table.MissionTime) ? 0 : (int)p_table.MissionTime;
        mission.m_successSound = p_table.SuccessAudioName ?? "";
        mission.m_failSound = p_table.FailAudioName ?? "";
        foreach (BWDMtbl.MissionObjective entry in p_table.Objectives)
        {
            MissionObjective objective = new MissionObjective
            {
                m_type = entry.Action,
                m_priority = entry.Priority,
                m_mandatory = entry.Critical == 'M',
                m_listed = entry.Type == 'V',
                m_timeLimit = float.IsInfinity(entry.Time) ? -1 : (int)entry.Time,
                m_requiredCount = entry.MechsPerTarget,
                m_engagement = entry.DoNotDisturb,
                m_targetStar = p_table.StarId,
                m_targetObjective = entry.TargetNumber,
                m_successSound = entry.SuccessAudioName ?? "",
                m_failSound = entry.FailAudioName ?? "",
                m_title = entry.Description ?? ""
            };
            int conditions = 0;
            foreach (BWDMtbl.ActivationRecord record in entry.recordList)
            {
                int kind = record.Result == 'C' ? 1 : record.Result == 'S' ? 2 : record.Result == 'F' ? 3 : 0;
                if (kind == 0 || conditions >= objective.m_conditionKinds.Length)
                    continue;
                objective.m_conditionKinds[conditions] = kind;
                objective.m_conditionObjectives[conditions] = record.ObjectiveNumber;
                objective.m_conditionStars[conditions++] = record.StarId;
            }
            // With no conditions an objective holds from the start, which only all-mode gives.
            objective.m_allConditions = entry.RecordOperator == 1 || conditions == 0;
            AddTargets(objective, entry.TargetBwdName);
            mission.m_objectives.Add(objective);
        }
    }

    /// <summary>The mechs, things and nav points the target file placed.</summary>
    private void AddTargets(MissionObjective p_objective, string p_file)
    {
        if (string.IsNullOrEmpty(p_file))
            return;
        int count = 0;
        void Add(int p_target)
        {
            if (count < p_objective.m_targets.Length)
                p_objective.m_targets[count++] = p_target;
        }
        foreach (Player player in Sim.m_players)
            if (string.Equals(playerFiles[player], p_file, StringComparison.OrdinalIgnoreCase))
                Add((int)TargetClass.Piece | player.m_index);
        for (int i = 0; i < Sim.m_gameThings.Count; i++)
            if (string.Equals(thingFiles[Sim.m_gameThings[i]], p_file, StringComparison.OrdinalIgnoreCase))
                Add((int)TargetClass.Thing | i);
        for (int i = 0; i < Sim.m_navs.Count; i++)
            if (string.Equals(navFiles[Sim.m_navs[i]], p_file, StringComparison.OrdinalIgnoreCase))
                Add((int)TargetClass.NavPoint | i);
        p_objective.m_targetCount = count;
    }

    /// <summary>Each player's mech model, in its star's colours, where the player stands.</summary>
    private void BuildModels()
    {
        foreach (Player player in Sim.m_players)
        {
            if (prj != null && MechModel.FindBwd(prj, player.m_chassis) < 0)
            {
                problems.Add("no chassis " + player.m_chassis + " for " + player.m_name);
                continue;
            }
            GameObject model = MechViewer.SpawnMech(player.m_chassis,
                (BWDStar.Star.Faction)Sim.m_teams[player.m_team].m_affiliation);
            model.transform.SetParent(transform, false);
            model.transform.localPosition = (Vector3)player.m_position / 100f;
            model.transform.localEulerAngles = new Vector3(0f, player.m_heading / 65536f, 0f);
            player.m_model = model;
        }
    }

    // ---- the world's parts ----------------------------------------------------------------

    /// <summary>Collision shapes for the built objects, once their meshes exist: a thing's shape carries its index.</summary>
    public void RegisterShapes()
    {
        bool mercs = MWArchive.Instance.Version == MWArchive.ArchiveVersion.Mercenaries;
        foreach (StaticEntry entry in Statics)
        {
            if (entry.Mesh == null || entry.Node.Poly <= 0)
                continue;
            WtbShape geometry = WtbShape.Read(PrjCache.Resource(prj, "POLY", entry.Node.Poly), mercs);
            CollisionShape shape = new CollisionShape(entry.Mesh, geometry, entry.Node.Animated)
            {
                Kind = entry.Node.Type & 0xF0 | (entry.Node.Thing >= 0 ? (int)ShapeKind.Data : 0),
                Owner = entry.Node.Thing,
                CollisionType = entry.Node.Collision
            };
            // Kind 0x70 takes no hits, as on the mechs.
            ShapeRegistry.Add(shape, (entry.Node.Type & 0xF0) != 0x70 && !entry.Node.Alternate);
            if (entry.Node.Thing >= 0)
                thingShapes[entry.Node.Thing] = shape;
        }
    }

    /// <summary>Ground: the built objects of kind 0 (boxes) and 5 (terrain), static unless a task moves them.</summary>
    public IEnumerable<(Transform, int, bool, bool)> GroundShapes()
    {
        foreach (StaticEntry entry in Statics)
        {
            int kind = (entry.Node.Type & 0xF0) >> 4;
            if (entry.Mesh != null && !entry.Node.Alternate && (kind == 0 || kind == 5))
                yield return (entry.Mesh, kind, !entry.Node.Animated, false);
        }
    }

    public bool IsAnimated(Block p_node) => p_node != null && p_node.Animated;

    /// <summary>The direction to the light object from the world's origin.</summary>
    public bool LightObjectPosition(out Vector3 p_toLight)
    {
        p_toLight = LightObjectNode != null ? transform.InverseTransformPoint(LightObjectNode.position).normalized : Vector3.zero;
        return LightObjectNode != null && p_toLight != Vector3.zero;
    }

    /// <summary>Keeps the running world's thing positions, once a step.</summary>
    public static void UpdateGeoCache()
    {
        if (s_running == null)
            return;
        for (int i = 0; i < s_running.thingObjects.Count; i++)
        {
            StaticEntry entry = s_running.thingObjects[i];
            if (entry != null && entry.Mesh != null)
                s_running.thingPositions[i] = SimNodes.Units(entry.Mesh).ToUnits();
        }
    }

    public Vector3Int ThingPosition(int p_index) =>
        p_index >= 0 && p_index < thingPositions.Count ? thingPositions[p_index] : Vector3Int.zero;

    public Transform ThingObject(int p_index) =>
        p_index >= 0 && p_index < thingObjects.Count ? thingObjects[p_index]?.Mesh : null;

    public CollisionShape ThingShape(int p_index) =>
        thingShapes.TryGetValue(p_index, out CollisionShape shape) ? shape : null;

    /// <summary>Whether the thing still stands, and where.</summary>
    public bool ThingStanding(int p_index, out Vector3Int p_at)
    {
        p_at = ThingPosition(p_index);
        Transform obj = ThingObject(p_index);
        return obj != null && obj.gameObject.activeInHierarchy && (Sim.m_gameThings[p_index].m_flags & 4) == 0;
    }

    /// <summary>A destroyed thing: marked so, its object swapped for its wreck and its shape out of the way.</summary>
    public void DestroyThingObject(int p_index)
    {
        if (p_index < 0 || p_index >= Sim.m_gameThings.Count)
            return;
        Sim.m_gameThings[p_index].m_flags |= 4;
        CollisionShape shape = ThingShape(p_index);
        if (shape != null)
            ShapeCollision.DisableShapeCollision(shape);
        Transform obj = ThingObject(p_index);
        StaticEntry wreck = thingAlternates[p_index];
        if (wreck != null && wreck.Mesh != null)
        {
            wreck.Mesh.gameObject.SetActive(true);
            CollisionShape wreckShape = ShapeRegistry.Of(wreck.Mesh);
            if (wreckShape != null)
                ShapeCollision.EnableShapeCollision(wreckShape);
            if (obj != null)
                obj.gameObject.SetActive(false);
        }
    }

    /// <summary>A tunnel door is a thing moved along a path: it opens and can't be shot down.</summary>
    public bool IsTunnelDoor(int p_index) =>
        p_index >= 0 && p_index < thingObjects.Count && thingObjects[p_index] != null && thingObjects[p_index].Node.Path;

    // ---- sides and objectives -------------------------------------------------------------

    /// <summary>The player's side as a TeamName.</summary>
    public int PlayerSide(int p_index)
    {
        if (p_index >= 0 && p_index < Sim.m_players.Count && Sim.m_players[p_index].m_team == Sim.m_localStar)
            return TeamName.Player;
        return SideName(Teams.GetPlayerSide(Sim, p_index));
    }

    /// <summary>The thing's side as a TeamName.</summary>
    public int ThingSide(int p_index)
    {
        if (Teams.ThingTeam(Sim, p_index) == Sim.m_localStar && Sim.m_localStar >= 0)
            return TeamName.Player;
        return SideName(Teams.GetThingSide(Sim, p_index));
    }

    private static int SideName(int p_side) =>
        p_side == (int)TerrainSide.Friendly ? TeamName.Friendly
        : p_side == (int)TerrainSide.Enemy ? TeamName.Enemy : TeamName.Neutral;

    /// <summary>A match seen from its local player: that player's star is friendly, every other star hostile.</summary>
    public void SideTeamsByLocalStar()
    {
        Player local = SimMain.PlayerOf(SimMain.g_localPlayerId);
        if (local == null || local.m_index >= Sim.m_players.Count)
            return;
        Sim.m_localStar = local.m_team;
        for (int team = 0; team < World.c_maxTeams; team++)
        {
            Sim.m_teams[team].m_side = team == local.m_team ? (int)TerrainSide.Friendly : (int)TerrainSide.Enemy;
            Sim.m_starSides[team] = Sim.m_teams[team].m_side;
        }
    }

    public void UpdateObjectives()
    {
        Demech2.Objectives.UpdateObjectives(Sim);
    }

    /// <summary>
    /// The local star's result, handed back through SimHandoff: the star at 0, the objective
    /// count at 4, the mission time at 8 and 12, the mission's status at 16; then a 52-byte entry
    /// an objective: 1 for success or 0, its priority, type, the time it ended (-1 when it didn't),
    /// whether it was mandatory, and its title.
    /// </summary>
    public void WriteMissionResult()
    {
        byte[] result = new byte[ResultHeader + ResultObjectives * ResultEntry];
        MissionTable table = Demech2.Objectives.MissionOf(Sim, Sim.m_localStar);
        int count = table != null ? Math.Min(table.m_objectives.Count, ResultObjectives) : 0;
        BitConverter.GetBytes(Sim.m_localStar).CopyTo(result, 0);
        BitConverter.GetBytes(count).CopyTo(result, 4);
        if (table != null)
        {
            BitConverter.GetBytes(table.m_startTime).CopyTo(result, 8);
            BitConverter.GetBytes(table.m_endTime).CopyTo(result, 12);
            BitConverter.GetBytes(table.m_status).CopyTo(result, 16);
        }
        for (int i = 0; i < count; i++)
        {
            MissionObjective objective = table.m_objectives[i];
            int at = ResultHeader + i * ResultEntry;
            BitConverter.GetBytes(objective.m_state == 5 ? 1 : 0).CopyTo(result, at);
            BitConverter.GetBytes(objective.m_priority).CopyTo(result, at + 4);
            BitConverter.GetBytes(objective.m_type).CopyTo(result, at + 8);
            BitConverter.GetBytes(objective.m_endTime >= 0 && objective.m_state >= 5 ? objective.m_endTime : -1).CopyTo(result, at + 12);
            BitConverter.GetBytes(objective.m_mandatory ? 1 : 0).CopyTo(result, at + 16);
            byte[] title = System.Text.Encoding.ASCII.GetBytes(objective.m_title ?? "");
            Array.Copy(title, 0, result, at + 20, Math.Min(title.Length, ResultEntry - 21));
        }
        SimHandoff.WriteMissionResults(result);
    }

    public void DebugDumpMechs(string p_when)
    {
        if (!InertDiagEnabled)
            return;
        foreach (Mech mech in SimMain.g_mechs)
            if (mech != null)
                Debug.Log(string.Format("SceneModel: {0}: mech {1} team {2} state {3} target 0x{4:x} at {5}",
                    p_when, mech.m_player.m_index, mech.m_player.m_team, mech.m_aiState,
                    mech.m_targetInfo.m_target, mech.ObjectPosition));
    }

    // ---- the Mercenaries objective rules ----------------------------------------------------

    /// <summary>A line for an objective that ended: its title and how.</summary>
    public static string MercsAnnouncement(MissionObjective p_objective, int p_state)
    {
        string title = p_objective != null ? p_objective.m_title : "";
        return p_state == 5 ? title + " completed" : p_state == 6 ? title + " failed" : title;
    }

    /// <summary>Whether any living member of the team is within the target's radius.</summary>
    public bool MercsIsTeamNearTarget(int p_target, int p_team)
    {
        int index = p_target & 0xff;
        Vector3Int at;
        long radius = 20000;
        switch (p_target & (int)TargetClass.Mask)
        {
            case (int)TargetClass.Piece:
                if (index >= Sim.m_players.Count) return false;
                at = Demech2.Objectives.PositionOf(Sim, index);
                break;
            case (int)TargetClass.Thing:
                if (index >= Sim.m_gameThings.Count) return false;
                at = ThingPosition(index);
                break;
            case (int)TargetClass.NavPoint:
                if (index >= Sim.m_navs.Count) return false;
                at = Sim.m_navs[index].m_position;
                if (Sim.m_navs[index].m_radius > 0) radius = Sim.m_navs[index].m_radius;
                break;
            default:
                return false;
        }
        foreach (Player member in Sim.m_players)
            if (member.m_team == p_team && (member.m_flags & 6) == 0
                && Demech2.Objectives.IsWithin(Demech2.Objectives.PositionOf(Sim, member.m_index) - at, radius))
                return true;
        return false;
    }

    /// <summary>An objective slot: the table's own, or past them a spare the table keeps.</summary>
    public MissionObjective MercsSlot(int p_star, int p_index)
    {
        MissionTable table = Demech2.Objectives.MissionOf(Sim, p_star);
        if (table == null || p_index < 0)
            return null;
        if (p_index < table.m_objectives.Count)
            return table.m_objectives[p_index];
        MissionObjective[] spare = table.X().m_spare;
        return p_index < spare.Length ? spare[p_index] ?? (spare[p_index] = new MissionObjective()) : null;
    }

    public void MercsClearAnnounced(int p_index)
    {
        if (p_index >= 0 && p_index < Sim.m_objectiveAnnounced.Length)
            Sim.m_objectiveAnnounced[p_index] = false;
    }

    public MissionTable MercsTargetMissionOf(MissionObjective p_objective) =>
        Demech2.Objectives.MissionOf(Sim, p_objective.m_targetStar);

    public MissionObjective MercsTargetObjectiveOf(MissionObjective p_objective) =>
        MercsSlot(p_objective.m_targetStar, p_objective.m_targetObjective);

    // ---- the cockpit's view -----------------------------------------------------------------

    public IReadOnlyList<Player> CockpitPlayers => Sim.m_players;
    public IReadOnlyList<NavPoint> CockpitNavs => Sim.m_navs;
    public int LocalStar => Sim.m_localStar;
    public int GroundColor => Settings.GroundColor;
    public string AnonymousInstallationName => "Installation";

    /// <summary>The Demech2 side, 0 friendly, 1 enemy, 2 neutral.</summary>
    int ICockpitWorld.PlayerSide(int p_index) => Teams.GetPlayerSide(Sim, p_index);

    public List<CockpitObjective> Objectives(int p_star)
    {
        List<CockpitObjective> rows = new List<CockpitObjective>();
        MissionTable table = Demech2.Objectives.MissionOf(Sim, p_star);
        if (table != null)
            foreach (MissionObjective objective in table.m_objectives)
                rows.Add(new CockpitObjective(objective.m_title, objective.m_priority, objective.m_listed, objective.m_state));
        return rows;
    }

    public int MissionTimeLimit(int p_star)
    {
        MissionTable table = Demech2.Objectives.MissionOf(Sim, p_star);
        return table != null ? table.m_timeLimit : 0;
    }

    private void OnDestroy()
    {
        if (s_running == this)
            s_running = null;
    }
}
