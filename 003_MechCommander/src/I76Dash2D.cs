using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// The cockpit's 2D dashboard: the weapons, specials, system and compass panels, the speedometer and
// tachometer needles, the headset lamp, the damage warning and the rear-view mirror.
public sealed class I76Dash2D : MonoBehaviour
{
    private const float DesignWidth = 640f;
    private const float DesignHeight = 480f;
    // The speedometer's clamp, scale and needle frame range.
    private const float SpeedMax = 150f;
    private const float SpeedScale = 0.19333334f;
    // And the tachometer's.
    private const float RpmMax = 8400f;
    private const float RpmScale = 0.003f;
    private const int SpeedFirst = 9;
    private const int SpeedLast = 38;
    private const int RpmLast = 25;
    // The two instruments' maps.
    private const string SpeedMap = "zspeedo6.map";
    private const string RpmMap = "ztach6.map";

    private I76WorldBuilder builder;
    private I76Resources resources;
    private I76Engine engine;
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private float pageScale;
    private Vector2 pageOrigin;
    private Vector2 pageSpread;
    private I76Combat player;
    private readonly Dictionary<string, (int frame, Texture2D texture)> gauges
        = new Dictionary<string, (int, Texture2D)>(System.StringComparer.OrdinalIgnoreCase);
    // The slots of each DST map, each entry a destination rectangle.
    private readonly Dictionary<string, Dictionary<string, Rec>> slots
        = new Dictionary<string, Dictionary<string, Rec>>(System.StringComparer.OrdinalIgnoreCase);
    // The named pictures and where they sit in their maps.
    private readonly Dictionary<string, Rec> pictures = new Dictionary<string, Rec>(System.StringComparer.OrdinalIgnoreCase);
    // Each map's pixels, decoded once.
    private readonly Dictionary<string, (byte[] pixels, int width, int height)> sheets
        = new Dictionary<string, (byte[], int, int)>(System.StringComparer.OrdinalIgnoreCase);
    // What each flat panel shows now, and the state last pushed onto each cockpit panel, so that a
    // panel is only rebuilt when its state changes.
    private readonly Dictionary<string, (string state, Texture2D texture)> flat
        = new Dictionary<string, (string, Texture2D)>(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> pushed
        = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    private int dashSet = 1;
    // The housing picture drawn behind each slot's digits.
    private int[] housings;
    // The digits shown now; a changed digit rolls down one step per tick until it matches.
    private readonly int[] shownDigits = new int[32];
    private bool digitsSet;
    private const int Rows = 5;
    private I76Radar radar;
    // The rear-view mirror, rendered through its own camera into a texture, read back and composed
    // with the mirror's frame picture on the CPU.
    private Camera mainView;
    private Camera mirrorCamera;
    private Transform mirrorCar;
    private Transform mirrorEye;
    private RenderTexture mirrorView;
    private Texture2D mirrorReadback;
    private Texture2D mirrorTexture;
    private Transform mirrorPart;
    // A copy of the cockpit material, textured with the mirror picture.
    private Material mirrorMaterial;
    private readonly List<(Renderer renderer, int slot)> mirrorSlots = new List<(Renderer, int)>();
    private Renderer[] cockpitRenderers = System.Array.Empty<Renderer>();
    private int mirrorMode;
    // Set while the car is totalled: the mirror is not shown.
    public bool Ghost;
    // Set while the view is outside the car: the mirror is not rendered.
    public bool Outside;
    private Vector2Int mirrorPartSize;
    private byte[] mirrorFrame;
    private readonly List<(Renderer renderer, Vector3[] points)> mirrorFaces
        = new List<(Renderer, Vector3[])>();
    // The extent of the mirror pane's UVs.
    private Vector2 mirrorUvMin;
    private Vector2 mirrorUvMax;
    // The frame picture's index for the window the camera picture shows through, and for a clear texel.
    private const int MirrorWindow = 255;
    private const int MirrorClear = 1;
    private System.Func<int> gearMode;
    private Texture2D gearTexture;
    private int gearShown = -2;
    private System.Func<bool> radioPlaying;
    private bool radioWas;
    private float headClock;
    private int headFrame = -1;
    private System.Func<bool> gunsOk;
    private AudioSource warnings;
    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    private readonly Dictionary<string, string> lastState = new Dictionary<string, string>();
    private const float HeadTick = 0.05f;
    private const int HeadDrop = -1;

    private static readonly Rect WeaponsRect = new Rect(190f, 0f, 182.01599f, 125.99999f);
    private static readonly Rect SpeedRect = new Rect(220f, 373f, 128f, 128.016f);
    private static readonly Rect RpmRect = new Rect(350f, 373f, 128f, 128.016f);
    private static readonly Set Flat = new Set
    {
        Pre = "", Weapons = "zbk_.map", Specials = "zbks_.map", System = "zsy_.map", Compass = "zcm_.map"
    };
    private static readonly Set Cabin = Flat;
    private static readonly Rect SpecialsRect = new Rect(458f, 404f, 182.01599f, 78f);
    private static readonly string[] SpecialNames =
    {
        "sp_empty", "radar", "nitrous", "blower", "xaust", "structo", "curb", "mud", "heated", "cuphldr",
        "dash_mary", "tire_covr"
    };
    private static readonly Rect RadarRect = new Rect(0f, 0f, 174.01599f, 118.992f);
    private static readonly Rect MirrorRect = new Rect(465f, 125f, 174.97601f, 55.008003f);
    private static readonly Vector2Int MirrorSpriteSize = new Vector2Int(175, 55);
    private static readonly Rect CompassRect = new Rect(15f, 433f, 64f, 57.984f);
    private static readonly Rect GearRect = new Rect(220f, 452f, 212.032f, 28.992f);
    private static readonly string[] GearSlots = { "park", "reverse", "neutral", "drive", "second", "first" };
    private static readonly Rect SystemRect = new Rect(392f, 0f, 240f, 122.01601f);

    public void Init(I76WorldBuilder p_builder, I76Resources p_resources)
    {
        builder = p_builder;
        resources = p_resources;
        dashSet = DashSet(null);
    }

    // Which dashboard sprite set a mission uses, by its leading letter and up to two digits after it;
    // anything unknown uses the first.
    public static int DashSet(string p_mission)
    {
        char lead;
        string digits;
        int number;

        if (string.IsNullOrEmpty(p_mission))
        {
            return 1;
        }

        lead = char.ToLowerInvariant(p_mission[0]);

        if (lead == 't')
        {
            return 1;
        }

        if (lead == 'n')
        {
            return 2;
        }

        digits = "";

        // Only the first two characters after the lead are read, so "p123" parses as 12 and uses
        // set 4.
        for (int found = 1; found < p_mission.Length && found < 3 && char.IsDigit(p_mission[found]); found++)
        {
            digits += p_mission[found];
        }

        // With no digits at all the string is empty, TryParse fails and the set is the first.
        if (!int.TryParse(digits, out number))
        {
            return 1;
        }

        if (lead == 'b' && number == 1)
        {
            return 3;
        }

        if (lead != 'p')
        {
            return 1;
        }

        // Mission 'p' numbers map to sets by fours: 1-4 and 17, 19 give set 2; 5-8 and 18 give 3;
        // 9-12 give 4; 13-16 give 5. So "p07" is set 3 and "p20" falls back to set 1.
        return number >= 1 && number <= 4 || number == 17 || number == 19 ? 2
            : number >= 5 && number <= 8 || number == 18 ? 3
            : number >= 9 && number <= 12 ? 4
            : number >= 13 && number <= 16 ? 5
            : 1;
    }

    // The engine, to follow the speedometer and tachometer's needles by.
    public void Bind(I76Engine p_engine)
    {
        engine = p_engine;
    }

    // A picture loaded and cached; a missing one is cached as absent.
    private Texture2D Get(string p_name)
    {
        Texture2D existing;

        if (string.IsNullOrEmpty(p_name))
        {
            return null;
        }

        if (textures.TryGetValue(p_name, out existing))
        {
            return existing;
        }

        int width;
        int height;
        byte[] raw;
        raw = builder.FramePixels(p_name, out width, out height);
        Texture2D texture = raw == null ? null : Make(raw, width, height, p_name);
        textures[p_name] = texture;
        return texture;
    }

    // One-byte-per-texel pixels run through the palette into a point-filtered, clamped texture;
    // the window index is transparent.
    private Texture2D Make(byte[] p_pixels, int p_width, int p_height, string p_name)
    {
        Color32[] palette = builder.Palette;
        Color32[] colors = new Color32[p_width * p_height];

        for (int index = 0; index < colors.Length; index++)
        {
            colors[index] = palette[p_pixels[index]];

            if (p_pixels[index] == MirrorWindow)
            {
                colors[index].a = 0;
            }
        }

        Texture2D texture = new Texture2D(p_width, p_height, TextureFormat.RGBA32, false)
        {
            name = p_name
        };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(colors);
        texture.Apply(false, false);
        return texture;
    }

    // The 640x480 page scaled to fit the screen and centred, with the spare room on each side kept
    // to spread the panels out.
    private void Layout()
    {
        pageScale = Mathf.Min(Screen.width / DesignWidth, Screen.height / DesignHeight);
        pageOrigin = new Vector2((Screen.width - DesignWidth * pageScale) / 2f,
            (Screen.height - DesignHeight * pageScale) / 2f);
        // The spread is capped at a 16:12 width, so on a wider screen the panels stop moving out
        // and the page stays centred. For 1920x1080, the scale is 2.25, the page is 853 design
        // units wide and the spread is (853-640)/2, about 106 units per side.
        pageSpread = new Vector2(Mathf.Max(0f, (Mathf.Min(Screen.width / pageScale, DesignWidth * 16f / 12f) - DesignWidth) / 2f),
            Mathf.Max(0f, (Screen.height / pageScale - DesignHeight) / 2f));
    }

    private Rect Place(Rect p_design, bool p_centred = false)
    {
        // How far a panel moves towards the spare room: none near the middle, all of it near the edge.
        static float Weight(float p_middle, float p_half)
        {
            float ratio = (p_middle - p_half) / p_half;
            // A panel whose centre is within a quarter of the half-width of the middle gets weight
            // 0; beyond half the half-width it gets a full 1 or -1. The sign picks the side to
            // move towards.
            return Mathf.Sign(ratio) * Mathf.Clamp01((Mathf.Abs(ratio) - 0.25f) / 0.25f);
        }
        float shift = p_centred ? 0f : pageSpread.x * Weight(p_design.center.x, DesignWidth / 2f);
        float drop = pageSpread.y * Weight(p_design.center.y, DesignHeight / 2f);
        return new Rect(pageOrigin.x + (p_design.x + shift) * pageScale,
            pageOrigin.y + (p_design.y + drop) * pageScale,
            p_design.width * pageScale, p_design.height * pageScale);
    }

    // A texture at its design rectangle. Centred ones do not take the horizontal spread.
    private void Draw(Rect p_design, Texture p_texture, bool p_centred = false)
    {
        if (p_texture == null)
        {
            return;
        }

        GUI.DrawTexture(Place(p_design, p_centred), p_texture, ScaleMode.StretchToFill, true);
    }

    // One gauge's map with the needle picture for the frame drawn into its needle slot, cached until
    // the frame changes, and pushed onto the cockpit's copy of the map.
    private Texture2D Gauge(string p_map, string p_loc, int p_frame)
    {
        (int frame, Texture2D texture) cached;
        gauges.TryGetValue(p_map, out cached);

        // A cached texture is reused only for the same frame, so the map is rebuilt and pushed
        // just when the needle moves.
        if (cached.texture != null && cached.frame == p_frame)
        {
            return cached.texture;
        }

        if (cached.texture != null)
        {
            Object.Destroy(cached.texture);
        }

        int width;
        int height;
        byte[] image = builder.FramePixels(p_map, out width, out height);
        Texture2D ring = null;

        if (image != null)
        {
            // The pixels are cloned because the builder's array is drawn onto and then handed back
            // as the map's new pixels.
            byte[] layers = (byte[])image.Clone();
            Rec top;

            if (pictures.TryGetValue("needle_" + p_frame.ToString(), out top))
            {
                Blit(layers, width, height, p_loc, top, top.Y, top.H, p_map);
            }

            ring = Make(layers, width, height, p_map);
            // The gauge's map is replaced with the drawn copy, so the cockpit shows the same
            // needle as the flat texture.
            builder.SetMapPixels(p_map, layers, width, height);
        }

        gauges[p_map] = (p_frame, ring);
        return ring;
    }

    // The needle frames: the speed and revolutions clamped, scaled and bounded to the last frame.
    private int SpeedFrame()
    {
        // At 0 speed this gives frame 9; 150 scales to 29 and gives frame 38, so the clamp at
        // SpeedLast only bounds rounding.
        return Mathf.Min(SpeedLast, SpeedFirst + (int)(Mathf.Clamp(engine.WheelSpeed, 0f, SpeedMax) * SpeedScale));
    }

    private int RpmFrame()
    {
        // 8400 rpm times 0.003 is 25.2, less 1 gives frame 24. Below about 334 rpm the result is
        // negative, so no needle picture is found and the gauge shows none.
        return Mathf.Min(RpmLast, (int)(Mathf.Min(engine.Rpm, RpmMax) * RpmScale - 1f));
    }

    private void UpdateGauges()
    {
        if (engine == null)
        {
            return;
        }

        Gauge(SpeedMap, "speedneedleloc", SpeedFrame());
        Gauge(RpmMap, "tachneedleloc", RpmFrame());
    }

    // A flat panel's texture, rebuilt only when its state changes.
    private Texture2D FlatTexture(string p_map, string p_state, Pixels p_make)
    {
        (string state, Texture2D texture) cached;
        flat.TryGetValue(p_map, out cached);

        // A null state with no texture also matches, so a panel with nothing to show is not
        // rebuilt each frame.
        if (p_state == cached.state && cached.texture != null)
        {
            return cached.texture;
        }

        if (cached.texture != null)
        {
            Object.Destroy(cached.texture);
        }

        int width = 0;
        int height = 0;
        // A null state builds nothing and caches null, so the panel is not drawn.
        byte[] pixels = p_state == null ? null : p_make(Flat, out width, out height);
        Texture2D texture = pixels == null ? null : Make(pixels, width, height, p_map);
        flat[p_map] = (p_state, texture);
        return texture;
    }

    // A cockpit panel's pixels pushed onto its map, only when its state changes.
    private void Push(string p_map, string p_state, Pixels p_make)
    {
        string current;

        // A null state never pushes and never clears an earlier push, so the cockpit keeps the
        // last picture it had.
        if (p_state == null || (pushed.TryGetValue(p_map, out current) && current == p_state))
        {
            return;
        }

        int width;
        int height;
        byte[] pixels = p_make(Cabin, out width, out height);

        // The state is recorded only after a successful build, so a failed build is tried again
        // next frame.
        if (pixels == null)
        {
            return;
        }

        pushed[p_map] = p_state;
        builder.SetMapPixels(p_map, pixels, width, height);
    }

    // The panel caches released, so the next frame rebuilds every panel.
    private void ClearPanels()
    {
        foreach (var panel in flat.Values)
        {
            if (panel.texture != null)
            {
                Object.Destroy(panel.texture);
            }
        }

        flat.Clear();
        pushed.Clear();
    }

    // The cockpit view's frame: the mirror, the panels and the gauges.
    public void Update3D()
    {
        if (!enabled)
        {
            // While this component is disabled its Update does not run, so the headset and digit
            // ticks are driven from here instead.
            Step(Time.unscaledDeltaTime);
        }

        StepMirror(true);

        if (player == null)
        {
            return;
        }

        // Every panel is rebuilt from the map's own pixels, so the order of these pushes does not
        // matter.
        Push(Cabin.Weapons, PanelState(), PanelPixels);
        Push(Cabin.System, SystemState(), SystemPixels);
        Push(Cabin.Specials, SpecialsState(), SpecialsPixels);
        Push(Cabin.Compass, CompassState(Cabin), CompassPixels);

        UpdateGauges();
    }

    // The player and the dashboard layout: every DST table's entries become slots, every other
    // table's entries pictures.
    public void BindWeapons(I76Combat p_player, byte[] p_vdf)
    {
        player = p_player;
        slots.Clear();
        pictures.Clear();
        ClearPanels();
        // -2 never equals a clamped gear mode, so the lever is rebuilt on the next draw.
        gearShown = -2;

        foreach (I76Elt.Table table in I76Elt.ForVdf(resources, p_vdf).Tables)
        {
            Dictionary<string, Rec> board = null;

            if (table.Dst)
            {
                // A DST table replaces any board already stored for the same map.
                slots[table.Map] = board = new Dictionary<string, Rec>(System.StringComparer.OrdinalIgnoreCase);
            }

            foreach (I76Elt.Rec entry in table.Recs)
            {
                Rec rec = new Rec
                {
                    Map = table.Map, X = entry.X, Y = entry.Y, W = entry.W, H = entry.H
                };

                if (table.Dst)
                {
                    board[entry.Name] = rec;
                }
                else
                {
                    pictures[entry.Name] = rec;
                }
            }
        }

        // A fixed seed, so every slot gets the same housing each time.
        System.Random random = new System.Random(32343);
        // Only five housings are drawn; the specials panel reuses the first three.
        housings = new int[Rows];

        for (int housing = 0; housing < Rows; housing++)
        {
            housings[housing] = random.Next(5);
        }

        // Clearing digitsSet makes the next step snap every digit to its value instead of rolling
        // from the old one.
        digitsSet = false;
        StepDigits();
    }

    // A map's pixels, decoded once.
    private (byte[] pixels, int width, int height) Sheet(string p_map)
    {
        (byte[] pixels, int width, int height) sheet;

        if (sheets.TryGetValue(p_map, out sheet))
        {
            return sheet;
        }

        int width;
        int height;
        byte[] pixels;
        pixels = builder.FramePixels(p_map, out width, out height);
        sheet = (pixels, width, height);
        sheets[p_map] = sheet;
        return sheet;
    }

    // A picture's rows copied onto the named slot of a map, both stored bottom-up, skipping the
    // transparent index.
    private void Blit(byte[] p_dst, int p_dw, int p_dh, string p_slot, Rec p_source, int p_sourceY, int p_h,
        string p_map)
    {
        Dictionary<string, Rec> board;
        Rec slot;

        if (!slots.TryGetValue(p_map, out board) || !board.TryGetValue(p_slot, out slot))
        {
            return;
        }

        var sheet = Sheet(p_source.Map);

        if (sheet.pixels == null)
        {
            return;
        }

        for (int row = 0; row < p_h; row++)
        {
            for (int column = 0; column < p_source.W; column++)
            {
                int dx = slot.X + column;
                int dy = slot.Y + row;
                int sy = p_sourceY + row;

                if (dx < 0 || dx >= p_dw || dy < 0 || dy >= p_dh ||
                    column >= sheet.width || sy < 0 || sy >= sheet.height)
                {
                    continue;
                }

                // Both the map and the sheet are stored bottom-up, so rows are flipped on read and
                // on write; column is bounded by the sheet width, not by X plus the column.
                byte value = sheet.pixels[(sheet.height - 1 - sy) * sheet.width + p_source.X + column];

                // Index 255 is the transparent index here, so those texels leave the map's pixel
                // showing.
                if (value == MirrorWindow)
                {
                    continue;
                }

                p_dst[(p_dh - 1 - dy) * p_dw + dx] = value;
            }
        }
    }

    // One named picture of the set onto one of its slots, if the picture is there.
    private void PutOn(byte[] p_dst, int p_dw, int p_dh, Set p_set, string p_map, string p_slot, string p_picture)
    {
        Rec picture;

        if (p_picture != null && pictures.TryGetValue(p_set.Pre + p_picture, out picture))
        {
            Blit(p_dst, p_dw, p_dh, p_set.Pre + p_slot, picture, picture.Y, picture.H, p_map);
        }
    }

    // Four digits of one row, each cut from the digit strip between its top and bottom pictures.
    private void Digits(byte[] p_dst, int p_dw, int p_dh, Set p_set, string p_map, string p_prefix, string p_row, int p_offset)
    {
        string[] prefixes = { "num_ones_", "num_tens_", "num_hunds_", "num_thous_" };
        Rec top;
        Rec bottom;

        if (!pictures.TryGetValue(p_set.Pre + "top", out top) || !pictures.TryGetValue(p_set.Pre + "bottom", out bottom))
        {
            return;
        }

        for (int place = 0; place < 4; place++)
        {
            int done = Mathf.Clamp(shownDigits[p_offset + place], 0, 9);
            // The strip runs from the top picture's Y downwards in tenths towards the bottom's;
            // zero sits at the bottom itself. With top.Y 0 and bottom.Y 100, digit 3 is cut at row
            // 30.
            int sourceY = done == 0 ? bottom.Y : top.Y + (int)(done * 0.10f * (bottom.Y - top.Y));
            Blit(p_dst, p_dw, p_dh, p_set.Pre + p_prefix + prefixes[place] + p_row, top, sourceY, top.H, p_map);
        }
    }

    // The shown digits stepped towards the weapons' ammunition and the specials' charges: the first
    // twenty digits are the weapon rows', the rest the specials', four to a row.
    private void StepDigits()
    {
        if (player == null)
        {
            return;
        }

        for (int digit = 0; digit < 32; digit++)
        {
            // The modulo by 8 is only reached for digits 0-31, giving rows 0-7; rows 5-7 are the
            // specials'.
            int slot = digit / 4 % 8;
            int place = digit % 4;
            int value = 0;

            if (digit < Rows * 4)
            {
                I76Weapon weapon = slot < player.Slots.Count ? player.Slots[slot] : null;
                value = weapon == null ? 0 : weapon.Ammo;
            }
            else
            {
                // Only three special slots exist, so index 3 and beyond reads as empty.
                I76Component special = player.Damage == null || (digit - Rows * 4) / 4 >= 3
                    ? null
                    : player.Damage.SpecialAt((digit - Rows * 4) / 4);
                value = special == null ? 0 : special.Charges;
            }

            for (int shift = 0; shift < place; shift++)
            {
                value /= 10;
            }

            // A negative count shows as zero.
            int now = Mathf.Max(0, value) % 10;

            if (!digitsSet || shownDigits[digit] == now)
            {
                shownDigits[digit] = now;
            }
            else
            {
                // A differing digit rolls down one step per tick, wrapping from 0 to 9, so a drop
                // from 5 to 2 takes three ticks and a rise from 2 to 5 takes seven.
                shownDigits[digit] = shownDigits[digit] <= 0 ? 9 : shownDigits[digit] - 1;
            }
        }

        digitsSet = true;
    }

    // A weapon's label picture, lit or not, without a leading '3'.
    private static string Label(I76Weapon p_weapon, bool p_on)
    {
        I76WeaponDef def = p_weapon.Def;
        string line = def == null ? null : (p_on ? def.DiodeOn : def.DiodeOff);

        if (string.IsNullOrEmpty(line))
        {
            return null;
        }

        // A label starting with '3' has that character dropped before the picture is looked up.
        return line[0] == '3' ? line.Substring(1) : line;
    }

    // A diode's picture for a health percentage.
    private static string Diode(int p_percent)
    {
        // 100 and above shows "off", so a full-health diode is dark.
        return p_percent >= 100 ? "off"
            : p_percent >= 67 ? "green"
            : p_percent >= 34 ? "yellow"
            : p_percent >= 1 ? "red" : "drk";
    }

    // The weapons panel's state: selection, link mode, digits and each slot's ammunition, health and link.
    private string PanelState()
    {
        if (player == null)
        {
            return null;
        }

        System.Text.StringBuilder key = new System.Text.StringBuilder();
        // The digits are in the state so the panel is rebuilt each tick while they roll.
        key.Append(player.Selected).Append(player.LinkMode ? 'L' : '-');

        for (int digit = 0; digit < Rows * 4; digit++)
        {
            key.Append((char)('0' + shownDigits[digit]));
        }

        for (int slot = 0; slot < Rows && slot < player.Slots.Count; slot++)
        {
            I76Weapon weapon = player.Slots[slot];
            key.Append('|');

            if (weapon != null)
            {
                key.Append(weapon.Ammo).Append(',').Append(weapon.Health).Append(player.Linked.Contains(slot) ? 'k' : '-');
            }
        }

        return key.ToString();
    }

    // The weapons panel: each slot's housing, diode, label and digits over a copy of the map, and the
    // separator bar below the last slot of mount class 1 or 4.
    private byte[] PanelPixels(Set p_set, out int p_width, out int p_height)
    {
        p_width = p_height = 0;
        string map = p_set.Weapons;

        if (player == null || !slots.ContainsKey(map))
        {
            return null;
        }

        byte[] image = builder.FramePixels(map, out p_width, out p_height);

        if (image == null)
        {
            return null;
        }

        byte[] layers = (byte[])image.Clone();
        int pylon = -1;

        for (int slot = 0; slot < Rows && slot < player.Slots.Count; slot++)
        {
            string key = (slot + 1).ToString();
            PutOn(layers, p_width, p_height, p_set, map, "bracket_" + key, "housing" + (housings[slot] + 1));

            I76Weapon weapon = player.Slots[slot];

            if (weapon != null)
            {
                if (weapon.MountClass == 1 || weapon.MountClass == 4)
                {
                    pylon = slot;
                }

                PutOn(layers, p_width, p_height, p_set, map, "diode_" + key,
                    Diode(weapon.Def.MaxHealth > 0 ? (int)((float)weapon.Health / weapon.Def.MaxHealth * 100f) : 100));
                PutOn(layers, p_width, p_height, p_set, map, "dymo_" + key,
                    Label(weapon, slot == player.Selected || player.Linked.Contains(slot)));
                // Each weapon row's digits start at slot times four in the shown digits.
                Digits(layers, p_width, p_height, p_set, map, "", key, slot * 4);
            }
        }

        if (pylon >= 0)
        {
            // The separator slots are numbered one past the slot, so the bar sits below the last
            // mount class 1 or 4 weapon.
            PutOn(layers, p_width, p_height, p_set, map, "separator_" + (pylon + 2), "sepbar");
        }

        return layers;
    }

    // The specials panel's state: digits and each special slot's id, health, charges and activity.
    private string SpecialsState()
    {
        if (player == null || player.Damage == null)
        {
            return null;
        }

        System.Text.StringBuilder key = new System.Text.StringBuilder();

        for (int digit = Rows * 4; digit < 32; digit++)
        {
            key.Append((char)('0' + shownDigits[digit]));
        }

        for (int slot = 0; slot < 3; slot++)
        {
            I76Component special = player.Damage.SpecialAt(slot);
            key.Append('|');

            if (special != null)
            {
                key.Append(special.SpecialId).Append(',').Append(special.Health).Append(',')
                    .Append(special.Charges).Append(special.Active ? 'a' : '-');
            }
        }

        return key.ToString();
    }

    // The specials panel: each of the three slots' housing, diode, label and digits.
    private byte[] SpecialsPixels(Set p_set, out int w, out int h)
    {
        w = h = 0;
        string map = p_set.Specials;

        if (player == null || player.Damage == null || !slots.ContainsKey(map))
        {
            return null;
        }

        byte[] image = builder.FramePixels(map, out w, out h);

        if (image == null)
        {
            return null;
        }

        byte[] layers = (byte[])image.Clone();

        for (int slot = 0; slot < 3; slot++)
        {
            string key = (slot + 1).ToString();
            PutOn(layers, w, h, p_set, map, "sp_bracket_" + key, "housing" + (housings[slot] + 1));
            I76Component special = player.Damage.SpecialAt(slot);

            if (special != null && special.SpecialId > 0)
            {
                PutOn(layers, w, h, p_set, map, "sp_diode_" + key,
                    Diode((int)((float)special.Health / special.Max * 100f)));

                // An id past the names table gets no label but still gets its diode and digits.
                if (special.SpecialId < SpecialNames.Length)
                {
                    // Lit only while active with charges left.
                    PutOn(layers, w, h, p_set, map, "sp_dymo_" + key,
                        SpecialNames[special.SpecialId] + (special.Charges > 0 && special.Active ? "_on" : "_off"));
                }

                Digits(layers, w, h, p_set, map, "sp_", key, Rows * 4 + slot * 4);
            }
        }

        return layers;
    }

    // Whether the mirror is on and the car not totalled.
    private bool MirrorShown
    {
        get { return mirrorMode != 0 && !Ghost; }
    }

    public void BindRadar(I76Radar p_radar)
    {
        radar = p_radar;
    }

    // The main camera, the car and its eye, and the mirror mode.
    public void BindMirror(Camera p_view, Transform p_car, Transform p_eye, int p_mode)
    {
        mainView = p_view;
        mirrorCar = p_car;
        mirrorEye = p_eye;
        // Modes are 0 (off), 1 and 2; anything else is clamped.
        mirrorMode = Mathf.Clamp(p_mode, 0, 2);
        DropMirror();
        ShowMirrorPart();
    }

    // The mirror camera and its textures released, to be rebuilt on the next frame.
    private void DropMirror()
    {
        if (mirrorCamera != null)
        {
            Destroy(mirrorCamera.gameObject);
        }

        mirrorCamera = null;

        if (mirrorView != null)
        {
            mirrorView.Release();
        }

        mirrorView = null;

        if (mirrorReadback != null)
        {
            Destroy(mirrorReadback);
        }

        mirrorReadback = null;

        if (mirrorTexture != null)
        {
            Destroy(mirrorTexture);
        }

        mirrorTexture = null;
    }

    // The cockpit's mirror part: every material slot showing the named texture gets one shared copy
    // of its material, which the mirror picture will texture. The frame picture and its size come
    // from the named texture's pixels when the builder has them.
    public void BindMirrorPart(Transform p_cockpit, Transform p_part, string p_texture)
    {
        mirrorSlots.Clear();

        if (mirrorMaterial != null)
        {
            Destroy(mirrorMaterial);
        }

        mirrorMaterial = null;
        mirrorFrame = null;
        mirrorFaces.Clear();
        mirrorUvMin = new Vector2(float.MaxValue, float.MaxValue);
        mirrorUvMax = new Vector2(float.MinValue, float.MinValue);
        mirrorPart = p_part;
        // Renderers are taken including inactive ones, so hidden children are also kept out of the
        // mirror camera.
        cockpitRenderers = p_cockpit == null ? System.Array.Empty<Renderer>() : p_cockpit.GetComponentsInChildren<Renderer>(true);
        DropMirror();

        if (mirrorPart == null)
        {
            return;
        }

        foreach (Renderer renderer in mirrorPart.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = renderer.sharedMaterials;

            for (int slot = 0; slot < mats.Length; slot++)
            {
                if (!I76WorldBuilder.ShowsTexture(mats[slot], p_texture))
                {
                    continue;
                }

                if (mirrorMaterial == null)
                {
                    // One copy is made from the first matching slot and shared by every slot that
                    // shows the texture, so all of them show the same mirror picture.
                    mirrorMaterial = new Material(mats[slot]) { name = "I76 rear mirror" };
                    mirrorMaterial.SetFloat("_AlphaCutoffEnable", 1f);
                    // The cut-off at 0.5 hides the texels the composer leaves with zero alpha.
                    mirrorMaterial.SetFloat("_AlphaCutoff", 0.5f);
                    WorldFade.Validate(mirrorMaterial);
                    Texture tex = mats[slot].GetTexture("_BaseColorMap");

                    if (tex == null && mats[slot].HasProperty("_EmissiveColorMap"))
                    {
                        // An emissive material keeps its picture in the emissive map.
                        tex = mats[slot].GetTexture("_EmissiveColorMap");
                    }

                    // Without a texture the part is sized 64x32; the frame's own size wins when
                    // the builder has its pixels.
                    mirrorPartSize = tex != null ? new Vector2Int(tex.width, tex.height) : new Vector2Int(64, 32);

                    int width = 0;
                    int height = 0;
                    byte[] frame = builder == null ? null : builder.FramePixels(p_texture, out width, out height);

                    if (frame != null && width > 0 && height > 0)
                    {
                        mirrorFrame = frame;
                        mirrorPartSize = new Vector2Int(width, height);
                    }
                }

                mirrorSlots.Add((renderer, slot));
                AddMirrorFaces(renderer, slot);
                // The slot is swapped in the array read above, which is written back once per
                // renderer below.
                mats[slot] = mirrorMaterial;
            }

            renderer.sharedMaterials = mats;
        }

        ShowMirrorPart();
    }

    // One material slot's vertices kept for projecting the pane, and its UVs added to the pane's extent.
    private void AddMirrorFaces(Renderer p_renderer, int p_slot)
    {
        Mesh mesh = p_renderer.TryGetComponent<MeshFilter>(out MeshFilter filter) ? filter.sharedMesh : null;

        // A non-readable mesh adds no faces, leaving the UV extent empty, and the pane then
        // measures as off screen.
        if (mesh == null || !mesh.isReadable || p_slot >= mesh.subMeshCount)
        {
            return;
        }

        Vector3[] vertices = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        // The set removes repeated vertex indices shared by several triangles.
        HashSet<int> indices = new HashSet<int>(mesh.GetIndices(p_slot));
        List<Vector3> points = new List<Vector3>();

        foreach (int index in indices)
        {
            points.Add(vertices[index]);

            if (index < uvs.Length)
            {
                mirrorUvMin = Vector2.Min(mirrorUvMin, uvs[index]);
                mirrorUvMax = Vector2.Max(mirrorUvMax, uvs[index]);
            }
        }

        if (points.Count > 0)
        {
            mirrorFaces.Add((p_renderer, points.ToArray()));
        }
    }

    // The size in screen pixels the whole mirror texture would take: in the flat dash the mirror
    // rectangle's, in the cockpit the pane's projected bounds over its UV extent. Zero when the
    // pane is behind the camera or off screen.
    private Vector2 MirrorOnScreen(bool p_cockpit3D)
    {
        if (!p_cockpit3D)
        {
            Layout();
            return Place(MirrorRect).size;
        }

        Vector2 uvExtent = mirrorUvMax - mirrorUvMin;

        if (uvExtent.x <= 0f || uvExtent.y <= 0f)
        {
            return Vector2.zero;
        }

        Vector2 minimum = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 maximum = new Vector2(float.MinValue, float.MinValue);

        foreach ((Renderer renderer, Vector3[] points) in mirrorFaces)
        {
            if (renderer == null)
            {
                continue;
            }

            Matrix4x4 localToWorld = renderer.localToWorldMatrix;

            foreach (Vector3 point in points)
            {
                Vector3 corner = mainView.WorldToScreenPoint(localToWorld.MultiplyPoint3x4(point));

                if (corner.z <= 0f)
                {
                    // One vertex behind the camera makes the whole pane count as not on screen.
                    return Vector2.zero;
                }

                minimum = Vector2.Min(minimum, corner);
                maximum = Vector2.Max(maximum, corner);
            }
        }

        if (maximum.x <= 0f || maximum.y <= 0f || minimum.x >= mainView.pixelWidth || minimum.y >= mainView.pixelHeight)
        {
            return Vector2.zero;
        }

        // Dividing by the UV extent scales the pane's size up to the whole texture; a pane
        // spanning half the UVs at 100 pixels wide means 200 pixels.
        return new Vector2((maximum.x - minimum.x) / uvExtent.x, (maximum.y - minimum.y) / uvExtent.y);
    }

    // The mirror part shown only while the mirror is.
    private void ShowMirrorPart()
    {
        if (mirrorPart == null)
        {
            return;
        }

        if (mirrorPart.gameObject.activeSelf != MirrorShown)
        {
            mirrorPart.gameObject.SetActive(MirrorShown);
        }
    }

    public int MirrorMode { get { return mirrorMode; } }

    public void SetMirrorMode(int p_mode)
    {
        mirrorMode = Mathf.Clamp(p_mode, 0, 2);
        DropMirror();
        ShowMirrorPart();
    }

    // The mirror key: steps through the three mirror modes.
    public void ToggleMirror()
    {
        if (Ghost)
        {
            return;
        }

        mirrorMode = (mirrorMode + 1) % 3;
        DropMirror();
        ShowMirrorPart();
    }

    private void LateUpdate()
    {
        StepMirror(false);
    }

    private void Awake()
    {
        // The handler is removed in OnDestroy; without that it would keep the destroyed object
        // alive in the pipeline's event.
        RenderPipelineManager.beginCameraRendering += HideCockpitFromMirror;
    }

    // The cockpit is hidden while the mirror camera renders and shown for every other camera.
    private void HideCockpitFromMirror(ScriptableRenderContext p_context, Camera p_camera)
    {
        bool hide = mirrorCamera != null && p_camera == mirrorCamera;

        foreach (Renderer renderer in cockpitRenderers)
        {
            // Writes only on change, since this runs for every camera each frame.
            if (renderer != null && renderer.forceRenderingOff != hide)
            {
                renderer.forceRenderingOff = hide;
            }
        }
    }

    public void StopMirror()
    {
        if (mirrorCamera != null)
        {
            mirrorCamera.enabled = false;
        }
    }

    // Renders the rear view from the car's eye, looking back, at a size matching the mirror on
    // screen, and composes it into the mirror texture.
    private void StepMirror(bool p_cockpit3D)
    {
        // The cockpit pass needs the mirror material; the flat pass does not and uses the sprite
        // size instead.
        if (!MirrorShown || Outside || mainView == null || mirrorCar == null
            || (p_cockpit3D && mirrorMaterial == null))
        {
            StopMirror();
            return;
        }

        Vector2Int mirrorSize = mirrorMaterial != null ? mirrorPartSize : MirrorSpriteSize;
        Vector2 onScreen = MirrorOnScreen(p_cockpit3D);
        // The render size is a whole multiple of the mirror's picture size, from 1 to 16 times.
        float scale = Mathf.Clamp(Mathf.Max(onScreen.x / mirrorSize.x, onScreen.y / mirrorSize.y),
            1f, 16f);
        Vector2Int onScreenSize = mirrorView != null
            ? new Vector2Int(mirrorView.width, mirrorView.height)
            : Vector2Int.zero;

        // The target is only rebuilt when the wanted size differs by more than 10% from the
        // current one, so small changes on screen do not reallocate every frame.
        if (mirrorView == null || (onScreen != Vector2.zero && Mathf.Abs(scale * mirrorSize.x / onScreenSize.x - 1f) > .1f))
        {
            // Not on screen: size by the screen height instead.
            if (onScreen == Vector2.zero)
            {
                // Off screen, a 480-line screen gets scale 2, a 1080-line one 5.
                scale = Mathf.Max(1, Mathf.CeilToInt(Screen.height / 240f));
            }

            onScreenSize = new Vector2Int(Mathf.RoundToInt(mirrorSize.x * scale), Mathf.RoundToInt(mirrorSize.y * scale));
            DropMirror();
        }

        if (mirrorCamera == null)
        {
            mirrorView = new RenderTexture(onScreenSize.x, onScreenSize.y, 24, RenderTextureFormat.ARGB32)
            {
                name = "I76 rear mirror view"
            };
            mirrorReadback = new Texture2D(onScreenSize.x, onScreenSize.y, TextureFormat.RGBA32, false);
            mirrorTexture = new Texture2D(onScreenSize.x, onScreenSize.y, TextureFormat.RGBA32, false)
            {
                name = "I76 rear mirror",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            if (mirrorMaterial != null)
            {
                mirrorMaterial.SetTexture("_BaseColorMap", mirrorTexture);

                // The emissive map is only replaced when the material already used one.
                if (mirrorMaterial.HasProperty("_EmissiveColorMap") && mirrorMaterial.GetTexture("_EmissiveColorMap") != null)
                {
                    mirrorMaterial.SetTexture("_EmissiveColorMap", mirrorTexture);
                }
            }

            GameObject holder = new GameObject("Rear mirror camera");
            holder.transform.SetParent(transform, false);
            mirrorCamera = holder.AddComponent<Camera>();
            // CopyFrom also copies the main camera's target, enabled state and clip planes, which
            // are reset below.
            mirrorCamera.CopyFrom(mainView);
            UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData extra = holder.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();

            if (extra == null)
            {
                extra = holder.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            }

            if (mainView.TryGetComponent(out UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData mainExtra))
            {
                mainExtra.CopyTo(extra);
            }

            // Rendered by hand, not every frame by the pipeline.
            mirrorCamera.enabled = false;
            mirrorCamera.targetTexture = mirrorView;
            // A near plane of 1 keeps the car's own body close to the eye out of the view.
            mirrorCamera.nearClipPlane = 1f;
            mirrorCamera.farClipPlane = Mathf.Max(mainView.farClipPlane, 100f);
            // The view is 30 degrees wide whatever the texture's aspect.
            mirrorCamera.fieldOfView = Camera.HorizontalToVerticalFieldOfView(30f,
                onScreenSize.x / (float)onScreenSize.y);
            // Untagged so this camera is never found as the main camera.
            holder.tag = "Untagged";

            // Only one audio listener may exist.
            AudioListener listener = holder.GetComponent<AudioListener>();

            if (listener != null)
            {
                Destroy(listener);
            }
        }

        Vector3 eye = mirrorEye != null ? mirrorCar.TransformPoint(mirrorEye.localPosition) : mirrorCar.position;
        Quaternion eyeRotation = mirrorEye != null ? mirrorEye.localRotation : Quaternion.identity;
        // The 180-degree yaw turns the eye to look backwards.
        mirrorCamera.transform.SetPositionAndRotation(eye, mirrorCar.rotation * eyeRotation * Quaternion.Euler(0f, 180f, 0f));
        mirrorCamera.Render();
        ComposeMirror(onScreenSize.x, onScreenSize.y, mirrorSize.x, mirrorSize.y);
    }

    // The rendered view read back, flipped left to right and composed under the mirror's frame
    // picture: clear frame texels are transparent, window texels show the view, the rest the frame.
    private void ComposeMirror(int p_width, int p_height, int p_frameWidth, int p_frameHeight)
    {
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = mirrorView;
        // ReadPixels reads from the active render texture, so the previous one is restored
        // straight after.
        mirrorReadback.ReadPixels(new Rect(0f, 0f, p_width, p_height), 0, 0);
        RenderTexture.active = previous;

        Color32[] camera = mirrorReadback.GetPixels32();
        Color32[] composed = new Color32[camera.Length];
        Color32[] palette = builder != null ? builder.Palette : null;

        for (int row = 0; row < p_height; row++)
        {
            for (int column = 0; column < p_width; column++)
            {
                Color32 background;
                int drawn = mirrorFrame == null
                    ? MirrorWindow
                    : mirrorFrame[row * p_frameHeight / p_height * p_frameWidth + column * p_frameWidth / p_width];

                if (drawn == MirrorClear)
                {
                    background = new Color32(0, 0, 0, 0);
                }
                else if (drawn != MirrorWindow && palette != null)
                {
                    background = palette[drawn];
                    // 255 here is the full alpha, not the window index.
                    background.a = MirrorWindow;
                }
                else
                {
                    // Columns are read in reverse so the view is mirrored left to right. Rows are
                    // read in reverse too, since they are written flipped below.
                    background = camera[(p_height - 1 - row) * p_width + p_width - 1 - column];
                    background.a = MirrorWindow;
                }

                // The frame picture's rows run top-down, so rows are written flipped into the
                // texture's bottom-up order.
                composed[(p_height - 1 - row) * p_width + column] = background;
            }
        }

        mirrorTexture.SetPixels32(composed);
        mirrorTexture.Apply(false);
    }

    private void OnDisable()
    {
        if (mirrorCamera != null)
        {
            mirrorCamera.enabled = false;
        }
    }

    // The gearbox's mode, for the gear lever.
    public void BindGear(System.Func<int> p_gearMode)
    {
        gearMode = p_gearMode;
    }

    // The compass strip's offset for the car's heading, between the left and right pictures.
    private int CompassX(Set p_set)
    {
        if (mirrorCar == null || !slots.ContainsKey(p_set.Compass)
            || !pictures.TryGetValue(p_set.Pre + "left", out Rec left)
            || !pictures.TryGetValue(p_set.Pre + "right", out Rec right))
        {
            return -1;
        }

        Vector3 forward = mirrorCar.forward;
        // The bearing is measured from world +Z towards +X, so it is 90 when facing +X.
        float bearing = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

        if (bearing < 0f)
        {
            bearing += 360f;
        }

        int x = left.X + (int)(bearing / 360f * (right.X - left.X));
        // A bearing of 0 lands on the left picture, which is drawn as the right one so north wraps
        // to the same spot.
        return x == left.X ? right.X : x;
    }

    private string CompassState(Set p_set)
    {
        int x = CompassX(p_set);
        return x < 0 ? null : x.ToString();
    }

    // The compass: the strip at the heading's offset copied into the compass window.
    private byte[] CompassPixels(Set p_set, out int w, out int h)
    {
        w = h = 0;
        int x = CompassX(p_set);

        if (x < 0 || !pictures.TryGetValue(p_set.Pre + "left", out Rec bar))
        {
            return null;
        }

        byte[] image = builder.FramePixels(p_set.Compass, out w, out h);

        if (image == null)
        {
            return null;
        }

        byte[] layers = (byte[])image.Clone();
        Rec window = bar;
        window.X = x;
        Blit(layers, w, h, p_set.Pre + "compass_window", window, window.Y, window.H, p_set.Compass);
        return layers;
    }

    // The gear lever: its background and the arrow at the current gear's slot, rebuilt when the gear changes.
    private Texture2D Gear()
    {
        if (gearMode == null || !slots.ContainsKey("zgear101.map"))
        {
            return null;
        }

        // Out-of-range modes show the first or last slot.
        int mode = Mathf.Clamp(gearMode(), 0, GearSlots.Length - 1);

        if (mode == gearShown && gearTexture != null)
        {
            return gearTexture;
        }

        gearShown = mode;

        byte[] image = builder.FramePixels("zgear101.map", out int w, out int h);

        if (image == null)
        {
            return null;
        }

        byte[] layers = (byte[])image.Clone();
        PutOn(layers, w, h, Flat, "zgear101.map", "prnd", "prndback");
        PutOn(layers, w, h, Flat, "zgear101.map", GearSlots[mode], "arrow");

        if (gearTexture != null)
        {
            Object.Destroy(gearTexture);
        }

        return gearTexture = Make(layers, w, h, "zgear101.map");
    }

    // The system panel's picture suffix for a health percentage.
    private static string StateSuffix(int p_percent)
    {
        return p_percent >= 100 ? "off"
            : p_percent >= 67 ? "grn"
            : p_percent >= 34 ? "ylw"
            : p_percent >= 1 ? "red" : "drk";
    }

    // Health as a percentage; 100 when there is no maximum.
    private static int Percent(int p_health, int p_max)
    {
        // 50 of 200 is 25; health above the maximum is still 100.
        return p_max <= 0 ? 100 : Mathf.Clamp(p_health * 100 / p_max, 0, 100);
    }

    // The health of the first component of a kind (for wheels, in the given slot); 100 if there is none.
    private int PartPercent(I76CarDamage p_damage, I76Component.Part p_kind, int p_wheelSlot)
    {
        foreach (I76Component component in p_damage.Components)
        {
            if (component.Kind == p_kind)
            {
                // Wheels are matched by slot; the other kinds take the first component found.
                if (p_kind != I76Component.Part.Wheel || component.Slot == p_wheelSlot)
                {
                    return Percent(component.Health, component.Max);
                }
            }
        }

        return 100;
    }

    // The system panel's parts: slot, picture prefix and health percentage.
    private (string slot, string suffix, int percent)[] SystemParts()
    {
        I76CarDamage d = player.Damage;

        return new (string, string, int)[]
        {
            ("farm", "farm", Percent(d.Armor[0], d.ArmorMax[0])),
            ("larm", "larm", Percent(d.Armor[1], d.ArmorMax[1])),
            ("rarm", "rarm", Percent(d.Armor[2], d.ArmorMax[2])),
            ("barm", "barm", Percent(d.Armor[3], d.ArmorMax[3])),
            ("fchas", "fchas", Percent(d.Chassis[0], d.ChassisMax[0])),
            ("lchas", "lchas", Percent(d.Chassis[1], d.ChassisMax[1])),
            ("rchas", "rchas", Percent(d.Chassis[2], d.ChassisMax[2])),
            ("bchas", "bchas", Percent(d.Chassis[3], d.ChassisMax[3])),
            ("engine", "engine", PartPercent(d, I76Component.Part.Engine, -1)),
            ("suspen", "suspen", PartPercent(d, I76Component.Part.Suspension, -1)),
            ("brakes", "brakes", PartPercent(d, I76Component.Part.Brakes, -1)),
            ("rrtire", "tire", PartPercent(d, I76Component.Part.Wheel, 4)),
            ("rltire", "tire", PartPercent(d, I76Component.Part.Wheel, 5)),
            ("frtire", "tire", PartPercent(d, I76Component.Part.Wheel, 0)),
            ("fltire", "tire", PartPercent(d, I76Component.Part.Wheel, 1))
        };
    }

    // Checks every part's state and sounds the warning for one that has just been destroyed.
    public void UpdateWarnings()
    {
        if (player == null || player.Damage == null)
        {
            return;
        }

        // Every part is checked each call so its last state stays current, even while nothing
        // sounds.
        foreach ((string slot, string suffix, int percent) part in SystemParts())
        {
            Warn(part.slot, StateSuffix(part.percent));
        }
    }

    // The system panel's state: each part's suffix.
    private string SystemState()
    {
        if (player == null || player.Damage == null)
        {
            return null;
        }

        System.Text.StringBuilder key = new System.Text.StringBuilder();

        foreach ((string slot, string suffix, int percent) part in SystemParts())
        {
            key.Append(StateSuffix(part.percent)).Append(',');
        }

        return key.ToString();
    }

    // The system panel: each part's picture for its state on its slot.
    private byte[] SystemPixels(Set p_set, out int w, out int h)
    {
        w = h = 0;
        string map = p_set.System;

        if (player == null || player.Damage == null || !slots.ContainsKey(map))
        {
            return null;
        }

        byte[] image = builder.FramePixels(map, out w, out h);

        if (image == null)
        {
            return null;
        }

        byte[] layers = (byte[])image.Clone();

        foreach ((string slot, string suffix, int percent) part in SystemParts())
        {
            PutOn(layers, w, h, p_set, map, part.slot, part.suffix + "_" + StateSuffix(part.percent));
        }

        return layers;
    }

    // Whether the radio is playing, for the headset.
    public void BindRadio(System.Func<bool> p_playing)
    {
        radioPlaying = p_playing;
    }

    // Whether the guns allow the headset to show.
    public void BindLamps(System.Func<bool> p_bothDown)
    {
        gunsOk = p_bothDown;
    }

    private void Update()
    {
        Step(Time.unscaledDeltaTime);
    }

    // The dashboard's fixed ticks: the headset and the rolling digits.
    private void Step(float p_dt)
    {
        headClock += p_dt;

        // The while loop runs as many 50 ms ticks as the frame covered, so slow frames catch up.
        while (headClock >= HeadTick)
        {
            headClock -= HeadTick;
            StepHeadset();
            StepDigits();
        }
    }

    // The headset's frame: it comes in while the radio plays and the guns allow it, and goes out otherwise.
    private void StepHeadset()
    {
        bool lit = radioPlaying != null && radioPlaying() && gunsOk != null && gunsOk();

        if (lit && !radioWas)
        {
            // A new start of the headset lamp resets it to its first frame.
            headFrame = 0;
        }

        radioWas = lit;

        if (lit)
        {
            // headFrame is only ever reset to 0 from below, so this test never matches.
            if (headFrame == HeadDrop)
            {
                return;
            }

            if (headFrame <= 0)
            {
                headFrame++;
                return;
            }
        }
        else if (headFrame >= 0)
        {
            headFrame--;
        }
    }

    // The headset's picture for the set and frame, centred at the bottom of the page.
    private void DrawHeadset()
    {
        // While lit only frames 0 and 1 are shown; while going out the frame counts down and hides
        // at -1.
        int frame = radioWas ? Mathf.Clamp(headFrame, 0, 1) : headFrame;

        if (frame < 0)
        {
            return;
        }

        // The name carries the dash set number, so each set has its own headset pictures.
        Texture2D texture = Get($"ZCBH6{dashSet}0{frame + 1}.map");

        if (texture == null)
        {
            return;
        }

        Draw(new Rect(DesignWidth / 2f - texture.width / 2f, DesignHeight - texture.height,
            texture.width, texture.height), texture, true);
    }

    // Remembers a part's state and sounds the warning when it has just turned dark.
    private void Warn(string p_slot, string p_state)
    {
        string previous;
        lastState.TryGetValue(p_slot, out previous);
        lastState[p_slot] = p_state;

        // The first state seen for a part never sounds, so a car starting with a part already dark
        // stays quiet.
        if (previous == null || previous == p_state || p_state != "drk")
        {
            return;
        }

        PlayWarning("CWSTAT.WAV");
    }

    // A warning sound, loaded once and played without position.
    private void PlayWarning(string p_name)
    {
        if (warnings == null)
        {
            warnings = gameObject.AddComponent<AudioSource>();
            warnings.playOnAwake = false;
            // A blend of 0 plays the sound flat, not from this object's position.
            warnings.spatialBlend = 0f;
        }

        if (!clips.TryGetValue(p_name, out AudioClip clip))
        {
            // A clip that fails to load is cached as null and not tried again.
            clips[p_name] = clip = I76VehicleSound.Load(resources, p_name);
        }

        if (clip != null)
        {
            warnings.PlayOneShot(clip);
        }
    }

    private void OnDestroy()
    {
        ClearPanels();
        DropMirror();

        if (mirrorMaterial != null)
        {
            Destroy(mirrorMaterial);
        }

        RenderPipelineManager.beginCameraRendering -= HideCockpitFromMirror;
    }

    // One dashboard's maps and the prefix of its picture names.
    private sealed class Set
    {
        public string Pre;
        public string Weapons;
        public string Specials;
        public string System;
        public string Compass;
    }

    private delegate byte[] Pixels(Set p_set, out int p_width, out int p_height);

    // A rectangle in a map.
    private struct Rec
    {
        public string Map;
        public int X;
        public int Y;
        public int W;
        public int H;
    }
}
