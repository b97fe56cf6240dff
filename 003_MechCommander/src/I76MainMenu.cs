/*
 * Runs the shell's main menu: sprite buttons drawn over background 26. Pointing at a button shows
 * its hover frame and its help strip. A click either opens a further row of buttons or leaves the
 * screen with a message. The constructor builds every Hotspot through Add, so each one is recorded
 * in all, and Open then loads the background and makes the top row live. The state is split
 * between the open bit mask, which says which rows are showing, and the active list, which is all
 * that Frame hit-tests, so the two must change together. Leave destroys every hotspot image and
 * unregisters the menu before it posts its message pair.
 */
using System.Collections.Generic;
using UnityEngine;
using I76TutorialPopup = NitroTutorialPopup;

public sealed class I76MainMenu : IShellScreen
{
    /// <summary>
    /// Bits of open, one per row of buttons that can be showing; Redraw and CloseRows test them to
    /// redraw or take down that row.
    /// </summary>
    private const uint HostOpen = 0x01000000;
    private const uint JoinOpen = 0x02000000;
    private const uint TripOpen = 0x10000000;
    private const uint MeleeOpen = 0x20000000;
    private const uint MultiOpen = 0x40000000;
    private const uint AutoOpen = 0x80000000;

    private readonly ShellMain shell;
    /// <summary>
    /// The sprite sheet read from database item 62; Sprite decodes frames from it on demand.
    /// </summary>
    private readonly byte[] sprites;
    /// <summary>
    /// Null when database item 81 is absent, so every use of it goes through the ?. operator.
    /// </summary>
    private readonly ShellSample click;
    private uint open;
    /// <summary>
    /// Static, so it outlives the menu; NetLeave sets it from host just before leaving, and the
    /// new-trip and training buttons set it to -1.
    /// </summary>
    public static int NetMode;
    /// <summary>
    /// Decoded sprites keyed by frame number, including null for frames that fail IsValid, so a bad
    /// frame is tried only once.
    /// </summary>
    private readonly Dictionary<int, VfxImage> frames = new Dictionary<int, VfxImage>();
    /// <summary>
    /// The hotspot now drawn in its hover frame, or null; Frame uses it to put the old one back to
    /// normal when the pointer moves on.
    /// </summary>
    private Hotspot hovered;
    /// <summary>
    /// Whether host or join was clicked last; it chooses which of NetLeave's two values goes into
    /// NetMode.
    /// </summary>
    private bool host;
    /// <summary>
    /// Non-null while the tutorial popup is up, and Frame then passes the mouse to the popup
    /// instead of the buttons.
    /// </summary>
    private I76TutorialPopup popup;

    private I76MainMenu(ShellMain shell)
    {
        this.shell = shell;
        sprites = shell.Database.GetItem(62);
        byte[] menuClick = shell.Database.GetItem(81);
        if (menuClick != null)
            click = new ShellSample(shell.gameObject, menuClick, "I76 click", SoundMods.Item(shell.Database, 81));

        // Help strips are built first so each button below can be handed its strip. They are in
        // all, so Leave clears them, but nothing passes them to Activate, so they can't be
        // clicked.
        Hotspot tripHelp = Help(34);
        Hotspot newTripHelp = Help(35);
        Hotspot loadHelp = Help(36);
        Hotspot meleeHelp = Help(37);
        Hotspot autoHelp = Help(38);
        Hotspot instantHelp = Help(39);
        Hotspot scenarioHelp = Help(40);
        Hotspot multiHelp = Help(41);
        Hotspot optionsHelp = Help(42);
        Hotspot exitHelp = Help(43);
        Hotspot trainingHelp = Help(44);
        // Arguments are id (the Click case), x, y, width, height and normal frame. For example,
        // trip is 100x50 at (167,286) and shows frame 25, or frame 24 while hovered.
        trip = Add(13, 167, 286, 100, 50, 25, tripHelp);
        melee = Add(2, 387, 286, 120, 50, 5, meleeHelp);
        options = Add(0, 1, 17, 140, 45, 1, optionsHelp);
        exit = Add(17, 566, 17, 54, 45, 31, exitHelp);
        newTrip = Add(11, 150, 340, 70, 22, 23, newTripHelp);
        training = Add(12, 74, 340, 83, 22, 33, trainingHelp);
        load = Add(10, 216, 340, 120, 22, 21, loadHelp);
        multi = Add(15, 345, 340, 100, 22, 29, multiHelp);
        auto = Add(1, 445, 340, 90, 22, 3, autoHelp);
        // Buttons with no help strip pass null, and Draw then skips the strip step for them.
        hostButton = Add(3, 343, 368, 48, 22, 7, null);
        join = Add(5, 393, 368, 48, 22, 11, null);
        scenario = Add(9, 399, 368, 76, 22, 19, scenarioHelp);
        instant = Add(4, 478, 368, 106, 22, 9, instantHelp);
        modem = Add(6, 248, 395, 64, 22, 13, null);
        ipx = Add(7, 324, 395, 39, 22, 15, null);
        internet = Add(14, 373, 395, 68, 22, 27, null);
        other = Add(16, 548, 395, 64, 22, 46, null);
        nullModem = Add(8, 452, 395, 90, 22, 17, null);
    }

