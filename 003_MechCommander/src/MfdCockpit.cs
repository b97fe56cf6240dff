using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// <summary>
/// The local mech's cockpit drawn on the head-up page: its readouts, the objectives on request,
/// then the timed messages and the in-cockpit menus over them. It also turns the panel's key
/// requests into pilot commands and keeps the engine note on the throttle.
/// </summary>
public sealed class MfdCockpit : Demech2.Cockpit
{
    /// <summary>The HUD font, at the page's art resolution.</summary>
    private const int HudFont = 1;

    private readonly ICockpitSurface hud;
    private readonly ICockpitWorld world;
    private readonly ICockpitView view;

    // The mounting's instrument files; the panel below is drawn without them.
    private byte[] cptFile;
    private byte[] hudFile;
    private readonly List<byte[]> windowRecords = new List<byte[]>();
    private readonly List<int[]> anims = new List<int[]>();

    /// <summary>The readouts are drawn over a cleared backdrop.</summary>
    public bool RadarBackdrop { get; set; }

    public MfdCockpit(ICockpitSurface p_hud, ICockpitWorld p_world, ICockpitMech p_mech, ICockpitView p_view)
        : base(p_mech)
    {
        hud = p_hud;
        world = p_world;
        view = p_view;
        IReadOnlyList<Player> players = p_world.CockpitPlayers;
        int local = SimMain.g_localPlayerId;
        if (local >= 0 && local < players.Count && players[local].m_chassis != null)
        {
            bool loadHud = true;
            Host.Cockpit.RunCockpitStream(this, players[local].m_chassis, ref loadHud);
        }
        Host.Cockpit.EngineNoteStart();
    }

    public override void Frame()
    {
        hud.Glitching = GlitchSeconds > 0f;
        if (GlitchSeconds > 0f)
        {
            GlitchSeconds -= DeltaTime;
        }
        if (PunchInAutoHeadingRequested)
        {
            PunchInAutoHeadingRequested = false;
            Host.Cockpit.IssuePilotCommand(PilotCommand.PunchInAutoHeading, 0);
        }
        if (OverrideShutdown)
        {
            OverrideShutdown = false;
            Host.Cockpit.IssuePilotCommand(PilotCommand.OverrideShutdown, 0);
        }
        Host.Cockpit.EngineNoteUpdate((uint)Mech.Throttle, Mech.PowerState);

        Demech2.VfxFont font = Art.FontOf(HudFont + Art.g_artResolution);
        if (ShowHud && font != null)
        {
            DrawReadouts(font);
        }
        if (ShowObjectives && font != null)
        {
            DrawObjectives(font);
        }
        TimedOverlays.Draw(hud);
        SimMenus.Draw(hud);
    }

    /// <summary>Speed, throttle, heat and jump fuel along the page's foot.</summary>
    private void DrawReadouts(Demech2.VfxFont p_font)
    {
        Pane page = hud.Display;
        Pane pane = new Pane(page.X0, page.Y1 - p_font.Height + 1, page.X1, page.Y1);
        if (RadarBackdrop)
        {
            hud.Wipe(pane, 0);
        }
        string text = string.Format("SPD {0}  THR {1}  HEAT {2}  JUMP {3}",
            Mech.SpeedValue, Mech.Throttle, Mech.Heat >> 16, Mech.JumpFuel);
        hud.String(pane, 0, 0, p_font, text, Art.g_textColors);
    }

    /// <summary>The local star's listed objectives, one a line with its state, in the page's top half.</summary>
    private void DrawObjectives(Demech2.VfxFont p_font)
    {
        Pane page = hud.Display;
        Pane pane = new Pane(page.X0, page.Y0, page.X1, page.Y0 + page.Height / 2);
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        foreach (CockpitObjective objective in world.Objectives(world.LocalStar))
        {
            if (!objective.Listed)
            {
                continue;
            }
            string state = objective.State == 5 ? "DONE" : objective.State == 6 ? "FAILED" : "";
            text.Append(objective.Title).Append(' ').Append(state).Append('\n');
        }
        int limit = world.MissionTimeLimit(world.LocalStar);
        if (limit > 0)
        {
            text.Append("TIME LIMIT ").Append(limit / 60).Append(':').Append((limit % 60).ToString("00"));
        }
        DrawWrappedText(hud, pane, text.ToString().TrimEnd('\n'), p_font);
    }

    public override bool RunGameKey(int p_action)
    {
        switch (p_action)
        {
            case 4:
                // The rear view turns the head about and back; the "front" cheat keeps it ahead.
                HeldLook = HeldLook.x == 0 && !Host.Cockpit.FrontViewForRear ? new Vector2Int(180 * 65536, 0) : Vector2Int.zero;
                InputMap.Set("head.yaw", HeldLook.x);
                InputMap.Set("head.pitch", HeldLook.y);
                return true;
            case 5:
                // The down view tilts the head as far down as a glance, and back.
                HeldLook = HeldLook.y == 0 ? new Vector2Int(0, 40 * 65536) : Vector2Int.zero;
                InputMap.Set("head.yaw", HeldLook.x);
                InputMap.Set("head.pitch", HeldLook.y);
                return true;
            case 11:
                // The track view watches the own mech from outside.
                Eyepoint.SetViewMode(ViewMode.FixedWatchingTarget);
                Eyepoint.CycleTrackedPlayer(false, true);
                return true;
        }
        return false;
    }

    public override bool ProjectAimPoint(out int p_x, out int p_y)
    {
        // The aim is the eye's ray, a kilometre out.
        if (view != null && view.AimRay(out Vector3 origin, out Vector3 direction)
            && ProjectWorldPoint(origin + direction * 100000f, out p_x, out p_y, out _))
        {
            return true;
        }
        p_x = hud.Width / 2;
        p_y = hud.Height / 2;
        return false;
    }

    public override bool ProjectWorldPoint(Vector3 p_units, out int p_x, out int p_y, out float p_depth)
    {
        p_x = p_y = 0;
        p_depth = 0f;
        if (view == null || !view.ProjectToPage(p_units, out Vector2 page, out p_depth))
        {
            return false;
        }
        p_x = Mathf.RoundToInt(page.x);
        p_y = Mathf.RoundToInt(page.y);
        return true;
    }

    public override void DamageCockpitPanels(bool p_heavy)
    {
        // A heavy hit takes the radar out and sets the HUD glitching.
        if (p_heavy)
        {
            RadarDamage++;
            GlitchSeconds = Mathf.Max(GlitchSeconds, 1f);
        }
    }

    public override void ResetCockpitPanels()
    {
        RadarDamage = 0;
        GlitchSeconds = 0f;
    }

    public override void Release()
    {
        Host.Cockpit.EngineNoteStop();
        base.Release();
    }

    public override void LoadCptFile(byte[] p_data)
    {
        cptFile = p_data;
    }

    public override void LoadHudFile(byte[] p_data)
    {
        hudFile = p_data;
    }

    public override void LoadWindowRecord(byte[] p_data, int p_offset, int p_size)
    {
        if (p_data == null || p_offset < 0 || p_size <= 0 || p_offset + p_size > p_data.Length)
        {
            return;
        }
        byte[] record = new byte[p_size];
        System.Array.Copy(p_data, p_offset, record, 0, p_size);
        windowRecords.Add(record);
    }

    public override void LoadAnim2d(int p_a, int p_b, int p_c, int p_d)
    {
        anims.Add(new[] { p_a, p_b, p_c, p_d });
    }
}
