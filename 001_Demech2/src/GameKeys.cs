/*
 * GameKeys resolves legacy command and channel names to ids through the map-name tables, resolves
 * ids to key codes through the command rows, and turns a game key code into game actions.
 * InputMap's update calls RunGameKey once for each bound input on its press edge. RunGameKey first
 * drops the key if a movie blocks it, the mission has ended, the console is blocking, or the game
 * is paused and the key is not a menu key. It then either acts directly (host cockpit commands,
 * view modes, menus, settings) or raises a named local steering value or InputMap channel. A
 * throttle key is applied through InputMap only after the switch. The reverse flag has no field of
 * its own; it is read and written through the host's local steering.
 */
using System;
using UnityEngine;

namespace Demech2
{
    /// <summary>Game key codes, command names and the game key dispatch.</summary>
    public static class GameKeys
    {
        // Extra game key codes RunGameKey handles.
        public const int MfdCycleA = 200, MfdCycleB = 201, MfdCycleC = 202, MfdCycleD = 203, MfdCycleE = 204,
            MfdCycleF = 205, MfdsReset = 206, SaveHud = 207, ToggleCompass = 208, ToggleWeapons = 209,
            AddWeaponToGroup4 = 210, AddWeaponToGroup5 = 211, FireAllWeapons = 212, FireCycleWeaponGroup = 213, ToggleAms = 214,
            StarmateSetAll = 215, StarmateSetPt2 = 216, StarmateSetPt3 = 217, FireWeaponGroup4 = 218, FireWeaponGroup5 = 219;

        /// <summary>The command rows: id and game key code.</summary>
        private static CommandRow[] Commands => SimTables.CommandKeys;

        /// <summary>
        /// The legacy map-name file has separate tables: ChannelOfMapName searches its channels and
        /// ActionOf searches its command keys.
        /// </summary>
        private static MapNameFile MapNames => SimTables.LegacyMapNames;

        /// <summary>Maps a legacy name to its channel id.</summary>
        public static string ChannelOfMapName(string p_mapName)
            => IdOfMapName(MapNames.channels, p_mapName);

        /// <summary>The id a name maps to in a table, or null.</summary>
        private static string IdOfMapName(MapNameRow[] p_rows, string p_mapName)
        {
            // This is a linear scan with an ordinal, case-insensitive match, so the first matching
            // row wins when names repeat. A null name matches only a row whose name is also null.
            foreach (MapNameRow row in p_rows)
            {
                if (string.Equals(row.mapName, p_mapName, StringComparison.OrdinalIgnoreCase))
                {
                    return row.id;
                }
            }
            // No row matched. ActionOf turns this null into -1 without scanning the command rows.
            return null;
        }

        /// <summary>The raw key code the tables assign an action; -1 if unknown.</summary>
        public static int NumberOf(string p_id)
        {
            // Unlike the name lookup, ids are compared exactly and case-sensitively. The first row
            // with the id wins.
            foreach (CommandRow row in Commands)
            {
                if (row.id == p_id)
                {
                    return row.number;
                }
            }
            // An id with no command row gives -1, the same value ActionOf returns for an unknown
            // name.
            return -1;
        }

        /// <summary>The reverse flag, kept in the local steering input.</summary>
        public static bool Reverse
        {
            // Any nonzero steering value reads as true. The setter always stores exactly 1 or 0,
            // so toggling through this property stays consistent.
            get => Host.Input.LocalSteering("reverse") != 0;
            set => Host.Input.SetLocalSteering("reverse", value ? 1 : 0);
        }

        /// <summary>
        /// InputMap.Load calls this after the host loads the bindings and before it marks the map
        /// loaded.
        /// </summary>
        public static void Load()
        {
        }

        /// <summary>The action a legacy command name means; -1 if unknown.</summary>
        public static int ActionOf(string p_name)
        {
            // The lookup takes two steps: legacy name to id in the command-key table, then id to
            // key code in the command rows. Either step can fail and give -1.
            string id = IdOfMapName(MapNames.commandKeys, p_name);
            return id == null ? -1 : NumberOf(id);
        }

        /// <summary>
        /// Writes 1 to the named steering value; many keys below only raise such a value instead of
        /// acting directly.
        /// </summary>
        private static void Steer(string p_name) => Host.Input.SetLocalSteering(p_name, 1);