    // The menu's buttons. Each is built in the constructor with the help strip
    // it lights while the pointer is over it, if it has one.
    private readonly Hotspot trip;
    private readonly Hotspot melee;
    private readonly Hotspot options;
    private readonly Hotspot exit;
    private readonly Hotspot newTrip;
    private readonly Hotspot training;
    private readonly Hotspot load;
    private readonly Hotspot multi;
    private readonly Hotspot auto;
    private readonly Hotspot hostButton;
    private readonly Hotspot join;
    private readonly Hotspot scenario;
    private readonly Hotspot instant;
    private readonly Hotspot modem;
    private readonly Hotspot ipx;
    private readonly Hotspot internet;
    private readonly Hotspot other;
    private readonly Hotspot nullModem;
    // The top row is live from the start, the rest only after their parent's button.
    private readonly List<Hotspot> active = new List<Hotspot>();
    /// <summary>
    /// Every hotspot ever built, help strips included, so Leave can destroy every image whichever
    /// rows are open.
    /// </summary>
    private readonly List<Hotspot> all = new List<Hotspot>();

    // A help strip: a 400x21 box along the bottom of the screen showing the
    // given sprite frame.
    private Hotspot Help(int frame)
    {
        // Id -1 matches no case in Click.
        return Add(-1, 130, 460, 400, 21, frame, null);
    }

    private Hotspot Add(int id, int x, int y, int width, int height, int frame, Hotspot help)
    {
        Hotspot hotspot = new Hotspot(id, x, y, width, height, frame, help);
        all.Add(hotspot);
        return hotspot;
    }

    public static I76MainMenu Open(ShellMain shell)
    {
        // The constructor only builds hotspots; Layout draws them once the background has been
        // loaded.
        I76MainMenu menu = new I76MainMenu(shell);
        shell.View.LoadBackground(shell.Database, 26);
        menu.Layout();
        return menu;
    }

    private void Layout()
    {
        hovered = null;
        // Only the top row is live at first; the other rows become hit-testable when their parent
        // button is clicked.
        Activate(trip, melee, options, exit);
        Redraw();
    }

    /// <summary>
    /// Public so I76Options.RedrawScreen can repaint the menu after a pop-up closes over it.
    /// </summary>
    public void Redraw()
    {
        Draw(trip, melee, options, exit);
        // Parent buttons of open rows are redrawn here; the rows' own buttons are in active and
        // are drawn by the loop at the end.
        if ((open & HostOpen) != 0) Draw(hostButton);
        if ((open & JoinOpen) != 0) Draw(join);
        if ((open & AutoOpen) != 0) Draw(auto);
        if ((open & MultiOpen) != 0) Draw(multi);
        // Reopening the single-player row after a level puts the top row back.
        if ((open & TripOpen) != 0)
        {
            open &= ~TripOpen;
            trip.Frame = 25;
            trip.Selected = false;
            Draw(trip);
            Deactivate(newTrip, load, training);
            Erase(newTrip, load);
            Erase(training);
            ResetTop();
        }
        // Every live hotspot is drawn last, so after the trip branch above only the top row is
        // repainted.
        foreach (Hotspot hotspot in active.ToArray())
            Draw(hotspot);
    }

