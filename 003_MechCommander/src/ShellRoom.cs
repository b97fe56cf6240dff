using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A room of the MechWarrior 2 and Ghost Bears' Legacy shell that no screen of the program draws
/// (the main menu, the clan hall, the ready room), or the Mercenaries' office, in its plainest
/// form: a column of buttons on the campaign's background, each posting the message the screen
/// beyond it expects.
/// </summary>
public sealed class ShellRoom : IShellScreen
{
    /// <summary>The campaigns' backgrounds (Wolf, Jade Falcon, the Ghost Bears): the ones their
    /// briefings show.</summary>
    static readonly int[] Backgrounds =
    {
        (int)ArchivedBackgrounds.WeNeedMasakasWhereverHeIs, (int)ArchivedBackgrounds.StraightSensorSweepMoveOut,
        (int)ArchivedBackgrounds.FinalBriefingOrderlyMovementWestward
    };
    /// <summary>The Mercenaries' office: the background the inventory shows there.</summary>
    const int MercsOffice = 31;
    const int ButtonLeft = 220, ButtonRight = 420, FirstTop = 150, Pitch = 36, ButtonHeight = 26;

    /// <summary>A button: where it leads, and the campaign it picks (-1 for none).</summary>
    readonly struct Door
    {
        public readonly string Label;
        public readonly ShellMessage To;
        public readonly int Campaign;
        public Door(string label, ShellMessage to, int campaign = -1) { Label = label; To = to; Campaign = campaign; }
    }

    readonly ShellMain shell;
    readonly ShellMessage own;
    readonly List<Door> doors = new List<Door>();
    ButtonMenu menu;
    bool done;

    ShellRoom(ShellMain shell, ShellMessage own)
    {
        this.shell = shell;
        this.own = own;
    }

    public static ShellRoom Open(ShellMain shell, ShellMessage room)
    {
        var screen = new ShellRoom(shell, room);
        bool gbl = MechWarriorGames.IsGhostBearsLegacy;
        int campaign = shell.SelectedCampaign;
        switch (room)
        {
            case ShellMessage.MainMenu:
                if (gbl) screen.doors.Add(new Door("GHOST BEAR", ShellMessage.ClanHall, 2));
                else
                {
                    screen.doors.Add(new Door("WOLF", ShellMessage.ClanHall, 0));
                    screen.doors.Add(new Door("JADE FALCON", ShellMessage.ClanHall, 1));
                }
                // The lobby is a screen of its own, no message's.
                screen.doors.Add(new Door("MULTIPLAYER", ShellMessage.None));
                screen.doors.Add(new Door("QUIT", ShellMessage.Quit));
                campaign = gbl ? 2 : 0;
                break;
            case ShellMessage.ClanHall:
                // Training and the archive are the Wolf's and the Jade Falcon's.
                if (campaign < 2)
                {
                    screen.doors.Add(new Door("TRAINING", ShellMessage.CadetTraining));
                    screen.doors.Add(new Door("ARCHIVE", ShellMessage.Archive));
                }
                screen.doors.Add(new Door("READY ROOM", ShellMessage.ReadyRoom));
                screen.doors.Add(new Door("MAIN MENU", ShellMessage.MainMenu));
                break;
            case ShellMessage.ReadyRoom:
                screen.doors.Add(new Door("BRIEFING", ShellMessage.Briefing));
                screen.doors.Add(new Door("CLAN HALL", ShellMessage.ClanHall));
                break;
            default:
                screen.doors.Add(new Door("CONTRACTS", MercsShell.Message(MercsShell.Contracts)));
                screen.doors.Add(new Door("ARMS DEALER", MercsShell.Message(MercsShell.ArmsDealer)));
                screen.doors.Add(new Door("INVENTORY", MercsShell.Message(MercsShell.Inventory)));
                screen.doors.Add(new Door("INSTANT ACTION", MercsShell.Message(MercsShell.InstantAction)));
                screen.doors.Add(new Door("NEWS", MercsShell.Message(MercsShell.News)));
                screen.doors.Add(new Door("QUIT", MercsShell.Message(MercsShell.Quit)));
                if (MercsContract.Taken(MercsGame.Current))
                    screen.doors.Add(new Door("LAUNCH", MercsShell.Message(MercsShell.Launch)));
                break;
        }
        shell.View.LoadBackground(shell.Database, MechWarriorGames.Current == MechWarriorGame.Mercs
            ? MercsOffice : Backgrounds[Mathf.Clamp(campaign, 0, Backgrounds.Length - 1)]);
        var buttons = new MenuButton[screen.doors.Count];
        for (int i = 0; i < buttons.Length; i++)
        {
            int top = FirstTop + i * Pitch;
            buttons[i] = new MenuButton(ButtonLeft, top, ButtonRight, top + ButtonHeight, ShellView.Width / 2, top + 6, "<~" + screen.doors[i].Label);
        }
        screen.menu = new ButtonMenu(shell.ButtonFont, buttons, buttons.Length);
        return screen;
    }

    public void Frame(float deltaTime)
    {
        var mouse = shell.Mouse;
        int hit = menu.HitTest(mouse.X, mouse.Y);
        if (hit < 0 || !mouse.LeftPressed) return;
        var door = doors[hit];
        if (door.Campaign >= 0) shell.SelectedCampaign = door.Campaign;
        // A clan chosen brings its pilot from the roster (GBL's pilots are its own).
        if (door.Campaign >= 0 && !MechWarriorGames.IsGhostBearsLegacy) PilotRoster.ChooseClan(door.Campaign);
        // The next mission is the pilot's: none when it isn't known, or the trek ended in "Retired".
        if (door.To == ShellMessage.Briefing) shell.Scenario = null;
        if (door.To == ShellMessage.Briefing && MechWarriorGames.IsGhostBearsLegacy)
        {
            var pilot = GblPilots.Current;
            if (pilot != null && pilot.Mission >= 0 && pilot.Mission < GblShell.Missions.Length)
                shell.Scenario = GblShell.Missions[pilot.Mission].Scenario;
        }
        else if (door.To == ShellMessage.Briefing)
        {
            var pilot = PilotRoster.CurrentPilot;
            var trek = PilotRoster.CampaignMissions[shell.SelectedCampaign];
            if (pilot != null && pilot.Mission >= 0 && pilot.Mission < trek.Length) shell.Scenario = trek[pilot.Mission].Scenario;
        }
        Leave(door.To);
        if (door.To == ShellMessage.None) shell.Register(NetLobbyScreen.Open(shell));
    }

    public void Interrupt(ShellMessage message) { Leave(message); }

    void Leave(ShellMessage message)
    {
        if (done) return;
        done = true;
        menu.Dispose();
        shell.Unregister(this);
        shell.PostMessage(message, own);
    }
}
