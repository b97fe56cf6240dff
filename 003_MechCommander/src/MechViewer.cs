using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Demech2;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>Browses a mech archive: animated mechs driven by the game's motion
/// logic, a world's sub-scenes, or the whole world with a free camera.</summary>
/// <remarks>
/// Archives come from gamefolder.txt's install or the DOS PRJ.
/// </remarks>
public sealed class MechViewer : MonoBehaviour
{
    /// <summary>The DOS archive the Install/DOS switch opens.</summary>
    private const string DosPrj = "D:/UnityProjects/MW2/MSDOS/MECH2/MW2.PRJ";
    [SerializeField] private Material groundMaterial;
    /// <summary>The level's Volume profile, registered for the viewer's whole
    /// lifetime.</summary>
    [SerializeField] private VolumeProfile skyProfile;

    private PrjFile prj;
    /// <summary>Runtime-built panel - OnGUI needs no assets in scene.</summary>
    private Rect panel = new Rect(10f, 10f, 260f, 720f);
    /// <summary>True while the Install/DOS switch has put the DOS archive in
    /// place of the install's.</summary>
    private bool dos;
    private List<KeyValuePair<string, int>> worlds = new List<KeyValuePair<string, int>>(),
        mechs = new List<KeyValuePair<string, int>>();
    /// <summary>Open-time defaults: a world key prefix and a mech name, picked
    /// when the archive has them.</summary>
    [SerializeField] private string startWorld = "AMY_", startMech = "TIMBRWLF.BWD";
    private int world, mech, faction;
    // the world's sub-scenes, KeyValuePair<name, resource id>.
    private List<KeyValuePair<string, int>> scenes = new List<KeyValuePair<string, int>>();
    /// <summary>-1: the mech list's model is shown; -2: the whole world is;
    /// >= 0: a sub-scene of it.</summary>
    private int scene = -1;
    /// <summary>-2 is the whole world: built at once, flown with a free camera,
    /// the ground plane off.</summary>
    private const int WholeWorld = -2;
    private SceneLoad textures;
    private GameObject model;
    // the built world; worldPhase -1 = the world's own time of day.
    private SceneModel wholeWorld;
    private int worldPhase = -1;
    private float throttle;
    private bool reverse;
    private string error;
    /// <summary>Note on a failed archive open, cleared when an archive
    /// opens.</summary>
    private string notice;
    private readonly SantaHatAuthoring santaHat = new SantaHatAuthoring();
    // orbit camera around the model
    private float yaw = 210f, pitch = 15f, distance = 25f;
    private Vector3 target = new Vector3(0f, 6f, 0f);
    // time of the one-shot material dump; -1 = none pending
    private float dumpAt = -1f;
    private bool framed;
    private Vector2 listScroll, sceneScroll;
    /// <summary>Whether the world list is open below the world selector.</summary>
    private bool worldListOpen;
    private Vector2 worldScroll;
    /// <summary>Scroll of the whole-world panel's go-to list.</summary>
    private Vector2 gotoScroll;

    /// <summary>The whole world's time-of-day look, made on first use around
    /// the sun.</summary>
    private WorldEnvironment worldLook;
    private FreeCamera freeCamera;
    /// <summary>The main ground plane, off while the world is shown whole.</summary>
    private GameObject ground;
    /// <summary>Main directional light, its pose put back on leaving the whole
    /// world.</summary>
    private Light sun;
    private Quaternion sunRotation;
    private float sunIntensity;
    private float nearPlane, farPlane;
    private Color sunColor;

    private void Awake()
    {
        if (skyProfile != null)
            SharedVolume.Add(skyProfile, 0f, true);
    }

    private void OnDestroy()
    {
        if (skyProfile != null)
            SharedVolume.Remove(skyProfile);
    }

    private void Start()
    {
        if (!GameFiles.Valid)
        {
            error = "No game folder (gamefolder.txt).";
            return;
        }
        SimLoop.Ensure();
        textures = CreateLegacyHolders();
        MakeGround();
        if (Camera.main != null)
        {
            // the whole world flies this camera; otherwise it stays off.
            freeCamera = Camera.main.gameObject.AddComponent<FreeCamera>();
            freeCamera.enabled = false;
        }
        OpenArchive(GameFiles.Prj);
    }