    public void Frame(float deltaTime)
    {
        ShellMouse mouse = shell.Mouse;
        if (popup != null)
        {
            // The menu itself ignores clicks for as long as the popup is up.
            if (popup.Frame(mouse))
                popup = null;
            return;
        }

        // The hit-test follows active's order, and the first hotspot containing the pointer wins.
        Hotspot over = null;
        foreach (Hotspot hotspot in active)
            if (hotspot.Contains(mouse.X, mouse.Y))
            {
                over = hotspot;
                break;
            }

        // No hotspot, or still the same one: the old hover is undone only if the pointer has left
        // it, and a selected button keeps its frame.
        if (over == null || over == hovered)
        {
            if (hovered != null && !hovered.Selected && over != hovered)
            {
                hovered.Frame = hovered.Normal;
                Draw(hovered);
                hovered = null;
            }
        }
        else
        {
            // The pointer moved from one hotspot to another, so the old one goes back to normal
            // before the new one is lit.
            if (hovered != null && !hovered.Selected)
            {
                hovered.Frame = hovered.Normal;
                Draw(hovered);
            }
            // A selected button is neither lit nor recorded as hovered, so leaving it later won't
            // reset its frame.
            if (!over.Selected)
            {
                over.Frame = over.Hover;
                Draw(over);
                hovered = over;
            }
        }

        // Hover is tracked on every frame, but clicks are handled only on a frame where the left
        // button was pressed.
        if (!mouse.LeftPressed)
            return;
        if (over == null)
        {
            // A click off the rows closes whichever row is open.
            CloseRows();
            return;
        }
        Click(over);
    }

    /// <summary>
    /// For each open bit, the row's parent button is redrawn unselected and the row's buttons leave
    /// active and the screen.
    /// </summary>
    private void CloseRows()
    {
        if ((open & HostOpen) != 0)
        {
            open &= ~HostOpen;
            hostButton.Frame = 29;
            hostButton.Selected = false;
            Draw(hostButton);
            Deactivate(modem, ipx, internet, other, nullModem);
            Erase(modem, ipx, internet, other, nullModem);
        }
        if ((open & JoinOpen) != 0)
        {
            open &= ~HostOpen;
            join.Frame = 29;
            join.Selected = false;
            Draw(join);
            Deactivate(modem, ipx, internet, other, nullModem);
            Erase(modem, ipx, internet, other, nullModem);
        }
        if ((open & AutoOpen) != 0)
        {
            open &= ~AutoOpen;
            auto.Frame = 3;
            auto.Selected = false;
            Draw(auto);
            Deactivate(scenario, instant);
            Erase(scenario, instant);
        }
        if ((open & MultiOpen) != 0)
        {
            open &= ~MultiOpen;
            multi.Frame = 29;
            multi.Selected = false;
            Draw(multi);
            Deactivate(hostButton, join);
            Erase(hostButton, join);
        }
        // Closing the trip or melee row also calls ResetTop, so the top row becomes the only live
        // row again.
        if ((open & TripOpen) != 0)
        {
            open &= ~TripOpen;
            trip.Frame = 25;
            trip.Selected = false;
            Draw(trip);
            Deactivate(newTrip, load, training);
            Erase(newTrip, load, training);
            ResetTop();
        }
        if ((open & MeleeOpen) != 0)
        {
            open &= ~MeleeOpen;
            melee.Frame = 5;
            melee.Selected = false;
            Draw(melee);
            Deactivate(multi, auto);
            Erase(multi, auto);
            ResetTop();
        }
    }

