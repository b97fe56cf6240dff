using Demech2;
using UnityEngine;

/// <summary>
/// The game's demands on its engine, answered through the classes this layer already carries.
/// Demech2 asks through ICockpitHost for the mission programme, the seat's power state, prefs
/// and CD tracks, and the 3D scene.
/// </summary>
internal sealed class CockpitHooks : ICockpitHost
{
    /// <summary>
    /// Cache key for LocalInnerSphere; the lookup reruns only when the local chassis string
    /// changes.
    /// </summary>
    string localChassis;
    bool localInnerSphere;

    // The PRJ stream carries shapes as indexes and the renderer owns the tables they name.
    public HudShape ShapeOf(int p_id) => HudArt.ShapeOf(p_id);
    public HudShape Shape11(int p_id11) => HudArt.Shape11(p_id11);
    public Demech2.VfxFont FontOf(int p_id) => HudArt.FontOf(p_id);
    public Color32 PaletteColor(int p_index) => HudArt.Palette[p_index];

    // Both clocks are the game's own: the sim steps and the per-frame delta.
    public int RenderClock => SimClock.RenderClock;
    public int FrameTicks => SimClock.FrameTicks;

    /// <summary>
    /// The seat's own stream. Every dial, sight and HUD file arrives through this programme: one
    /// bwd walk reaches all of them, and the walk order is part of the asset.
    ///
    ///   CPTF -- the chassis .cpt instrument set
    ///   PITF/VPTF/INCL -- a nested stream the programme leads into and returns from.
    ///   HUDF -- the sight's .hud file; taken only while the flag is still set.
    ///   VWSP -- the window rectangle table for this mounting.
    ///   ANM2 -- a 2D animation entry.
    /// </summary>
    public void RunCockpitStream(Cockpit p_cockpit, string p_chassis, ref bool p_loadHudFile)
    {
        MWImporter.PrjFile prj = MWImporter.MWArchive.Instance.Prj;
        // A chassis with no bwd entry leaves the cockpit untouched and p_loadHudFile unchanged.
        int ix = MechModel.FindBwd(prj, p_chassis);
        if (ix >= 0)
        {
            RunCockpitStream(p_cockpit, prj, ix, ref p_loadHudFile, 0);
        }
    }

    /// <summary>
    /// Walks one bwd entry and recurses into nested streams. p_loadHudFile is passed by ref through
    /// every level, so once any nested stream takes a HUDF the later ones are skipped.
    /// </summary>
    static void RunCockpitStream(Cockpit p_cockpit, MWImporter.PrjFile p_prj, int p_bwd, ref bool p_loadHudFile, int p_depth)
    {
        // Depth cap: a stream that includes itself, directly or through a cycle, stops after nine
        // levels rather than recursing without end.
        if (p_depth > 8)
        {
            return;
        }
        foreach (BwdRecord rec in BwdStream.Read(p_prj, p_bwd))
        {
            switch (rec.Tag)
            {
                case "CPTF":
                    p_cockpit.LoadCptFile(PrjCache.Resource(p_prj, "CPIT", rec.Ref(8).Resolve(p_prj, 3)));
                    break;
                case "PITF":
                case "VPTF":
                case "INCL":
                    {
                        // A negative result means the nested reference did not resolve, and that
                        // record is skipped.
                        int bwd = rec.Ref(8).Resolve(p_prj, 14);
                        if (bwd >= 0)
                        {
                            RunCockpitStream(p_cockpit, p_prj, bwd, ref p_loadHudFile, p_depth + 1);
                        }
                        break;
                    }
                case "HUDF":
                    // Only the first HUDF met in walk order is loaded; the flag is cleared below
                    // so any later HUDF, here or in a nested stream, is ignored.
                    if (!p_loadHudFile)
                    {
                        break;
                    }
                    p_cockpit.LoadHudFile(PrjCache.Resource(p_prj, "HUD", rec.Ref(8).Resolve(p_prj, 4)));
                    p_loadHudFile = false;
                    break;
                case "VWSP":
                    // The window record is handed over as a slice of the record's own buffer, with
                    // its offset and size, rather than as a copy.
                    p_cockpit.LoadWindowRecord(rec.Data, rec.Offset, rec.Size);
                    break;
                case "ANM2":
                    p_cockpit.LoadAnim2d(rec.S16(8), rec.S16(10), rec.S16(12), rec.S16(14));
                    break;
                default:
                    break;
            }
        }
    }

    public void EngineNoteStop() { EngineNote.Stop(); }
    public void EngineNoteStart() { EngineNote.Start(); }

    /// <summary>
    /// The power level is the seat's own readout, on the sim's throttle scale.
    /// </summary>
    public void EngineNoteUpdate(uint p_throttle, int p_powerState) { EngineNote.Update(p_throttle, p_powerState); }
    public void EngineNoteMute() { EngineNote.Mute(); }