    /// <summary>Points the viewer at a mech archive: lists its SCN1 worlds and
    /// animated mechs, keeping the current picks where they exist.</summary>
    private bool OpenArchive(string p_path)
    {
        // The current keys are read before the new archive replaces the lists, so a world or mech
        // with the same name can be picked again afterwards.
        var worldName = worlds != null && worlds.Count > 0 ? worlds[world].Key : startWorld;
        var mechName = mechs != null && mechs.Count > 0 ? mechs[mech].Key : startMech;
        try
        {
            if (!GameFs.FileExists(p_path))
                throw new FileNotFoundException("not found");
            MWArchive.Instance.Open(p_path);
        }
        catch (Exception e)
        {
            notice = "Couldn't open " + p_path + ": " + e.Message;
            return false;
        }
        notice = null;
        // The whole world is left before the archive state is reset, so its teardown and
        // clip-plane restore happen before the legacy state is cleared. No textures are reloaded
        // here because ResetLegacyState follows.
        LeaveWholeWorld(false);
        if (model != null)
            Destroy(model);
        model = null;
        scene = -1;
        // The holder is given an empty texture list here; LoadWorld fills it for the chosen world.
        // Until then, LoadMech and LoadScene return without building anything.
        prj = ResetLegacyState(textures);
        worlds = new List<KeyValuePair<string, int>>();
        foreach (var id in prj.GetResourceIds("BWD"))
        {
            var name = prj.GetResourceName("BWD", id);
            if (name != null && name.EndsWith("SCN1.BWD", StringComparison.OrdinalIgnoreCase))
                worlds.Add(new KeyValuePair<string, int>(name.ToUpper(), id));
        }
        worlds.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        mechs = MechModel.ListAnimated(prj);
        // The world is matched by key prefix and the mech by whole name. A miss gives FindIndex's
        // -1, which the Max turns into the first entry.
        world = Mathf.Max(0, worlds.FindIndex(w => w.Key.StartsWith(worldName, StringComparison.OrdinalIgnoreCase)));
        mech = Mathf.Max(0, mechs.FindIndex(m => string.Equals(m.Key, mechName, StringComparison.OrdinalIgnoreCase)));
        LoadWorld();
        return true;
    }

    private void LoadWorld()
    {
        if (worlds.Count == 0)
            return;
        var tree = BwdStream.Includes(prj, worlds[world].Value);
        // The scenario prefix is the first four characters of the world key. Keys ending in
        // SCN1.BWD are always longer than four characters, so Substring cannot throw here.
        LoadScenarioTextures(prj, tree, worlds[world].Key.Substring(0, 4), textures);
        scenes = SceneModel.ListScenes(prj, tree);
        // A sub-scene index from the previous world may point past this world's list, so it falls
        // back to the mech view. The whole-world value, -2, is kept.
        if (scene >= scenes.Count)
            scene = -1;
        LoadCurrent();
    }

    /// <summary>Loads a scenario's textures into the holder, as a legacy
    /// scenario does.</summary>
    public static void LoadScenarioTextures(PrjFile p_prj, List<int> p_tree, string p_prefix,
        SceneLoad p_textures, BWDPalg.PaletteID p_palette = BWDPalg.PaletteID.DefaultPalette)
    {
        LoadSteps.Drain(ScenarioTextures.Load(p_prj, p_tree, p_prefix, p_textures, p_palette));
    }

    /// <summary>A scenario's loose BWD records (INCL with -2): each names a loose
    /// BWD to read, whose BMID records after a BMPJ point their slot at the
    /// container's texture of that bitmap name.</summary>
    public static void ApplyLooseBitmaps(PrjFile p_prj, List<int> p_tree, BWDTextureContainer p_container)
    {
        foreach (var container in p_tree)
            foreach (var record in BwdStream.Read(p_prj, container))
            {
                // Only INCL records whose 16-bit field at offset 8 is -2 name a loose BWD; every
                // other INCL is skipped.
                if (record.Tag != "INCL" || record.S16(8) != -2)
                    continue;
                var bwd = SceneModel.ReadLooseBwd(record.Text(10));
                if (bwd == null)
                    continue;
                string bitmap = null;
                // A BMPJ sets the bitmap name, and the next BMID uses it and then clears it. A
                // BMID with no BMPJ before it is ignored.
                foreach (var inner in BwdStream.Read(bwd))
                    if (inner.Tag == "BMPJ")
                        bitmap = inner.Text(10);
                    else if (inner.Tag == "BMID" && bitmap != null)
                    {
                        foreach (var texture in p_container.Textures.Values)
                            if (texture.Frames != null && texture.Frames.Count > 0
                                && string.Equals(texture.Frames[0].TextureName, bitmap, StringComparison.OrdinalIgnoreCase))
                            {
                                // The slot comes from the BMID's id and the archive's edition, and
                                // it is overwritten with the first texture whose first frame has
                                // the bitmap's name.
                                p_container.Textures[BWDTextureContainer.RecordSlot(inner.S16(8), AssetSource.Of(p_prj).Edition)] = texture;
                                break;
                            }
                        bitmap = null;
                    }
            }
    }

