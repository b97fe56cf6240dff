/*
 * Drives an animated cockpit radar and a near/far switch for road meshes. I76Radar finds a cockpit
 * material animated with "ZRADF" frames and gives it its own texture. Each Update reads keys, then
 * paints one of three views: a sweeping scope with fading contact dots, a bearing frame pointing
 * at the locked target, or a green-tinted view from the turret's muzzle. Contacts come from the
 * combat world's cars within a fixed horizontal reach, and are suppressed entirely while jamming
 * is detected. I76RoadCycle moves each road quad's indices between two submeshes as its camera
 * depth crosses a threshold, and swaps its decal material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class I76Radar : MonoBehaviour
{
    /// <summary>
    /// The sweep animation uses frames 0 to 29 and wraps back to 0. Step turns a sweep frame number
    /// into its angle in radians, and FrameTime gives 0.2 s per frame.
    /// </summary>
    const int Sweep = 29;
    const int OffFrame = 30;
    const float FrameTime = 6.0f / 30f;
    const float Step = 2 * Mathf.PI / Sweep;
    /// <summary>
    /// Horizontal (x/z) distance limit used both for radar contacts and for nearby jammers.
    /// </summary>
    const float ContactReach = 600;

    /// <summary>
    /// Scope centre and radius in pixels, with y counted as a top-down image row like the decoded
    /// frames. A contact at exactly Range lands Radius pixels from the centre.
    /// </summary>
    const float CentreX = 99;
    const float CentreY = 65;
    const float Radius = 51;

    /// <summary>
    /// Decodes a palette-indexed frame into Color32 once and caches it. As a side effect it sets
    /// width and height, which every other drawing method relies on. Source rows are top-down while
    /// Unity textures are bottom-up, so row y is written to row height-1-y. Palette index 255
    /// becomes transparent.
    /// </summary>
    Color32[] Frame(int p_index)
    {
        if (frames.TryGetValue(p_index, out var cached)) { return cached; }
        int width, height;
        byte[] index = builder.FramePixels(names[p_index], out width, out height);
        if (index == null) { return null; }
        this.width = width;
        this.height = height;
        Color32[] palette = builder.Palette;
        var colors = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = index[y * width + x];
                Color32 c = palette[i];
                if (i == 255) { c.a = 0; }
                colors[(height - 1 - y) * width + x] = c;
            }
        }
        frames[p_index] = colors;
        return colors;
    }

    /// <summary>
    /// A contact's State is a palette index. It is 0 when the sweep just hit it, and it then rises
    /// by FadeStep once per elapsed FadeInterval until it reaches FadeMax. For example, after 35
    /// seconds it goes 0, 3, … 105. The value 255 marks the target.
    /// </summary>
    const int FadeMax = 105;
    const int FadeStep = 3;
    const float FadeInterval = 1.0f;

    I76WorldBuilder builder;
    Material material;
    Texture2D texture;
    /// <summary>
    /// Shared cache of decoded frames. Paint clones an entry before drawing on it, so the cached
    /// frame stays unchanged.
    /// </summary>
    readonly Dictionary<int, Color32[]> frames = new Dictionary<int, Color32[]>();

    /// <summary>
    /// Index into Ranges: 0 selects the 100 range and 1 the 600 range.
    /// </summary>
    int mode = 1;

    bool powered = true;
    readonly I76Radar.Sprite[] ranges = new I76Radar.Sprite[2];
    readonly I76Radar.Sprite[] leds = new I76Radar.Sprite[2];

    static readonly float[] Ranges = { 100.0f, 600.0f };

    /// <summary>
    /// When set, this replaces the cockpit's activeInHierarchy check for deciding whether the radar
    /// updates at all.
    /// </summary>
    public System.Func<bool> Visible;

    bool keyed;
    string[] names;

    System.Func<bool> userOff;
    bool wasOff;
    GameObject cockpit;
    AudioSource audio_;
    AudioClip ping;
    AudioClip growl;
    /// <summary>
    /// next is the Time.time at which the next sweep frame is due. previous holds the frame before
    /// the latest advance, and together with frame it bounds the wedge swept since the last paint.
    /// </summary>
    float next;
    int frame;
    int previous;
    bool growled;

    int rangeX, rangeY;
    int ledX, ledY;
    int width, height;
    bool hasLayout;
    byte[] rangePixels;
    byte[] ledPixels;
    int rangeSheetW, ledSheetW;
    I76Resources resources;
    I76Combat target;
    bool cameraOn;
    /// <summary>
    /// Seconds left in which next/prev target presses continue from the current target instead of
    /// restarting the cycle.
    /// </summary>
    float targetTimer;

    Camera radarCamera;
    RenderTexture radarTexture;
    Texture2D readback;
    /// <summary>
    /// Palette indices of the "zradmask" overlay, or null when its size differs from the radar
    /// frames.
    /// </summary>
    byte[] mask;

    /// <summary>
    /// Layer that HideGround assigns to terrain and roads. It also serves as the first frame index
    /// of the bearing frames returned by BearingFrame.
    /// </summary>
    public const int GroundLayer = 31;
    float Range { get { return Ranges[mode]; } }

    public Texture2D Texture { get { return texture; } }

    /// <summary>
    /// Must run before Update does anything, since Update needs texture, player and cockpit. It
    /// stops at the first cockpit material that qualifies as the radar. If none qualifies, texture
    /// stays null and the radar stays idle.
    /// </summary>
    public void Init(I76WorldBuilder p_builder, I76Resources p_resources, GameObject p_cockpit,
                     I76CombatWorld p_combat, I76DriveInput p_input,
                     System.Func<bool> p_userOff, I76AiWorld p_ai)
    {
        ai = p_ai;
        resources = p_resources;
        userOff = p_userOff;
        input = p_input;
        builder = p_builder;
        combat = p_combat;
        player = p_combat.Player;
        cockpit = p_cockpit;

        foreach (Renderer renderer in p_cockpit.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (!builder.AnimatedInfo(materials[i], out names, out keyed)) { continue; }
                // Only an animation with at least 31 frames whose first name starts with ZRADF is
                // taken as the radar. Frame 30 is the off frame.
                if (names.Length < 31 || !names[0].StartsWith("ZRADF", StringComparison.OrdinalIgnoreCase)) { continue; }
                // Decoding frame 0 fills in width and height for the texture created next. An
                // undecodable frame aborts Init entirely.
                if (Frame(0) == null) { return; }

                texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false) { name = "I76 radar" };
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;

                // The copied material replaces only this renderer's slot, so other renderers
                // sharing the original material keep their own texture.
                material = new Material(materials[i]) { name = "I76 radar" };
                if (material.GetTexture("_BaseColorMap") != null) { material.SetTexture("_BaseColorMap", texture); }
                if (material.HasProperty("_EmissiveColorMap") &&
                    material.GetTexture("_EmissiveColorMap") != null)
                { material.SetTexture("_EmissiveColorMap", texture); }
                materials[i] = material;
                renderer.sharedMaterials = materials;

                ping = I76VehicleSound.Load(p_resources, "CRADAR.WAV");
                growl = I76VehicleSound.Load(p_resources, "CGROWL.WAV");
                audio_ = gameObject.AddComponent<AudioSource>();
                audio_.playOnAwake = false;
                audio_.spatialBlend = 0;

                LoadLayout();
                Paint(0, false);
                return;
            }
        }
    }

    /// <summary>
    /// Copies the X, Y, W and H of a table record into four outs. The outs are assigned even when
    /// the lookup fails, so callers must check the returned bool.
    /// </summary>
    static bool Table(I76Elt p_elt, string p_table, string p_entry,
                      out int p_a, out int p_b, out int p_c, out int p_d)
    {
        bool found = p_elt.Find(p_table, p_entry, out var record);
        p_a = record.X; p_b = record.Y; p_c = record.W; p_d = record.H;
        return found;
    }

    /// <summary>
    /// Reads the pixel positions of the range and LED indicators and their sprite rectangles from a
    /// resource named inside the vehicle data. Any early return leaves hasLayout false, and Paint
    /// then skips both overlays.
    /// </summary>
    void LoadLayout()
    {
        byte[] vdf = I76WorldHandoff.Vcf;
        string vcfc = null;
        foreach (var (tag, off, payload) in I76Catalog.Chunks(vdf))
        {
            // A later matching chunk overwrites an earlier one, so the last VCFC chunk with a
            // payload of at least 137 supplies the 13-character name.
            if (tag == "VCFC" && payload >= 137) { vcfc = I76Catalog.Text(vdf, off + 16, 13); }
        }
        byte[] raw = vcfc != null ? resources.Read(vcfc) : null;
        if (raw == null) { return; }

        var elt = I76Elt.ForVdf(resources, raw);
        if (!Table(elt, "zrad.map", "range_pos", out rangeX, out rangeY, out _, out _)) { return; }
        if (!Table(elt, "zrad.map", "led_pos", out ledX, out ledY, out _, out _)) { return; }

        byte[] range = builder.FramePixels("zrge", out var rw, out var rh);
        byte[] lamp = builder.FramePixels("ztge", out var lw, out var lh);
        for (int n = 0; n < 2; n++)
        {
            // A missing entry leaves a default Sprite with null Pixels, which Blit ignores.
            if (Table(elt, "zrge.map", "range_" + (n + 1), out int x, out int y, out int w, out int h))
            { ranges[n] = new Sprite { Pixels = range, SheetWidth = rw, SheetHeight = rh, X = x, Y = y, W = w, H = h }; }
            if (Table(elt, "ztge.map", "radled_" + (n + 1), out x, out y, out w, out h))
            { leds[n] = new Sprite { Pixels = lamp, SheetWidth = lw, SheetHeight = lh, X = x, Y = y, W = w, H = h }; }
        }

        hasLayout = true;
    }

    /// <summary>
    /// Copies a sprite rectangle from a palette-indexed sheet onto a frame, skipping index 255 and
    /// any pixel outside the sheet or the frame. p_yUp is measured from the bottom, so atDown
    /// converts it to the top-down row of the sprite's top edge.
    /// </summary>
    void Blit(Color32[] p_colors, Sprite p_sprite, int p_x, int p_yUp)
    {
        if (p_sprite.Pixels == null) { return; }
        Color32[] palette = builder.Palette;
        int atDown = height - p_yUp - p_sprite.H;
        // With SheetHeight 64, Y 10 and H 8, copying starts at sheet row 47.
        int sheetTop = p_sprite.SheetHeight - p_sprite.Y - p_sprite.H + 1; // top-down sheet
        for (int yy = 0; yy < p_sprite.H; yy++)
        {
            for (int xx = 0; xx < p_sprite.W; xx++)
            {
                int sx = p_sprite.X + xx, sy = sheetTop + yy;
                if (sx < 0 || sx >= p_sprite.SheetWidth || sy < 0 || sy >= p_sprite.SheetHeight) { continue; }
                int i = p_sprite.Pixels[sy * p_sprite.SheetWidth + sx];
                int dx = p_x + xx, dy = atDown + yy;
                if (dx >= 0 && dx < width && dy >= 0 && dy < height)
                {
                    if (i != 255)
                    { Color32 c = palette[i]; c.a = 255; p_colors[(height - 1 - dy) * width + dx] = c; }
                }
            }
        }
    }

    /// <summary>
    /// A car can be targeted by cycling or by the nearest-enemy key only if it is another living
    /// car with a body, on a nonzero team other than the player's.
    /// </summary>
    bool Valid(I76Combat p_car)
    {
        return p_car != null &&
            p_car != player &&
            !p_car.Dead &&
            p_car.Body != null &&
            ai.TeamOf(p_car) != 0 &&
            ai.TeamOf(p_car) != ai.PlayerTeam;
    }

    /// <summary>
    /// Only Kind 1, 8 or 9 show on radar. Kind 1 additionally needs bit 0 of its sim flags set.
    /// </summary>
    static bool RadarActive(I76Combat p_car)
    {
        return (p_car.Kind == 1 ||
            p_car.Kind == 8 ||
            p_car.Kind == 9) &&
            (p_car.Kind != 1 || (p_car.Body.Sim.Flags & 1u) != 0);
    }

    /// <summary>
    /// Jamming is detected when the player jams, or when any live radar-visible car within
    /// ContactReach horizontally jams.
    /// </summary>
    bool Jammed()
    {
        if (player.IsJamming()) { return true; }
        var own = player.Body.Sim;
        foreach (I76Combat other in combat.Cars)
        {
            if (other == null || other == player || other.Body == null || other.Dead || !RadarActive(other)) { continue; }
            Vector3 delta = other.Body.Sim.Position - own.Position;
            if (delta.x * delta.x + delta.z * delta.z <= ContactReach * ContactReach && other.IsJamming()) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Returns a fresh list of live, radar-visible cars within ContactReach on the x/z plane. Team
    /// is not checked here. The list is empty whenever Jammed reports jamming.
    /// </summary>
    List<I76Combat> Contacts()
    {
        if (Jammed()) { return new List<I76Combat>(); }
        var result = new List<I76Combat>();
        Vector3 own = player.Body.Sim.Position;
        foreach (I76Combat other in combat.Cars)
        {
            if (other == null || other == player || other.Body == null || other.Dead || !RadarActive(other)) { continue; }
            Vector3 delta = other.Body.Sim.Position - own;
            if (delta.x * delta.x + delta.z * delta.z <= ContactReach * ContactReach) { result.Add(other); }
        }
        return result;
    }

    /// <summary>
    /// Per-car fade state. Entries are added by Paint and SetTarget and are never removed.
    /// </summary>
    readonly Dictionary<I76Combat, Contact> fade = new Dictionary<I76Combat, Contact>();
    sealed class Contact { public float Timer; public int State = FadeMax; }

    struct Sprite
    {
        public byte[] Pixels;
        public int SheetWidth;
        public int SheetHeight;
        public int X;
        public int Y;
        public int W;
        public int H;
    }

    /// <summary>
    /// Dims the old target back to FadeMax, then marks the new one 255 and mirrors it into
    /// player.Target. Clearing the target also turns the radar camera off.
    /// </summary>
    void SetTarget(I76Combat p_car)
    {
        if (target != null && fade.TryGetValue(target, out var last)) { last.State = FadeMax; }
        target = p_car;
        player.Target = p_car;
        if (p_car != null)
        {
            if (!fade.TryGetValue(p_car, out var c))
            { fade[p_car] = c = new Contact { Timer = I76SimClock.MissionClock + 1.0f }; }
            c.State = 255;
        }
        else { cameraOn = false; }
    }

    /// <summary>
    /// Steps through Contacts by p_step from the current target's index and picks the first Valid
    /// car that isn't the target. A target absent from the list gives IndexOf -1 and is treated as
    /// no target.
    /// </summary>
    void Cycle(int p_step)
    {
        var contacts = Contacts();
        if (contacts.Count == 0) { return; }
        int from = target != null ? contacts.IndexOf(target)
            : -1;
        for (int i = 1; i <= contacts.Count; i++)
        {
            // With 4 contacts and the target at index 2, step +1 tries 3, 0, 1 and 2. With no
            // target, +1 tries 0 to 3 and -1 tries 3, 2, 1, 0.
            int n = (from < 0 ? (p_step > 0 ? -1 : 0) : from) + p_step * i;
            n %= contacts.Count;
            if (n < 0) { n += contacts.Count; }
            if (!Valid(contacts[n]) || contacts[n] == target) { continue; }
            SetTarget(contacts[n]);
            return;
        }
    }

    /// <summary>
    /// Compares the nearest Valid radar contact with the nearest live artillery piece. Artillery is
    /// searched without range, jamming or team checks. Nothing changes if both are absent.
    /// </summary>
    void Nearest()
    {
        I76Combat nearestCar = null;
        float nearestCarDistance = float.MaxValue;
        foreach (I76Combat other in Contacts())
        {
            if (!Valid(other)) { continue; }
            float d = (other.Body.Sim.Position - player.Body.Sim.Position).sqrMagnitude;
            if (d < nearestCarDistance)
            {
                nearestCarDistance = d;
                nearestCar = other;
            }
        }

        I76Combat nearestArtillery = null;
        float nearestArtilleryDistance = float.MaxValue;
        foreach (I76Combat other in ai.Artillery)
        {
            if (other == null || other == player || other.Dead || other.Body == null) { continue; }
            float d = (other.Body.Sim.Position - player.Body.Sim.Position).sqrMagnitude;
            if (d < nearestArtilleryDistance)
            {
                nearestArtilleryDistance = d;
                nearestArtillery = other;
            }
        }

        // Artillery wins ties with the nearest car.
        I76Combat chosen = nearestArtillery != null &&
            (nearestCar == null || nearestArtilleryDistance <= nearestCarDistance) ?
            nearestArtillery :
            nearestCar;

        if (chosen != null) { SetTarget(chosen); }
    }

    /// <summary>
    /// Targets the closest contact inside a narrow cone around the vehicle's forward axis and
    /// within 650 units. If none qualifies, SetTarget(null) clears the target.
    /// </summary>
    void Frontal()
    {
        I76VehicleSim own = player.Body.Sim;
        I76Combat best = null;
        float bestDist = 650f * 650f;
        foreach (I76Combat other in Contacts())
        {
            Vector3 delta = other.Body.Sim.Position - own.Position;
            float height = Vector3.Dot(own.Forward, delta);
            float dist = delta.sqrMagnitude;
            // Keeps only contacts ahead whose squared forward component exceeds 0.9330127 of their
            // squared distance.
            if (height < 0 || dist * 0.9330127f >= height * height) { continue; }
            if (dist < bestDist) { bestDist = dist; best = other; }
        }
        SetTarget(best);
    }

    I76DriveInput input;
    I76AiWorld ai;

    /// <summary>
    /// Handles radar and targeting key presses once per visible Update, before painting.
    /// </summary>
    void Keys()
    {
        if (input == null) { return; }
        if (input.PressedNow("radar_range_toggle")) { mode ^= 1; }
        if (input.PressedNow("radar_range_reset")) { mode = 1; }
        if (input.PressedNow("radar_camera_toggle") && target != null) { cameraOn = !cameraOn; }
        if (input.PressedNow("target_nearest_enemy")) { Nearest(); }
        if (input.PressedNow("frontal_target")) { Frontal(); }
        if (input.PressedNow("reset_target")) { SetTarget(null); }
        bool next = input.PressedNow("next_target"), previous = input.PressedNow("prev_target");
        if (next || previous)
        {
            // After 5 s without cycling, the target is cleared first, so Cycle restarts from the
            // start (next) or end (prev) of the contact list.
            if (targetTimer <= 0) { SetTarget(null); }
            Cycle(next ? 1 : -1);
            targetTimer = 5.0f;
        }
        targetTimer = Mathf.Max(0, targetTimer - Time.deltaTime);
        // A target that left radar reach, died or is hidden by jamming is dropped each frame;
        // artillery picked by the nearest-enemy key is kept until it dies.
        if (target != null && !Contacts().Contains(target) && (target.Dead || !ai.Artillery.Contains(target))) { SetTarget(null); }
    }
    I76Combat player;
    I76CombatWorld combat;

    void Update()
    {
        if (texture == null || player == null || cockpit == null) { return; }
        // A hidden radar does no work at all, so keys and sweep timing pause with it.
        if (Visible != null ? !Visible() : !cockpit.activeInHierarchy) { return; }
        bool off = userOff != null && userOff();
        // Powered follows the user's switch, so switching back on restores the radar.
        powered = !off;
        Keys();
        // The off frame is painted only once, on the transition into the off state.
        if (!powered || off)
        {
            if (frame != OffFrame) { frame = OffFrame; Paint(OffFrame, false); }
            return;
        }
        // Leaving the off state restarts the sweep at frame 0 immediately.
        if (frame == OffFrame) { frame = 0; previous = 0; next = Time.time; }
        if (target != null)
        {
            if (cameraOn && Turret() != null) { RadarCamera(); }
            else { Paint(BearingFrame(), true, true); }
            return;
        }
        // From here on, the sweep only repaints when a new frame is due.
        if (Time.time < next) { return; }

        previous = frame;
        // If more than FadeInterval behind, for example after being hidden, the sweep resumes from
        // now instead of replaying missed frames.
        if (next < Time.time - FadeInterval)
        {
            next = Time.time;
        }
        // Advances one frame per elapsed 0.2 s. At frame 29 with 0.45 s owed, it steps to 0 and
        // then 1.
        while (next <= Time.time)
        {
            next += FrameTime;
            frame = frame < Sweep ? frame + 1 : 0;
        }
        Paint(frame, true);
    }

    /// <summary>
    /// Maps the target's bearing relative to the vehicle heading into 30 clicks clockwise from
    /// ahead, offset by GroundLayer. A target directly to the right gives π/2, so 7 clicks and
    /// frame 38.
    /// </summary>
    int BearingFrame()
    {
        I76VehicleSim own = player.Body.Sim;
        Vector3 delta = target.Body.Sim.Position - own.Position;
        float angle = Mathf.Atan2(Vector3.Dot(delta, own.Right), Vector3.Dot(delta, own.Forward));
        if (angle < 0) { angle += 2 * Mathf.PI; }
        int delta_clicks = (int)(angle * (OffFrame / (2 * Mathf.PI)));
        if (delta_clicks >= OffFrame) { delta_clicks -= OffFrame; }
        else if (delta_clicks < 0) { delta_clicks += OffFrame; }
        return GroundLayer + delta_clicks;
    }

    /// <summary>
    /// Returns the first weapon slot with MountClass 4, or null. Update checks for null before
    /// calling RadarCamera.
    /// </summary>
    I76Weapon Turret()
    {
        foreach (I76Weapon weapon in player.Slots)
        {
            if (weapon != null && weapon.MountClass == 4) { return weapon; }
        }
        return null;
    }

    /// <summary>
    /// Creates the offscreen camera on first use, then renders from the turret muzzle and writes a
    /// green-tinted image with the mask overlay straight into the radar texture.
    /// </summary>
    void RadarCamera()
    {
        if (radarCamera == null)
        {
            radarTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            var cameraObject = new GameObject("I76 radar camera");
            cameraObject.transform.SetParent(transform, false);
            radarCamera = cameraObject.AddComponent<Camera>();
            var hd = radarCamera.gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            hd.clearColorMode = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color;
            hd.backgroundColorHDR = new Color(0, 0, 0, 0);
            hd.customRenderingSettings = true;
            hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.Postprocess] = true;
            hd.renderingPathCustomFrameSettings.SetEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.Postprocess, false);
            radarCamera.clearFlags = CameraClearFlags.SolidColor;
            radarCamera.backgroundColor = new Color(0, 0, 0, 0);
            HideGround(builder);
            // int.MaxValue has bit 31 clear, so this mask excludes GroundLayer and the camera does
            // not draw terrain or roads.
            radarCamera.cullingMask = int.MaxValue;
            radarCamera.enabled = false;
            radarCamera.targetTexture = radarTexture;
            radarCamera.nearClipPlane = 1;
            radarCamera.farClipPlane = 500;
            // Vertical field of view from CameraFov narrowed tenfold and scaled by height/width.
            // For a square frame this is 2·atan(tan(CameraFov)/10), about 3.07°.
            radarCamera.fieldOfView = 2 * Mathf.Atan(Mathf.Tan(CameraFov) / 10 * height / width) * Mathf.Rad2Deg;

            readback = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
            mask = builder.FramePixels("zradmask", out int mw, out int mh);
            if (mw != width || mh != height) { mask = null; }
        }

        I76Weapon gun = Turret();
        I76VehicleSim own = player.Body.Sim;
        // Muzzle and aim are turret-local, so the vehicle rotation brings them into world space
        // before conversion to scene coordinates.
        radarCamera.transform.SetPositionAndRotation(
            I76Origin.ToScene(own.Position + own.Rotation * gun.Muzzle), own.Rotation * gun.Aim);
        radarCamera.Render();
        // Restores the previously active render target after the readback.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = radarTexture;
        readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        RenderTexture.active = previous;

        Color32[] lens = readback.GetPixels32();
        Color32[] composed = new Color32[lens.Length];
        Color32[] palette = builder.Palette;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (height - 1 - y) * width + x;
                // Mask and loop row y are top-down. Every non-255 mask pixel replaces the camera
                // image with an opaque palette colour.
                int masked = mask != null ? mask[y * width + x] : 255;
                if (masked != 255) { composed[i] = palette[masked]; composed[i].a = 255; continue; }
                if (lens[i].a < 8)
                {
                    // Pixels the camera left empty become grey: 128 in the upper five-eighths of
                    // the image and 179 below.
                    byte sky = (byte)(y < height * 5 / 8 ? 128 : 179);
                    lens[i] = new Color32(sky, sky, sky, 255);
                }
                float luma = 0.30f * lens[i].r / 255 + 0.59f * lens[i].g / 255 + 0.11f * lens[i].b / 255;
                // Brighter input gives a lower q and brighter green. A luma of 0.6169 gives q 0
                // and the colour (98, 197, 98). Black clamps to q 254, about (0, 57, 0).
                int q = Mathf.Clamp((int)((0.6169f - luma) / 0.0019031f), 0, 254);
                composed[i] = new Color32(
                    (byte)((0.388f - 0.001522f * q) * 255), (byte)((0.776f - 0.002168f * q) * 255), (byte)((0.388f - 0.001522f * q) * 255), 255);
            }
        }

        texture.SetPixels32(composed);
        texture.Apply(false);
    }

    /// <summary>
    /// Draws a frame plus contact dots and the range and LED overlays into the texture. p_all means
    /// p_frame is a bearing frame, and the sweep angle is then taken from p_frame instead of the
    /// sweep counter.
    /// </summary>
    void Paint(int p_frame, bool p_sweep, bool p_all = false)
    {
        Color32[] colors = (Color32[])Frame(p_frame).Clone();
        bool detected = false;
        float timer = I76SimClock.MissionClock;
        if (p_frame != OffFrame)
        {
            I76VehicleSim own = player.Body.Sim;
            // Angles are folded into (-π, π] to match Atan2. With previous frame 14 (3.03 rad) and
            // frame 15 (3.25 rad → -3.03), previous is moved to -3.25, giving a continuous wedge.
            float current = (p_all ? p_frame - GroundLayer : frame) * Step, previous = this.previous * Step;
            if (current > Mathf.PI) { current -= 2 * Mathf.PI; }
            if (previous > Mathf.PI) { previous -= 2 * Mathf.PI; }
            else if (current < 0) { previous -= 2 * Mathf.PI; }
            foreach (I76Combat car in Contacts())
            {
                // detected turns true for any contact, including those beyond the current display
                // Range.
                detected = true;
                Vector3 delta = car.Body.Sim.Position - own.Position;
                float right = Vector3.Dot(delta, own.Right), ahead = Vector3.Dot(delta, own.Forward);
                // Contacts outside the selected Range are not drawn, faded or pinged.
                if ((right * right + ahead * ahead) / (Range * Range) > 1) { continue; }
                float bearing = Mathf.Abs(right) < 1e-5f && Mathf.Abs(ahead) < 1e-5f ? 0 : Mathf.Atan2(right, ahead);
                if (!fade.TryGetValue(car, out var contact))
                { fade[car] = contact = new Contact { Timer = timer + FadeInterval }; }
                // Brightens by FadeStep for each whole FadeInterval elapsed since the last update,
                // catching up after pauses.
                while (contact.Timer < timer)
                {
                    contact.Timer++;
                    if (contact.State < FadeMax) { contact.State += FadeStep; }
                }
                // A contact whose bearing falls inside the wedge swept since the last paint is
                // reset to full brightness and pings, unless it is the target.
                if (p_sweep && previous <= bearing && bearing <= current && car != target)
                {
                    contact.State = 0;
                    if (ping != null && !audio_.isPlaying) { audio_.PlayOneShot(ping); }
                }
                if (car == target) { contact.State = 255; }
                // At range 600, a car 300 right and 300 ahead lands at x 124, y 90. Clamping keeps
                // the 2×2 dot inside the frame.
                int x = Mathf.Clamp((int)(CentreX + right / Range * Radius), 0, width - 2);
                int y = Mathf.Clamp((int)(CentreY + ahead / Range * Radius), 0, height - 2);
                Color32 col = builder.Palette[contact.State];
                // The target's dot is written with alpha 0, while other dots are opaque.
                col.a = contact.State == 255 ? (byte)0 : (byte)255;
                for (int dy = 0; dy < 2; dy++)
                {
                    for (int dx = 0; dx < 2; dx++)
                    {
                        colors[(height - 1 - (y + dy)) * width + x + dx] = col;
                    }
                }
            }
            // The growl plays only on the paint where contacts appear after a paint with none.
            if (detected && !growled && growl != null) { audio_.PlayOneShot(growl); }
            growled = detected;
            if (hasLayout)
            {
                Blit(colors, ranges[mode], rangeX, rangeY);
                // The LED uses sprite 0 when anything is detected and sprite 1 otherwise.
                Blit(colors, leds[detected ? 0 : 1], ledX, ledY);
            }
        }
        texture.SetPixels32(colors);
        texture.Apply(false);
    }

    /// <summary>
    /// Puts every descendant of the builder root's Terrain and Roads children on GroundLayer, so
    /// the radar camera's culling mask skips them.
    /// </summary>
    public static void HideGround(I76WorldBuilder builder)
    {
        if (builder.Root == null) { return; }
        string[] roots = { "Terrain", "Roads" };
        foreach (string rootName in roots)
        {
            Transform root = builder.Root.transform.Find(rootName);
            if (root == null) { continue; }
            foreach (Transform tr in root.GetComponentsInChildren<Transform>(true))
            { tr.gameObject.layer = GroundLayer; }
        }
    }

    /// <summary>
    /// Releases the objects this component created. The cloned material stays assigned to the
    /// cockpit renderer until it is destroyed here.
    /// </summary>
    void OnDestroy()
    {
        if (texture != null) { Destroy(texture); }
        if (radarTexture != null) { Destroy(radarTexture); }
        if (readback != null) { Destroy(readback); }
        if (material != null) { Destroy(material); }
    }

    const float CameraFov = 0.26179939f;
}

/// <summary>
/// Roads must be registered with BeginRoad, AddQuad and EndRoad in that order, since AddQuad and
/// EndRoad use the road begun last. Quad centres are in the parent transform's space.
/// </summary>
public sealed class I76RoadCycle : MonoBehaviour
{
    /// <summary>
    /// A quad uses four vertices starting at first, drawn in submesh near or far depending on
    /// isFar. isFar starts false, so new quads begin in their near submesh.
    /// </summary>
    private sealed class Quad
    {
        public Vector3 centre;
        public int near;
        public int far;
        public int first;
        public UnityEngine.Rendering.HighDefinition.DecalProjector decal;
        public Material nearDecal, farDecal;
        public bool isFar;
    }

    private sealed class Road
    {
        public Mesh mesh;
        public int[][] triangles;
        public readonly List<Quad> quads = new List<Quad>();
        /// <summary>
        /// When set, Apply rebuilds the road's index arrays.
        /// </summary>
        public bool dirty = true;
    }

    const float FarDepth = 60;

    readonly List<Road> roads = new List<Road>();
    Road building;

    /// <summary>
    /// Adds the road to the updated list immediately. Its triangles array stays null until EndRoad.
    /// </summary>
    public void BeginRoad(Mesh p_mesh) { building = new Road { mesh = p_mesh }; roads.Add(building); }

    public void AddQuad(Vector3 p_centre, int p_near, int p_far, int p_first,
                        UnityEngine.Rendering.HighDefinition.DecalProjector p_decal, Material p_nearDecal, Material p_farDecal)
    {
        building.quads.Add(new Quad { centre = p_centre, near = p_near, far = p_far, first = p_first,
                                      decal = p_decal, nearDecal = p_nearDecal, farDecal = p_farDecal });
    }

    /// <summary>
    /// Allocates one index array slot per submesh and builds the initial near layout. Afterwards
    /// building is null, so a further AddQuad needs a new BeginRoad.
    /// </summary>
    public void EndRoad()
    {
        building.triangles = new int[building.mesh.subMeshCount][];
        Apply(building);
        building = null;
    }

    void LateUpdate()
    {
        Camera camera = Camera.main;
        if (camera == null || transform.parent == null) { return; }

        // Brings quad centres from parent space into camera view space, where the camera looks
        // down -z, so -z is depth ahead.
        Matrix4x4 toCamera = camera.worldToCameraMatrix * transform.parent.localToWorldMatrix;

        foreach (Road road in roads)
        {
            foreach (Quad quad in road.quads)
            {
                bool far = -toCamera.MultiplyPoint3x4(quad.centre).z >= FarDepth;
                // Only quads that cross the 60-unit depth threshold mark the road dirty and swap
                // their decal material.
                if (far == quad.isFar) { continue; }
                quad.isFar = far;
                road.dirty = true;
                if (quad.decal != null && quad.farDecal != null) { quad.decal.material = far ? quad.farDecal : quad.nearDecal; }
            }
            if (road.dirty) { Apply(road); }
        }
    }

    /// <summary>
    /// Rebuilds every submesh's index list from scratch at six indices per quad. For example, two
    /// near quads in submesh 0 and one far quad in submesh 1 give counts 12 and 6.
    /// </summary>
    static void Apply(Road p_road)
    {
        p_road.dirty = false;
        int subMeshes = p_road.triangles.Length;
        int[] counts = new int[subMeshes];
        foreach (Quad quad in p_road.quads) { counts[quad.isFar ? quad.far : quad.near] += 6; }

        for (int i = 0; i < subMeshes; i++)
        {
            // Arrays are reused when their length already matches, avoiding an allocation each
            // time a quad changes.
            if (p_road.triangles[i] == null || p_road.triangles[i].Length != counts[i]) { p_road.triangles[i] = new int[counts[i]]; }
        }

        int[] at = new int[subMeshes];
        foreach (Quad quad in p_road.quads)
        {
            int subMesh = quad.isFar ? quad.far : quad.near;
            int v = quad.first;
            int[] triangles = p_road.triangles[subMesh];
            // Splits each quad into triangles (v, v+1, v+2) and (v, v+2, v+3).
            triangles[at[subMesh]++] = v; triangles[at[subMesh]++] = v + 1; triangles[at[subMesh]++] = v + 2;
            triangles[at[subMesh]++] = v; triangles[at[subMesh]++] = v + 2; triangles[at[subMesh]++] = v + 3;
        }

        // Bounds are not recalculated, since only index assignment changes, not vertex positions.
        for (int i = 0; i < subMeshes; i++) { p_road.mesh.SetTriangles(p_road.triangles[i], i, false); }
    }
}