        /// <summary>Debug controls: watch a target, or cycle the tracked
        /// player forwards or backwards.</summary>
        private static void RunDebugKey(int p_action)
        {
            // Only codes 10, 12 and 13 do anything; any other code reaching the debug keys is
            // ignored.
            switch (p_action)
            {
                case 10:
                    Eyepoint.SetViewMode(ViewMode.FreeWatchingTarget);
                    break;
                case 12:
                    Eyepoint.CycleTrackedPlayer(true, false);
                    break;
                case 13:
                    Eyepoint.CycleTrackedPlayer(false, false);
                    break;
            }
        }

        /// <summary>Runs a game key action.</summary>
        public static void RunGameKey(int action)
        {
            // The order of the gates matters: a movie block wins even after the mission ends, so
            // the quit key does nothing while a movie holds it.
            if (Host.Input.MovieBlocksKey(action))
            {
                return;
            }
            if (Host.Input.MissionEnded)
            {
                // Once the mission has ended, only 89 and 79 act. Code 79 cycles the watched
                // player while spectating; otherwise it requests a respawn only if one is offered.
                // Every other code is dropped.
                if (action == 89)
                {
                    Host.Input.QuitMission();
                    return;
                }
                if (action == 79 && Eyepoint.g_spectating)
                {
                    Eyepoint.CycleTrackedPlayer(true, false);
                    return;
                }
                // Regenerate
                if (action == 79 && Host.Input.RegenerateOffered)
                {
                    Host.Input.RequestRespawn();
                }
                return;
            }
            if (Host.Input.ConsoleBlocking)
            {
                return;
            }
            // Only the menu keys stay live while paused.
            if (SimMenus.Paused && action != 51 && action != 52
                && (action < 66 || action > 68))
            {
                // While paused, only 51, 52 and 66 to 68 get past this point. For example, 67
                // (quit menu) passes, but 26 (a throttle step) stops here.
                return;
            }
            // Actions 26..35 set the throttle in ten steps.
            int throttle = -1;

            // The throttle stays -1 unless the default branch sets it. It is applied after the
            // switch so every case can simply break.
            switch (action)
            {
                // Each centre channel is set through InputMap. An axis whose centre key is that
                // channel returns to its rest at the start of the next update, before the non-axis
                // channels are zeroed, so this acts as a one-shot press.
                case 1:
                    InputMap.Set("torso.pitch.center", 1);
                    InputMap.Set("torso.yaw.center", 1);
                    InputMap.Set("head.pitch.center", 1);
                    InputMap.Set("head.yaw.center", 1);
                    InputMap.Set("cam.pitch.center", 1);
                    InputMap.Set("cam.yaw.center", 1);
                    break;

                case 17:
                    Host.Cockpit.IssuePilotCommand(PilotCommand.FeetToTorso, 0);
                    break;

                case 63:
                    // The toggle reads and writes the steering value through the property, so it
                    // flips whatever state other code left there.
                    Reverse = !Reverse;
                    break;

                case 61:
                case 62:
                    // Power up when off, down otherwise unless already
                    // powering down.
                    ICockpitMech control = Cockpit.Current?.Mech;
                    // Without a current cockpit mech both codes do nothing. A mech that is off
                    // powers up, and one already powering down ignores the key; 61 and 62 behave
                    // the same.
                    if (control != null)
                    {
                        if (control.PowerState == MechPowerState.Off)
                        {
                            Host.Cockpit.IssuePilotCommand(PilotCommand.PowerUp, 0);
                        }
                        else if (control.PowerState != MechPowerState.Powerdown)
                        {
                            Host.Cockpit.IssuePilotCommand(PilotCommand.PowerDown, 0);
                        }
                    }
                    break;

                case 64:
                    // Only sets the flag; nothing in this switch clears it.
                    Cockpit.OverrideShutdown = true;
                    break;

                // This requests the in-flight menu rather than toggling it, so a repeated press
                // does not close it.
                case 51:
                    // Bring up the pause menu
                    SimMenus.RequestMenu(MenuId.InFlight);
                    break;

                case 52:
                    SimMenus.ToggleMenu(MenuId.Map);
                    break;

                // Codes 66 to 68 hide the objectives before toggling their menu, and they stay
                // live while paused.
                case 66:
                    if (Cockpit.Current != null)
                    {
                        Cockpit.Current.ShowObjectives = false;
                    }
                    SimMenus.ToggleMenu(MenuId.Skill);
                    break;

                case 67:
                    if (Cockpit.Current != null)
                    {
                        Cockpit.Current.ShowObjectives = false;
                    }
                    SimMenus.ToggleMenu(MenuId.Quit);
                    break;

                case 68:
                    if (Cockpit.Current != null)
                    {
                        Cockpit.Current.ShowObjectives = false;
                    }
                    SimMenus.ToggleMenu(MenuId.Options);
                    break;

                // These codes only hide the objectives, when a cockpit exists.
                case 69:
                case 70:
                case 71:
                case 72:
                case 73:
                    if (Cockpit.Current != null)
                    {
                        Cockpit.Current.ShowObjectives = false;
                    }
                    break;

                case 84:
                    // Cycle through mission objectives
                    Steer("next_objective");
                    break;

                case 74:
                    Steer("mech.autopilot");
                    break;

                case 166:
                    // Infrared is toggled by negating its current setting.
                    SystemSettings.SetInfrared(!SystemSettings.InfraredOn);
                    break;

                case 167:
                    // Enhanced vision turns on only when wireframe is not already 1 and the local
                    // player has flag bit 8192. In every other case, including when it is already
                    // on or there is no local player, the key turns it off.
                    Player localPlayer = SimMain.PlayerOf(SimMain.g_localPlayerId);
                    if (SystemSettings.Wireframe != 1 && localPlayer != null
                        && (localPlayer.m_flags & 8192) != 0)
                    {
                        SystemSettings.SetWireframe(1);
                        MissionSpeech.PlayCockpitSound(ZebraSound.EnhancedVisionActivated, 1);
                    }
                    else
                    {
                        SystemSettings.SetEnhancedVision(false);
                    }
                    break;

                case 85:
                    // Start auto heading
                    Cockpit.PunchInAutoHeadingRequested = true;
                    break;

                case 86:
                    Host.Cockpit.IssuePilotCommand(PilotCommand.ToggleMasc, 0);
                    break;

                case 89:
                    // Exit the simulation.
                    Host.Input.QuitMission();
                    break;

                // Nothing happens unless the local player exists and has flag bit 2 clear.
                case 9:
                    // Switch between the own cockpit and watching a target.
                    Player spectator = SimMain.PlayerOf(SimMain.g_localPlayerId);
                    if (spectator != null && (spectator.m_flags & 2) == 0)
                    {
                        if (Eyepoint.GetViewMode() != ViewMode.InsideOwnCockpit
                            || Cockpit.IsSatelliteView)
                        {
                            // Back into the cockpit, leaving the satellite
                            // view first.
                            Cockpit.Current?.LeaveSatelliteView();
                            Eyepoint.SetViewMode(ViewMode.InsideOwnCockpit);
                            InputMap.Set("head.pitch.center", 1);
                            InputMap.Set("head.yaw.center", 1);
                            InputMap.Set("cam.zoom.center", 1);
                        }
                        else
                        {
                            // This branch is reached only from inside the own cockpit with the
                            // satellite view off, so the key toggles between the two views.
                            Eyepoint.SetViewMode(ViewMode.FixedWatchingTarget);
                            // Watching starts at the local player's own mech.
                            Eyepoint.CycleTrackedPlayer(false, true);
                        }
                    }
                    break;

                case 14:
                    // Watch the last shot
                    if (Shots.TrackLastShot())
                    {
                        // The view changes only when a last shot could be tracked; otherwise the
                        // current view stays.
                        Eyepoint.SetViewMode(ViewMode.WatchingLastMissile);
                    }
                    break;

                case 23:
                    // Recenters zoom
                    InputMap.Set("cam.zoom.center", 1);
                    break;

                case 76:
                    Steer("lock.next");
                    break;

                case 77:
                    Steer("lock.prev");
                    break;

                case 78:
                    Steer("lock.clear");
                    break;

                case 81:
                    Steer("lock.friend");
                    break;

                case 82:
                    Steer("lock.reticle");
                    break;

                case 83:
                    Steer("lock.lastshot");
                    break;

                case 80:
                    Steer("lock.nearest");
                    break;

                case 18:
                    Steer("lock.inspect");
                    break;

                case 59:
                    Host.Cockpit.IssuePilotCommand(PilotCommand.Eject, 0);
                    break;

                case 20:
                    Host.Cockpit.IssuePilotCommand(PilotCommand.Jettison, 0);
                    break;

                case 60:
                    // Auto-eject toggle, for mechs only.
                    Player autoEjectee = SimMain.PlayerOf(SimMain.g_localPlayerId);
                    if (autoEjectee != null && (autoEjectee.m_flags & 8192) != 0)
                    {
                        // The new state is the opposite of the current global flag, and the
                        // message text follows that computed value.
                        bool on = !SimMain.g_autoEject;
                        Host.Cockpit.SetAutoEject(on);
                        TimedOverlays.ShowInGameMessage(on ? "Automatic ejection ON" : "Automatic ejection OFF", 1, 0x016a, 50);
                    }
                    break;

                case 36:
                    Steer("thing.next");
                    break;

                case 37:
                    Steer("thing.prev");
                    break;

                case 38:
                    Steer("thing.clear");
                    break;

                case 39:
                    // This is a direct host call, not a steering value.
                    Host.Input.DropTargets();
                    break;

                case 75:
                    Steer("arms.chain.toggle");
                    break;

                case 43:
                    Steer("piece.next");
                    break;

                case 44:
                    Steer("piece.prev");
                    break;

                case 45:
                    Steer("piece.clear");
                    break;

                case 40:
                    Steer("nav.next");
                    break;

                case 41:
                    Steer("nav.prev");
                    break;

                case 42:
                    Steer("nav.clear");
                    break;

                case 87:
                    Steer("mech.selfdestruct");
                    break;

                case 151:
                case 152:
                case 153:
                    // Codes 151 to 153 map to weapon group arguments 0 to 2.
                    Host.Cockpit.IssuePilotCommand(PilotCommand.SetWeaponGroup, action - 151);
                    break;

                case 154:
                    Steer("arms.group.next");
                    break;

                case 155:
                    Steer("arms.fire.group");
                    break;

                case 156:
                    Steer("arms.fire.group1");
                    break;

                case 157:
                    Steer("arms.fire.group2");
                    break;

                case 158:
                    Steer("arms.fire.group3");
                    break;

                case AddWeaponToGroup4:
                case AddWeaponToGroup5:
                    Host.Cockpit.IssuePilotCommand(
                        PilotCommand.SetWeaponGroup, action - AddWeaponToGroup4 + 3);
                    break;

                case FireWeaponGroup4:
                    Steer("arms.fire.group4");
                    break;

                case FireWeaponGroup5:
                    Steer("arms.fire.group5");
                    break;

                case FireAllWeapons:
                    Steer("arms.fire.all");
                    break;

                case FireCycleWeaponGroup:
                    // When the weapons allow it, both the fire-group and next-group values are
                    // raised in the same call; otherwise the key does nothing.
                    if (Host.Weapons.FireCyclesGroup)
                    {
                        Steer("arms.fire.group");
                        Steer("arms.group.next");
                    }
                    break;

                case ToggleAms:
                    if (Host.Weapons.TogglesAms)
                    {
                        Host.Cockpit.IssuePilotCommand(PilotCommand.ToggleAms, 0);
                    }
                    break;

                case 146:
                    // The key works only when the host enables time compression. The message is
                    // picked from the new state after the flip.
                    if (Host.Input.TimeCompressionKey)
                    {
                        Host.Input.TimeCompression = !Host.Input.TimeCompression;
                        if (Host.Input.TimeCompression)
                        {
                            TimedOverlays.ShowInGameMessage("Time compression enabled", 1, 0x0b50, 50);
                        }
                        else
                        {
                            TimedOverlays.ShowInGameMessage("Time compression disabled", 1, 0x016a, 50);
                        }
                    }
                    break;

                case StarmateSetAll:
                case StarmateSetPt2:
                case StarmateSetPt3:
                    // Codes 215, 216 and 217 pass 0, 1 and 2 to the roll call.
                    Host.Input.SquadRollCall(action - StarmateSetAll);
                    break;

                default:
                    // Codes 26 to 35 become throttle steps 0 to 9. Any other unmatched code goes
                    // to the current cockpit's own handler. Only when there is no cockpit, or the
                    // cockpit returns false, does it fall to the debug keys, and then only while
                    // the timer is stopped.
                    if (action >= 26 && action <= 35)
                    {
                        throttle = action - 26;
                    }
                    else if (Cockpit.Current == null || !Cockpit.Current.RunGameKey(action))
                    {
                        // Debug controls, when the timer is stopped.
                        if (Host.Input.TimerStopped)
                        {
                            RunDebugKey(action);
                        }
                    }
                    break;
            }

            // Pop the throttle setting.
            if (throttle != -1)
            {
                // The step is scaled by 113. For example, action 31 gives step 5 and a value of
                // 565, and action 35 gives 1017. The hold channel is raised with it.
                InputMap.Set("drive.throttle", throttle * 113);
                InputMap.Set("drive.throttle.hold", 1);
            }
        }
    }
}