    private void LoadCurrent()
    {
        if (scene == WholeWorld)
            LoadWholeWorld();
        else if (scene >= 0)
            LoadScene();
        else
            LoadMech();
    }

    /// <summary>The world laid out whole, flown with the free camera, the
    /// ground plane off.</summary>
    private void LoadWholeWorld()
    {
        if (model != null) Destroy(model);
        model = null;
        // The previous build is destroyed each time, so changing the time of day rebuilds the
        // whole world from scratch.
        if (wholeWorld != null) Destroy(wholeWorld.gameObject);
        if (worlds.Count == 0)
            return;
        if (worldLook == null)
        {
            sun = FindDirectionalLight();
            // The environment is made once and reused for every later whole-world build, and it is
            // hidden again on leaving.
            worldLook = WorldEnvironment.CreateRuntime(sun, 10f);
        }
        // The sun's pose and the clip planes are saved only when entering the world; a rebuild
        // with the camera already on must not record the world's own values as the ones to
        // restore.
        if (freeCamera != null && !freeCamera.enabled)
        {
            if (sun != null)
            {
                sunRotation = sun.transform.rotation;
                sunIntensity = sun.intensity;
                sunColor = sun.color;
            }
            // the camera's clip planes, put back on leaving
            var whole = freeCamera.GetComponent<Camera>();
            nearPlane = whole.nearClipPlane;
            farPlane = WorldFarPlane.Get(whole);
            freeCamera.enabled = true;
        }
        if (ground != null) ground.SetActive(false);
        wholeWorld = WorldBuilder.Build(worlds[world].Key, worldPhase, textures, worldLook);
        WorldScene.PlaceAtStart(wholeWorld, freeCamera);
    }

    /// <summary>Back to the model view: the whole world gone, the free camera
    /// off, the ground, the sun's pose and the clip planes back. With
    /// p_reloadTextures the archive state is reset and the current world's
    /// textures reloaded.</summary>
    private void LeaveWholeWorld(bool p_reloadTextures)
    {
        // Nothing needs undoing when no world exists and the free camera is off. This makes the
        // call cheap for every mech or scene load.
        if (wholeWorld == null && (freeCamera == null || !freeCamera.enabled))
            return;
        if (wholeWorld != null)
            Destroy(wholeWorld.gameObject);
        wholeWorld = null;
        // Tasks the built world queued on the sim loop are dropped so they don't outlive it.
        SimLoop.DetachedTasks.Clear();
        if (worldLook != null) worldLook.Show(false);
        if (ground != null) ground.SetActive(true);
        if (sun != null)
        {
            sun.transform.rotation = sunRotation;
            sun.intensity = sunIntensity;
            sun.color = sunColor;
        }
        if (freeCamera != null && freeCamera.enabled)
        {
            freeCamera.enabled = false;
            var c = freeCamera.GetComponent<Camera>();
            c.nearClipPlane = nearPlane;
            WorldFarPlane.Set(c, farPlane);
        }
        // Skipped when the archive was just reopened, since the caller resets the state itself.
        if (p_reloadTextures && worlds.Count > 0)
        {
            prj = ResetLegacyState(textures);
            LoadScenarioTextures(prj, BwdStream.Includes(prj, worlds[world].Value), worlds[world].Key.Substring(0, 4), textures);
        }
    }