    public void IssuePilotCommand(PilotCommand p_command, int p_arg) => PilotCommands.Issue(p_command, p_arg);
    public void SetAutoEject(bool p_on) => PilotCommands.SetAutoEject(p_on);

    public bool MechRenderPosition(int p_index, out Vector3Int p_at)
    {
        MechPilot mech = CombatSession.MechOf(p_index);
        // On a missing mech the out value is default (zero) and the false return tells the caller
        // not to use it.
        p_at = mech != null ? mech.RenderPosition : default;
        return mech != null;
    }

    public bool MechRenderObjectPosition(int p_index, out Vector3 p_at)
    {
        MechPilot mech = CombatSession.MechOf(p_index);
        p_at = mech != null ? mech.RenderObjectPosition : default;
        return mech != null;
    }

    // The world's collision shape for a thing, keyed by the index cockpit passes to
    // DrawTargetReticle. Returns false when absent this frame, so the host skips the draw.
    public bool ThingShapeBounds(int p_index, out Vector3 p_center, out float p_radius)
    {
        CollisionShape shape = CombatSession.World != null ? CombatSession.World.ThingShape(p_index) : null;
        p_center = shape != null ? shape.Center : default;
        p_radius = shape != null ? shape.Radius : 0f;
        return shape != null;
    }

    public bool ArcsOnMech(int p_player) => ImpactArcs.OnMech(p_player);

    // The viewpoint's setup bits, answered by CheatCodes.
    public bool FrontViewForRear => CheatCodes.FrontViewForRear;
    public bool FrameOutlineParts => CheatCodes.FrameOutlineParts;

    public void DrawEnhancedTarget(ICockpitSurface p_hud, Pane p_target, int p_kind, int p_index,
        Vector3 p_units, float p_heading, float p_scale, Camera p_camera)
    {
        EnhancedVision.DrawTarget(p_hud, p_target, p_kind, p_index, p_units, p_heading, p_scale, p_camera, LocalInnerSphere());
    }

    bool LocalInnerSphere()
    {
        // Any missing link in the chain yields false, and the cache is left as it was.
        string chassis = CombatSession.LocalMech?.Sim.m_player?.m_chassis;
        if (chassis == null)
        {
            return false;
        }
        if (chassis != localChassis)
        {
            localChassis = chassis;
            localInnerSphere = NetTechBase.IsInnerSphere(chassis, null);
        }
        return localInnerSphere;
    }

    // The game's own score variables, read by the vehicle view's soccer overlay.
    public int SoccerGoals(bool p_teamA) => SoccerMatch.Goals(p_teamA ? 0 : 1);
    public int SoccerTicksLeft => SoccerMatch.TicksLeft;

    public void ShowFlashPlane() => FlashPlane.Show();

    // The 181 Hz real clock, unscaled so it keeps its pace while the sim is paused.
    public int RealTicks => (int)(Time.unscaledTimeAsDouble * 181d);

    public int GetBrightness(int p_arg) => DisplayBrightness.GetFraction(p_arg);
    public void PreviewBrightness(int p_arg, int p_value) => DisplayBrightness.PreviewFraction(p_arg, p_value);
    public void SetBrightness(int p_arg, int p_value) => DisplayBrightness.SetFraction(p_arg, p_value);
    public void RestoreBrightness(int p_arg) => DisplayBrightness.Restore(p_arg);

    /// <summary>
    /// Returns the previous value so the caller can restore it. Without a world nothing is changed
    /// and false is returned.
    /// </summary>
    public bool SwapHostileAtmosphere(bool p_value)
    {
        SceneModel world = CombatSession.World;
        if (world == null)
        {
            return false;
        }
        bool was = world.Settings.HostileAtmosphere;
        world.Settings.HostileAtmosphere = p_value;
        return was;
    }

    public void FleeToWindows() => MissionEnd.FledToWindows = true;

    // The dorcs window over the left CRT.
    public void DorcsShowView(Pane p_rect, Pane p_display) => DorcsView.ShowView(p_rect, p_display);
    public void DorcsHideView() => DorcsView.HideView();
    public void DorcsRestoreView() => DorcsView.RestoreView();
    public void DorcsStartFade(float p_from, float p_to, int p_ticks) => DorcsView.StartFade(p_from, p_to, p_ticks);

    // dorcs's GIF viewer.
    public bool DorcsLoadGif(string p_name) => DorcsView.LoadGif(p_name);

    public void DorcsDrawGif(ICockpitSurface p_hud, Pane p_display) => DorcsView.DrawGif(p_hud, p_display);
    public void DorcsReleaseGif() => DorcsView.Release();

    public void RunStarCommand(int p_command, int p_slot) => SquadRadio.RunStarCommand(p_command, p_slot);

    // The seat's enhanced vision.
    public void ApplyEnhancedVision(bool p_on) => EnhancedView.Apply(p_on);
    public void ResetEnhancedVision() => EnhancedView.Reset();
}