    /// <summary>
    /// Every click plays the sound first, then dispatches on the id the hotspot was given in the
    /// constructor.
    /// </summary>
    private void Click(Hotspot hotspot)
    {
        click?.Start();
        switch (hotspot.Id)
        {
            case 0:
                I76Options.Go(shell, I76Options.OptionsMenu);
                break;
            case 1:
                // The replaced buttons leave active. After opening auto, for example, auto and
                // multi stop responding while scenario and instant are live.
                Open(AutoOpen, auto, new[] { auto, multi }, new[] { scenario, instant });
                break;
            case 2:
                // Melee swaps the whole top row out of active for the multi and auto buttons.
                Open(MeleeOpen, melee, new[] { trip, melee, options, exit }, new[] { multi, auto });
                break;
            case 3:
                host = true;
                Open(HostOpen, hostButton, new[] { hostButton, join }, new[] { modem, ipx, internet, nullModem, other });
                break;
            case 4:
                Leave(49185);
                break;
            case 5:
                host = false;
                open |= HostOpen;
                join.Selected = true;
                Deactivate(hostButton, join);
                Activate(modem, ipx, internet, nullModem, other);
                Draw(modem, ipx, internet, nullModem, other);
                break;
            case 6:
                // Each connection button passes its own pair of values. With host chosen, modem
                // gives NetMode 2; after join, it gives 6.
                NetLeave(2, 6);
                break;
            case 7:
                NetLeave(3, 7);
                break;
            case 8:
                NetLeave(5, 9);
                break;
            case 9:
                Leave(49188);
                break;
            case 10:
                // Loading a bookmark drops the single-player row and puts the top row back.
                open &= ~TripOpen;
                trip.Frame = 25;
                trip.Selected = false;
                Draw(trip);
                Deactivate(newTrip, load, training);
                Erase(newTrip, load, training);
                ResetTop();
                I76Options.CreditsEndOfTrip = true;
                I76Options.Go(shell, I76Options.LoadBookmark);
                break;
            case 11:
                NetMode = -1;
                Leave(49186);
                break;
            case 12:
                NetMode = -1;
                Leave(49168);
                break;
            case 13:
                Open(TripOpen, trip, new[] { trip, melee, options, exit }, new[] { newTrip, load, training });
                break;
            case 14:
                NetLeave(4, 8);
                break;
            case 15:
                Open(MultiOpen, multi, new[] { multi, auto }, new[] { hostButton, join });
                break;
            case 16:
                // The tutorial popup doesn't go anywhere itself; Frame skips its
                // dispatch while the popup is up.
                popup = new I76TutorialPopup(shell, 25, 117, 55, 48, 19, null);
                break;
            case 17:
                Leave(49154);
                break;
        }
    }

    /// <summary>
    /// Marks the row open, selects its parent button, swaps the replaced buttons out of active for
    /// the row and draws the row; the parent button itself isn't redrawn here.
    /// </summary>
    private void Open(uint bit, Hotspot button, Hotspot[] replaced, params Hotspot[] row)
    {
        open |= bit;
        button.Selected = true;
        Deactivate(replaced);
        Activate(row);
        Draw(row);
    }

    private void NetLeave(int hosting, int joining)
    {
        NetMode = host ? hosting : joining;
        Leave(49190);
    }

    // Put the top row back as the only live row, with nothing selected.
    private void ResetTop()
    {
        // Clears selection on every button that parents a row, and forgets hovered so that no
        // stale hover is reset later.
        foreach (Hotspot hotspot in new[] { trip, melee, multi, auto, hostButton, join })
            hotspot.Selected = false;
        hovered = null;
        // Clear rather than Deactivate, so any row buttons still in active are dropped as well.
        active.Clear();
        Activate(trip, melee, options, exit);
    }

    private void Activate(params Hotspot[] hotspots) => active.AddRange(hotspots);

    private void Deactivate(params Hotspot[] hotspots)
    {
        foreach (Hotspot hotspot in hotspots)
            active.Remove(hotspot);
    }