    /// <summary>The scene's first directional light.</summary>
    private static Light FindDirectionalLight()
    {
        foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.type == LightType.Directional)
                return l;
        return null;
    }

    /// <summary>The selected sub-scene, built by <see cref="SceneModel"/> under
    /// a new root in the chosen faction.</summary>
    private void LoadScene()
    {
        LeaveWholeWorld(true);
        if (model != null) Destroy(model);
        model = null;
        // Also returns when the holder has no textures, as after an archive with no worlds.
        if (scene < 0 || scene >= scenes.Count || textures.textures.Count == 0)
            return;
        framed = false;
        // The material dump is scheduled two seconds after the load.
        dumpAt = Time.time + 2f;
        model = new GameObject("player " + scenes[scene].Key);
        // The faction is set before Create builds the scene's parts under this root.
        model.AddComponent<GPSParams>().faction = (BWDStar.Star.Faction)faction;
        SceneModel.Create(prj, scenes[scene].Value, model);
    }

    private MotionPlayer CurrentPlayer() =>
        model != null && model.TryGetComponent<LegacyMechAnimation>(out var anim) ? anim.Player : null;

    private void LoadMech()
    {
        LeaveWholeWorld(true);
        if (model != null) Destroy(model);
        model = null;
        if (mechs.Count == 0 || textures.textures.Count == 0)
            return;
        string name = mechs[mech].Key.ToUpper();
        // a fresh model frames itself on its first live frame
        framed = false;
        dumpAt = Time.time + 2f;
        model = SpawnMech(name, (BWDStar.Star.Faction)faction);
        model.AddComponent<LegacyMechAnimation>();
        santaHat.OnMechLoaded(model, name);
    }

    /// <summary>The SceneManager and Manager objects the legacy loaders look
    /// up; returns the SceneManager's texture holder.</summary>
    public static SceneLoad CreateLegacyHolders()
    {
        UseMesh.UseMeshOverrides = false;
        var o = new GameObject("SceneManager") { tag = "SceneManager" };
        var textures = o.AddComponent<SceneLoad>();
        textures.enabled = false;
        new GameObject("Manager").AddComponent<GraphicsOptions>();
        return textures;
    }

    /// <summary>Clears the archive's cached resources and the legacy loaders'
    /// state for a freshly opened archive, and returns its PRJ.</summary>
    public static PrjFile ResetLegacyState(SceneLoad p_textures)
    {
        MWArchive.Instance.ClearResourceCache();
        Reels.Reset();
        MissionData.Reset();
        MissionData.bwdContainer = new Dictionary<string, BWDContainer>();
        // a fresh texture set for the holder
        p_textures.textures = new List<BWDTextureContainer>();
        return MWArchive.Instance.Prj;
    }

    /// <summary>A mech from the MechLoader prefab for p_bwdName, in p_faction's
    /// colours. Loads the mech's BWD from the archive first if it isn't yet.</summary>
    public static GameObject SpawnMech(string p_bwdName, BWDStar.Star.Faction p_faction)
    {
        string name = p_bwdName.ToUpper();
        // Block 0 is added only when there are no blocks at all.
        if (MissionData.blocks.Count == 0)
            MissionData.blocks.Add(0, new BWDBlk());
        // The BWD is loaded only when its container is not cached yet; ResetLegacyState clears
        // that cache.
        if (!MissionData.bwdContainer.ContainsKey(name))
            MWArchive.Instance.Load<MWBWDFile>("BWD/" + name);
        var model = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/MechLoader"));
        model.name = "player " + name;
        AssetScope.Mark(model, AssetSource.Local);
        model.GetComponent<MechLoad>().Load(name);
        model.AddComponent<GPSParams>().faction = p_faction;
        return model;
    }

    /// <summary>Adds the BWD's cockpit object (type 160) to p_model under its
    /// parent; null when there is none.</summary>
    public static Transform AddCockpit(GameObject p_model, string p_bwdName)
    {
        if (!MissionData.bwdContainer.TryGetValue(p_bwdName.ToUpper(), out var bwd) || bwd.obj == null)
            return null;
        // the cockpit is the object of type 160 in the high nibble
        BWDObj cockpit = null;
        foreach (var o in bwd.obj.Values)
            if ((o.ObjectType & 0xF0) == 160)
            {
                cockpit = o;
                break;
            }
        if (cockpit == null)
            return null;
        var parent = p_model.transform;
        // If no child part has the parent id, the cockpit stays under the model root.
        if (cockpit.ParentId > 0)
            foreach (var op in p_model.GetComponentsInChildren<ObjectParams>(true))
                if (op.transform != p_model.transform && op.objID == cockpit.ParentId)
                {
                    parent = op.transform;
                    break;
                }
        var it = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/MeshLoader"));
        it.name = cockpit.Mesh;
        it.transform.parent = parent;
        // A parent id of -2 places the cockpit in world coordinates even though it is still
        // parented under the model.
        if (cockpit.ParentId == -2)
        {
            // legacy static: world coordinates
            it.transform.position = cockpit.Position;
            it.transform.eulerAngles = cockpit.Rotation;
        }
        else
        {
            // mount
            it.transform.localPosition = cockpit.Position;
            it.transform.localEulerAngles = cockpit.Rotation;
        }
        var op2 = it.GetComponent<ObjectParams>();
        op2.bwdFile = cockpit.bwdFile;
        op2.objID = cockpit.ObjectId;
        op2.parentID = cockpit.ParentId;
        op2.objPos = cockpit.Position;
        op2.blkxPos = Vector3.zero;
        op2.ownLocalPos = it.transform.localPosition;
        op2.parentBWD = "";
        op2.scrounge = cockpit.Scrounge;
        it.GetComponent<UseMesh>().LitColorFaces = true;
        // a part already carrying the cockpit's id takes it in its place
        foreach (var stand in p_model.GetComponentsInChildren<ObjectParams>(true))
            if (stand != op2 && stand.transform != p_model.transform
                && stand.objID == cockpit.ObjectId)
            {
                it.transform.SetParent(stand.transform, false);
                it.transform.localPosition = Vector3.zero;
                it.transform.localRotation = Quaternion.identity;
                op2.ownLocalPos = Vector3.zero;
                break;
            }
        return it.transform;
    }

    private void Update()
    {
        var player = CurrentPlayer();
        if (player != null)
        {
            // the throttle slider is 0..1
            player.m_throttle = 1024 + Mathf.RoundToInt(throttle * 1024f);
            player.m_reverse = reverse;
        }
        if (model != null)
        {
            // frame on the first frame the mesh has bounds
            if (!framed)
                Frame();
            // the one-shot material dump, two seconds after a load
            if (dumpAt > 0f && Time.time >= dumpAt)
            {
                dumpAt = -1f;
                DumpMaterials();
            }
        }
        var cam = Camera.main;
        // the free camera owns the view in the whole world: the orbit is
        // for the model view only.
        if (cam == null || scene == WholeWorld)
            return;
        var rot = Quaternion.Euler(pitch, yaw, 0f);
        cam.transform.SetPositionAndRotation(target - rot * Vector3.forward * distance, rot);
    }

    private void OnGUI()
    {
        Event e = Event.current;
        // nearly full-height panel
        panel.height = Mathf.Max(720, Screen.height - 20);
        // the fly camera mustn't read these presses
        if (freeCamera != null)
            freeCamera.IgnoreRect = panel;
        // Right-drag and the wheel orbit only outside the panel, so scrolling the lists doesn't
        // zoom the view.
        if (scene != WholeWorld && !panel.Contains(e.mousePosition))
        {
            if (e.type == EventType.MouseDrag && e.button == 1)
            {
                yaw += e.delta.x * 0.3f;
                // Pitch is kept between -10 and 85 degrees, so the camera never flips over the
                // top.
                pitch = Mathf.Clamp(pitch + e.delta.y * 0.3f, -10f, 85f);
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel)
            {
                // Zoom is multiplicative, 5% per wheel step, and is clamped to 4..200 like the
                // framing distance.
                distance = Mathf.Clamp(distance * (1f + e.delta.y * 0.05f), 4f, 200f);
                e.Use();
            }
        }
        GUILayout.BeginArea(panel, GUI.skin.box);
        // With no game folder, Start returned before the lists were made, so the panel must stop
        // here.
        if (error != null)
        {
            GUILayout.Label(error);
            GUILayout.EndArea();
            return;
        }
        string edition = MWArchive.Instance.Version == MWArchive.ArchiveVersion.Eight_Bit ? "8-bit (XEL)" : "3D card";
        if (GUILayout.Button((dos ? "DOS PRJ" : "Install PRJ") + ": " + edition + "  (switch)"))
        {
            // Switching to the other archive, not the current one: the DOS flag means the DOS PRJ
            // is open now.
            if (OpenArchive(dos ? GameFiles.Prj : DosPrj))
                dos = !dos;
        }
        if (notice != null) GUILayout.Label(notice);
        // worlds (SCN1 only)
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("<", GUILayout.Width(30)))
            Step(ref world, worlds.Count, -1, LoadWorld);
        // the world selector opens and closes the world list
        if (GUILayout.Button((worldListOpen ? "[-] " : "[+] ") + (worlds.Count > 0 ? WorldTitle(worlds[world].Key) : "-")))
            worldListOpen = !worldListOpen;
        if (GUILayout.Button(">", GUILayout.Width(30)))
            Step(ref world, worlds.Count, 1, LoadWorld);
        GUILayout.EndHorizontal();
        if (worldListOpen)
        {
            worldScroll = GUILayout.BeginScrollView(worldScroll, GUILayout.Height(240));
            for (var i = 0; i < worlds.Count; i++)
                if (GUILayout.Toggle(i == world, WorldTitle(worlds[i].Key), GUI.skin.button) && i != world)
                {
                    world = i;
                    worldListOpen = false;
                    LoadWorld();
                }
            GUILayout.EndScrollView();
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("<", GUILayout.Width(30)) && faction > 0)
        {
            faction--;
            // reload to recolour, except in the whole world
            if (scene != WholeWorld)
                LoadCurrent();
        }
        GUILayout.Label("Faction " + (BWDStar.Star.Faction)faction);
        // The faction index runs from 0 to 9.
        if (GUILayout.Button(">", GUILayout.Width(30)) && faction < 9)
        {
            faction++;
            if (scene != WholeWorld)
                LoadCurrent();
        }
        GUILayout.EndHorizontal();
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(220));
        for (var i = 0; i < mechs.Count; i++)
            if (GUILayout.Toggle(scene == -1 && i == mech, mechs[i].Key, GUI.skin.button))
                if (scene != -1 || i != mech)
                {
                    mech = i;
                    scene = -1;
                    LoadMech();
                }
        GUILayout.EndScrollView();
        // the whole world and the world's sub-scenes
        GUILayout.Label(scenes.Count > 0 ? "Scenes" : "No scenes");
        sceneScroll = GUILayout.BeginScrollView(sceneScroll, GUILayout.Height(160));
        if (worlds.Count > 0 && GUILayout.Toggle(scene == WholeWorld, "Whole world", GUI.skin.button) && scene != WholeWorld)
        {
            scene = WholeWorld;
            LoadWholeWorld();
        }
        for (var i = 0; i < scenes.Count; i++)
            if (GUILayout.Toggle(i == scene, scenes[i].Key, GUI.skin.button) && i != scene)
            {
                scene = i;
                LoadScene();
            }
        GUILayout.EndScrollView();
        if (scene == WholeWorld)
            WholeWorldPanel();
        if (scene == -1)
            santaHat.Gui();
        GUILayout.Label($"Throttle {throttle * 100f:0}%");
        throttle = GUILayout.HorizontalSlider(throttle, 0f, 1f);
        reverse = GUILayout.Toggle(reverse, "Reverse");
        // the mech's motion state
        var player = CurrentPlayer();
        if (player != null)
        {
            if (GUILayout.Button("Reset motion"))
                GPAnim.ResetMotion(player);
            GUILayout.Label($"Motion state {player.m_motionState} -> {player.m_nextMotionState}");
            GUILayout.Label($"Speed level {player.m_speedLevel}  rate {player.m_animRate}");
            GUILayout.Label($"Anim flags 0x{player.m_animFlags:x2}");
        }
        GUILayout.EndArea();
    }

    private void WholeWorldPanel()
    {
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("<", GUILayout.Width(30)))
        {
            // The phase cycles -1, 0..4, where -1 uses the world's own time; five names are
            // indexed from PhaseNames.
            worldPhase = worldPhase <= -1 ? 4 : worldPhase - 1;
            LoadWholeWorld();
        }
        GUILayout.Label("Time " + (worldPhase < 0
            ? "(world's)"
            : WorldEnvironment.PhaseNames[worldPhase]));
        if (GUILayout.Button(">", GUILayout.Width(30)))
        {
            worldPhase = worldPhase >= 4 ? -1 : worldPhase + 1;
            LoadWholeWorld();
        }
        GUILayout.EndHorizontal();
        if (wholeWorld == null)
            return;
        GUILayout.Label($"{wholeWorld.Statics.Count} statics, {wholeWorld.Players.Count} players, {wholeWorld.Navs.Count} navs");
        if (freeCamera != null)
            GUILayout.Label($"Fly: right-drag, WASD/QE, wheel {freeCamera.Speed:0} m/s");
        gotoScroll = GUILayout.BeginScrollView(gotoScroll, GUILayout.Height(140));
        if (GUILayout.Button("Start view"))
            WorldScene.PlaceAtStart(wholeWorld, freeCamera);
        foreach (var p in wholeWorld.Players)
            if (p.m_model != null && GUILayout.Button($"Player {p.m_index}: {p.m_name}"))
                freeCamera.PlaceBehind(p.m_model.transform.position, p.m_heading / 65536f);
        // a mission's navs, stored in hundredths in the world's frame.
        for (var i = 0; i < wholeWorld.Navs.Count; i++)
        {
            var nav = wholeWorld.Navs[i];
            if (GUILayout.Button($"Nav {i}: {nav.m_name}"))
                freeCamera.PlaceBehind(wholeWorld.transform.TransformPoint((Vector3)nav.m_position / 100f),
                    nav.m_heading / 65536f);
        }
        foreach (var problem in wholeWorld.Problems)
            GUILayout.Label(problem);
        GUILayout.EndScrollView();
    }

    // a zero-size bounds would pull the orbit to the origin, so only
    // renderers with some size count.
    private void Frame()
    {
        bool any = false;
        Bounds box = default;
        foreach (var r in model.GetComponentsInChildren<Renderer>())
        {
            if (r.bounds.size == Vector3.zero)
                continue;
            if (!any)
                box = r.bounds;
            else
                box.Encapsulate(r.bounds);
            any = true;
        }
        if (!any)
            return;
        target = box.center;
        // A distance of 2.5 times the half-diagonal: extents of 2, 3 and 6 give a magnitude of 7,
        // so the distance is 17.5.
        distance = Mathf.Clamp(box.extents.magnitude * 2.5f, 4f, 200f);
        framed = true;
    }

    private void DumpMaterials()
    {
        var log = new System.Text.StringBuilder();
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r.TryGetComponent<MeshFilter>(out var mf) ? mf.sharedMesh : null;
            log.AppendLine($"{GetPath(r.transform)}  mesh={(mesh != null ? $"{mesh.name} sub={mesh.subMeshCount}" : "none")}  enabled={r.enabled}");
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) { log.AppendLine("    (null material)"); continue; }
                log.Append($"    {m.name} [{m.shader.name}]");
                foreach (var prop in new[] { "_MainTex", "_BaseColorMap" })
                    if (m.shader.FindPropertyIndex(prop) >= 0)
                    {
                        var t = m.GetTexture(prop);
                        log.Append($"  {prop}={(t != null ? $"{t.name} {t.width}x{t.height}" : "null")} scale={m.GetTextureScale(prop)}");
                    }
                if (m.HasProperty("_BaseColor"))
                    log.Append($"  _BaseColor={m.GetColor("_BaseColor")}");
                log.AppendLine();
            }
        }
        // The dump is overwritten after each load, in the Logs folder beside Assets.
        var path = Path.Combine(Application.dataPath, "../Logs/MechViewerMaterials.txt");
        File.WriteAllText(path, log.ToString());
        Debug.Log("MechViewer: wrote " + path);
    }

    private string GetPath(Transform p_part)
    {
        var path = p_part.name;
        // The path stops below the model root, so it is relative to the model.
        for (var p = p_part.parent; p != null && p != model.transform; p = p.parent)
            path = p.name + "/" + path;
        return path;
    }

    /// <summary>A scenario key labelled with its campaign title when a
    /// campaign mission plays it, the key alone otherwise.</summary>
    private static string WorldTitle(string p_key)
    {
        var scenario = p_key.Replace(".BWD", "");
        foreach (var era in PilotRoster.CampaignMissions)
            foreach (var mission in era)
                if (string.Equals(mission.Scenario, scenario, StringComparison.OrdinalIgnoreCase))
                    return scenario + "  " + mission.Title.Trim();
        return scenario;
    }

    private static void Step(ref int p_index, int p_count, int p_by, Action p_then)
    {
        if (p_count == 0)
            return;
        // Adding p_count before the modulo keeps a backward step from the first entry
        // non-negative: index 0, step -1, count 12 gives (0 - 1 + 12) % 12 = 11. It holds only for
        // steps no larger than the count.
        p_index = (p_index + p_by + p_count) % p_count;
        p_then();
    }

    // a plain ground plane under the model view
    private void MakeGround()
    {
        ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Ground";
        ground.transform.localScale = new Vector3(20, 1, 20);
        if (groundMaterial != null)
            ground.GetComponent<MeshRenderer>().sharedMaterial = groundMaterial;
    }
}