    /// <summary>
    /// Each hotspot is redrawn in its current frame, replacing any image it already had.
    /// </summary>
    private void Draw(params Hotspot[] hotspots)
    {
        foreach (Hotspot hotspot in hotspots)
        {
            Show(hotspot, hotspot.Frame);
            if (hotspot.Help == null)
                continue;
            // A hotspot's help strip is shown only while the pointer is on it.
            if (hotspot.Frame == hotspot.Hover)
                Show(hotspot.Help, hotspot.Help.Frame);
            else
                Clear(hotspot.Help);
        }
    }

    // Put a button back to its normal frame, unselected, and take it and its
    // help strip off the screen.
    private void Erase(params Hotspot[] hotspots)
    {
        foreach (Hotspot hotspot in hotspots)
        {
            hotspot.Selected = false;
            hotspot.Frame = hotspot.Normal;
            Clear(hotspot);
            if (hotspot.Help != null)
                Clear(hotspot.Help);
        }
    }

    /// <summary>
    /// Clearing first keeps a hotspot from holding two images; if the frame won't decode, the
    /// hotspot is left with none.
    /// </summary>
    private void Show(Hotspot hotspot, int frame)
    {
        Clear(hotspot);
        VfxImage image = Sprite(frame);
        if (image != null)
            hotspot.Image = ShellImage.Add(shell.View.Glyphs, image, hotspot.X, hotspot.Y, "I76 hotspot " + hotspot.Id + " (" + frame.ToString("x") + ")");
    }

    /// <summary>
    /// Does nothing when no image is showing, so Leave can call it on every hotspot, drawn or not.
    /// </summary>
    private static void Clear(Hotspot hotspot)
    {
        if (hotspot.Image == null)
            return;
        Object.Destroy(hotspot.Image.gameObject);
        hotspot.Image = null;
    }

    private VfxImage Sprite(int frame)
    {
        if (frames.TryGetValue(frame, out VfxImage cached))
            return cached;
        // A frame that fails the check is cached as null, so it isn't decoded again.
        VfxImage image = VfxShape.IsValid(sprites, frame) ? VfxShape.Decode(sprites, frame, out _, out _) : null;
        frames[frame] = image;
        return image;
    }


    /// <summary>
    /// Any message from the shell ends the menu and becomes the first message Leave posts.
    /// </summary>
    public void Interrupt(ShellMessage message) => Leave((int)message);

    private void Leave(int message)
    {
        // The popup is closed first so it doesn't stay up once the menu is gone.
        popup?.Close();
        popup = null;
        foreach (Hotspot hotspot in all)
            Clear(hotspot);
        click?.Dispose();
        shell.Unregister(this);
        shell.PostMessage(I76Shell.Message(message), I76Shell.Message(49166));
    }

    private sealed class Hotspot
    {
        /// <summary>
        /// Id chooses the case in Click; -1 marks a help strip.
        /// </summary>
        public readonly int Id;
        public readonly int X;
        public readonly int Y;
        public readonly int Width;
        public readonly int Height;
        public readonly int Normal;
        public readonly int Hover;
        // The strip that says what a hotspot does, shown only while the pointer is over it.
        public readonly Hotspot Help;
        // The sprite in Shapes (62) to show: the normal or the hover frame,
        // whichever the hotspot is in just now.
        public int Frame;
        public bool Selected;
        public ShellImage Image;

        public Hotspot(int id, int x, int y, int width, int height, int frame, Hotspot help)
        {
            Id = id;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Normal = frame;
            Frame = frame;
            // The hover frame is the one just before the normal frame.
            Hover = frame - 1;
            Help = help;
        }

        /// <summary>
        /// Both bounds are strict. A 100-wide button at X=167 takes x from 168 to 265, because the
        /// test is 167 &lt; x &lt; 266.
        /// </summary>
        public bool Contains(int x, int y) => X < x && x < X + Width - 1 && Y < y && y < Y + Height - 1;
    }
}
