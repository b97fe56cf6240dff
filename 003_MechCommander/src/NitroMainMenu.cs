using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>NMENU: the main menu (`m.menu`), with expandable rows for scenarios, Roadwars melee
/// and network play.</summary>
public sealed class NitroMainMenu : IShellScreen
{
    /// <summary>
    /// Bit kept set while the host/join choice is made and the modem, IPX, internet, null modem and
    /// other row is shown; CloseRow clears it first.
    /// </summary>
    private const uint NetKindOpen = 1 << 24;

    /// <summary>
    /// Bit set while the character row replaces the top row; Redraw and a click outside every
    /// hotspot close that row.
    /// </summary>
    private const uint CharactersOpen = 1 << 28;

    /// <summary>
    /// Bit set while ROADWARS MELEE is open and the ROADWARS and QUICK FIRE SINGLE row is shown.
    /// </summary>
    private const uint MeleeOpen = 1 << 29;

    /// <summary>
    /// Bit set while ROADWARS is open and HOST and JOIN are shown; CloseRow clears it before
    /// MeleeOpen.
    /// </summary>
    private const uint MultiOpen = 1 << 30;

    /// <summary>-1 after LAUNCH TRAINING; the chosen network kind after HOST or JOIN.</summary>
    public static int NetMode;

    /// <summary>The practice mission, played solo in the training car.</summary>
    public const string TrainingMission = "b01.msn";

    /// <summary>
    /// Car file read from the archive for the training run; a missing archive passes a null car to
    /// the launch.
    /// </summary>
    private const string TrainingCar = "vppa01.vcf";

    /// <summary>The shell supplying the database, view, mouse and messages.</summary>
    private readonly ShellMain shell;

    /// <summary>The `m.menu` sprite data.</summary>
    private readonly byte[] sprites;

    /// <summary>The click sound; null when the audio item is absent.</summary>
    private readonly ShellSample click;

    /// <summary>Open-row bits: NetKindOpen, CharactersOpen, MeleeOpen and MultiOpen.</summary>
    private uint open;

    /// <summary>Hotspot currently drawn hot under the pointer.</summary>
    private Hotspot hovered;

    /// <summary>Whether HOST rather than JOIN was chosen; picks the net mode in NetLeave.</summary>
    private bool host;

    /// <summary>The tutorial note shown for OTHER; null while none is shown.</summary>
    private NitroTutorialPopup popup;

    /// <summary>2: SINGLE PLAYER SCENARIOS, frames 28/29 at (97,286).</summary>
    private readonly Hotspot scenarios;

    /// <summary>1: ROADWARS MELEE, frames 2/3 at (409,286).</summary>
    private readonly Hotspot melee;

    /// <summary>0: OPTIONS, frames 0/1 at (1,18).</summary>
    private readonly Hotspot options;

    /// <summary>18: EXIT, frames 20/21 at (566,16).</summary>
    private readonly Hotspot exit;

    /// <summary>Character row, frames 30/31 at (58,340).</summary>
    private readonly Hotspot taurus;

    /// <summary>Character row, frames 32/33 at (126,340).</summary>
    private readonly Hotspot jade;

    /// <summary>Character row, frames 34/35 at (176,340).</summary>
    private readonly Hotspot skeeter;

    /// <summary>Fourth character before all scenarios are done: frames 36/37 at (245,340).</summary>
    private readonly Hotspot locked;

    /// <summary>Fourth character after all scenarios are done: frames 38/39 at (245,340).</summary>
    private readonly Hotspot natty;

    /// <summary>LAUNCH TRAINING, frames 40/41 at (161,368). Launches `b01.msn` for a single
    /// practice run.</summary>
    private readonly Hotspot training;

    /// <summary>9: ROADWARS, frames 18/19 at (367,340). Opens the host/join row.</summary>
    private readonly Hotspot multi;

    /// <summary>12: QUICK FIRE SINGLE, frames 6/7 at (471,340).</summary>
    private readonly Hotspot instant;

    /// <summary>HOST, frames 4/5 at (365,368).</summary>
    private readonly Hotspot hostButton;

    /// <summary>JOIN, frames 8/9 at (415,368).</summary>
    private readonly Hotspot join;

    /// <summary>13: MODEM, frames 10/11 at (270,395).</summary>
    private readonly Hotspot modem;

    /// <summary>14: IPX, frames 12/13 at (345,395).</summary>
    private readonly Hotspot ipx;

    /// <summary>15: INTERNET, frames 16/17 at (396,395).</summary>
    private readonly Hotspot internet;

    /// <summary>16: NULL MODEM, frames 14/15 at (474,395).</summary>
    private readonly Hotspot nullModem;

    /// <summary>17: OTHER, frames 45/46 at (570,395).</summary>
    private readonly Hotspot other;

    /// <summary>Decoded sprite cache; index N and N+1 form each normal/hover button.</summary>
    private readonly Dictionary<int, VfxImage> frames = new();

    /// <summary>Hotspots currently tested against the pointer.</summary>
    private readonly List<Hotspot> active = new();

    /// <summary>Every hotspot, including help sprites; all are cleared on leave.</summary>
    private readonly List<Hotspot> all = new();

    /// <summary>
    /// Every Add call here also records the hotspot in all, so Leave can clear the images of help
    /// sprites that are never active.
    /// </summary>
    private NitroMainMenu(ShellMain shell)
    {
        this.shell = shell;
        sprites = shell.Database.GetItem(56);
        byte[] audio = shell.Database.GetItem(74);
        if (audio != null)
            click = new ShellSample(shell.gameObject, audio, "Nitro click", SoundMods.Item(shell.Database, 74));

        // Arguments are id, x, y, width, height and normal frame; the hover frame is always the
        // next one, so frame 28 pairs with 29.
        scenarios = Add(2, 097, 286, 204, 050, 028, Help(022));
        melee = Add(1, 409, 286, 120, 050, 002, Help(047));
        options = Add(0, 001, 018, 140, 045, 000, WideHelp(042));
        exit = Add(18, 566, 016, 054, 045, 020, WideHelp(043));
        taurus = Add(3, 058, 340, 060, 022, 030, Help(023));
        jade = Add(4, 126, 340, 044, 022, 032, Help(024));
        skeeter = Add(5, 176, 340, 061, 022, 034, Help(025));
        // The locked and playable fourth slots share one rectangle; only the one Fourth returns is
        // ever inserted or drawn.
        locked = Add(6, 245, 340, 091, 022, 036, Help(026));
        natty = Add(7, 245, 340, 091, 022, 038, Help(027));
        training = Add(8, 161, 368, 070, 022, 040, WideHelp(044));
        multi = Add(9, 367, 340, 100, 022, 018, Help(049));
        instant = Add(12, 471, 340, 106, 022, 006, Help(048));
        // HOST and JOIN onward have no help sprite, so Draw shows no help line under them.
        hostButton = Add(10, 365, 368, 048, 022, 004, null);
        join = Add(11, 415, 368, 048, 022, 008, null);
        modem = Add(13, 270, 395, 064, 022, 010, null);
        ipx = Add(14, 345, 395, 039, 022, 012, null);
        internet = Add(15, 396, 395, 068, 022, 016, null);
        nullModem = Add(16, 474, 395, 090, 022, 014, null);
        other = Add(17, 570, 395, 064, 022, 045, null);
    }

    /// <summary>Help text sprite shown under a hot button, at (185,452).</summary>
    private Hotspot Help(int frame) { return Add(-1, 185, 452, 275, 021, frame, null); }

    /// <summary>Wider help text sprite at (123,452).</summary>
    private Hotspot WideHelp(int frame) { return Add(-1, 123, 452, 400, 021, frame, null); }

    /// <summary>
    /// Help sprites use id -1, which matches no case in Click, and are never inserted into active.
    /// </summary>
    private Hotspot Add(int id, int x, int y, int width, int height, int frame, Hotspot help)
    {
        var hotspot = new Hotspot(id, x, y, width, height, frame, help);
        all.Add(hotspot);
        return hotspot;
    }

    /// <summary>The fourth character slot: the playable one once every scenario is done, otherwise
    /// the locked one.</summary>
    private Hotspot Fourth { get { return NitroScenario.AllDone ? natty : locked; } }

    /// <summary>Builds the menu, loads its background, shows the top row and parses the scenario
    /// list.</summary>
    public static NitroMainMenu Open(ShellMain shell)
    {
        var screen = new NitroMainMenu(shell);
        // The background is loaded before Layout so the top-row buttons draw over it.
        shell.View.LoadBackground(shell.Database, 22);
        screen.Layout();
        // Parsing follows Layout, so Fourth during the first draw depends only on state already
        // set; it is first read on a later click.
        NitroScenario.Parse();
        return screen;
    }

    /// <summary>Makes the top row clickable and draws it.</summary>
    private void Layout()
    {
        hovered = null;
        Insert(scenarios, melee, options, exit);
        Redraw();
    }

    /// <summary>Redraws the top row, the open rows and every active hotspot; an open character
    /// row is closed.</summary>
    public void Redraw()
    {
        Draw(scenarios, melee, options, exit);
        if ((open & NetKindOpen) != 0)
            Draw(hostButton, join);
        if ((open & MultiOpen) != 0)
            Draw(multi);
        if ((open & CharactersOpen) != 0)
            ResetTop();
        // A copy is drawn because Draw must not depend on the list staying unchanged during the
        // loop.
        foreach (var hotspot in active.ToArray())
            Draw(hotspot);
    }

    /// <summary>Tracks hover and handles clicks; a click outside every hotspot closes the
    /// innermost open row.</summary>
    public void Frame(float deltaTime)
    {
        var mouse = shell.Mouse;
        if (popup != null)
        {
            if (popup.Frame(mouse)) { popup = null; Redraw(); }
            return;
        }

        // The first active hotspot under the pointer wins; overlapping hotspots resolve by
        // insertion order.
        Hotspot target = null;
        foreach (var hotspot in active)
            if (hotspot.Contains(mouse.X, mouse.Y)) { target = hotspot; break; }

        // A selected hotspot keeps its hover frame when the pointer leaves, since SetNormal is
        // skipped for it.
        if (target == null || target == hovered)
        {
            if (hovered != null && !hovered.Selected && target != hovered)
            {
                SetNormal(hovered);
                Draw(hovered);
                hovered = null;
            }
        }
        else
        {
            if (hovered != null && !hovered.Selected)
            {
                SetNormal(hovered);
                Draw(hovered);
            }

            if (!target.Selected)
            {
                target.Hot = true;
                Draw(target);
                hovered = target;
            }
        }

        // Hover is updated before the click, so a click always hits the hotspot just drawn hot.
        if (!mouse.LeftPressed) return;
        if (target == null) CloseRow();
        else Click(target);
    }

    /// <summary>Closes the innermost open row.</summary>
    private void CloseRow()
    {
        // Rows close innermost first: network kind, then host/join, then melee, then characters,
        // one per click.
        if ((open & NetKindOpen) != 0)
        {
            open &= ~NetKindOpen;
            SetNormal(hostButton, join);
            Draw(hostButton, join);
            // The chosen button was removed from active when its row opened; inserting both
            // restores them as clickable.
            Insert(hostButton, join);
            Remove(modem, ipx, internet, other, nullModem);
            Erase(modem, ipx, internet, other, nullModem);
        }
        else if ((open & MultiOpen) != 0)
        {
            open &= ~MultiOpen;
            SetNormal(multi, instant);
            Draw(multi, instant);
            Insert(multi, instant);
            Erase(hostButton, join);
            Remove(hostButton, join);
        }
        else if ((open & MeleeOpen) != 0)
        {
            open &= ~MeleeOpen;
            SetNormal(melee, scenarios);
            Draw(melee, scenarios);
            Insert(melee, scenarios);
            Erase(multi, instant);
            Remove(multi, instant);
        }
        else if ((open & CharactersOpen) != 0)
        {
            ResetTop();
        }
    }

    private void Click(Hotspot hotspot)
    {
        click?.Start();
        switch (hotspot.Id)
        {
            case 0: NitroOptions.Go(shell, NitroOptions.OptionsMenu); break;
            case 2:
                open |= CharactersOpen;
                SetSelected(scenarios);
                Draw(scenarios);
                Remove(scenarios);
                Erase(melee);
                Remove(melee);
                // Fourth is read at click time, so finishing every scenario swaps the slot without
                // rebuilding the menu.
                Insert(taurus, jade, skeeter, Fourth, training);
                Draw(taurus, jade, skeeter, Fourth, training);
                break;
            case 1:
                open |= MeleeOpen;
                SetSelected(melee);
                Draw(melee);
                Remove(melee);
                Erase(scenarios);
                Remove(scenarios);
                Insert(multi, instant);
                Draw(multi, instant);
                break;
            case 3: Erase(jade, skeeter, Fourth, training); Character(0); break;
            case 4: Erase(taurus, skeeter, Fourth, training); Character(1); break;
            case 5: Erase(taurus, jade, Fourth, training); Character(2); break;
            // Case 6, the locked slot, does nothing; the playable slot also checks AllDone before
            // starting.
            case 7:
                Erase(taurus, jade, skeeter, training);
                if (NitroScenario.AllDone) Character(3);
                break;
            case 8:
                Erase(taurus, jade, skeeter, Fourth);
                // -1 marks a training run, which the score screen treats as non-zero and so
                // returns to network setup.
                NetMode = -1;
                SetupTrainingMission();
                Leave(49168);
                break;
            case 9:
                open |= MultiOpen;
                SetSelected(multi);
                Draw(multi);
                Remove(multi);
                Erase(instant);
                Remove(instant);
                Insert(hostButton, join);
                Draw(hostButton, join);
                break;
            case 12:
                NitroInstantMelee.BuildArenaList();
                Leave(49185);
                break;
            case 10: OpenNetKind(true, hostButton, join); break;
            case 11: OpenNetKind(false, join, hostButton); break;
            case 13:
                Erase(ipx, internet, other, nullModem);
                // The first number is the net mode when hosting, the second when joining; modem
                // gives 2 or 6.
                NetLeave(2, 6);
                break;
            case 14:
                Erase(modem, internet, other, nullModem);
                NetLeave(3, 7);
                break;
            case 15:
                Erase(modem, ipx, other, nullModem);
                NetLeave(4, 8);
                break;
            case 16:
                Erase(modem, ipx, internet, other);
                NetLeave(5, 9);
                break;
            case 17:
                Erase(modem, ipx, internet, nullModem);
                // While the popup is shown Frame only feeds it the mouse, and the menu is redrawn
                // when it closes.
                popup = new NitroTutorialPopup(shell, 24, 117, 055, 048, 019, null);
                break;
            case 18: NitroOptions.Go(shell, NitroOptions.Exit); break;
            case 6: break;
        }
    }

    private void Character(int character)
    {
        NitroScenario.Character = character;
        NitroScenario.Init();
        Leave(49188);
    }

    private void OpenNetKind(bool hosting, Hotspot button, Hotspot sibling)
    {
        open |= NetKindOpen;
        host = hosting;
        SetSelected(button);
        Draw(button);
        Remove(button);
        Erase(sibling);
        Remove(sibling);
        Insert(modem, ipx, internet, nullModem, other);
        Draw(modem, ipx, internet, nullModem, other);
    }

    private void NetLeave(int hosting, int joining)
    {
        // host keeps the last of HOST or JOIN clicked before the row opened.
        NetMode = host ? hosting : joining;
        NitroInstantMelee.ResetDefaults();
        Leave(49190);
    }

    /// <summary>Queues the training mission in the training car.</summary>
    private static void SetupTrainingMission()
    {
        var car = I76Catalog.Archive?.Read(TrainingCar);
        // The launch is deferred to the shell; the car bytes are read now and captured by the
        // closure.
        NitroShell.PendingLaunch = _ => I76WorldScene.Launch(0, TrainingMission, car, "vehscn.vcf", "", null, null);
    }

    /// <summary>Closes the character row and restores the top row.</summary>
    private void ResetTop()
    {
        open &= ~CharactersOpen;
        SetNormal(scenarios);
        Draw(scenarios);
        Insert(scenarios);
        SetNormal(melee);
        Draw(melee);
        Insert(melee);
        Erase(taurus, jade, skeeter, Fourth, training);
        Remove(taurus, jade, skeeter, Fourth, training);
    }

    /// <summary>Makes hotspots clickable, each once; drawing is separate.</summary>
    private void Insert(params Hotspot[] hotspots)
    {
        foreach (var hotspot in hotspots)
            if (!active.Contains(hotspot)) active.Add(hotspot);
    }

    private void Remove(params Hotspot[] hotspots)
    {
        foreach (var hotspot in hotspots) active.Remove(hotspot);
    }

    private static void SetNormal(params Hotspot[] hotspots)
    {
        // Hot and Selected are cleared together, so the normal frame is drawn next time.
        foreach (var hotspot in hotspots) hotspot.Hot = hotspot.Selected = false;
    }

    private static void SetSelected(Hotspot hotspot) { hotspot.Hot = hotspot.Selected = true; }

    private void Draw(params Hotspot[] hotspots)
    {
        foreach (var hotspot in hotspots)
        {
            var over = hotspot.Hot || hotspot.Selected;
            Show(hotspot, over ? hotspot.Hover : hotspot.Normal);
            if (hotspot.Help != null)
            {
                if (over) Show(hotspot.Help, hotspot.Help.Normal);
                else Clear(hotspot.Help);
            }
        }
    }

    /// <summary>Removes the images of the hotspots and their help and clears their selection.</summary>
    private static void Erase(params Hotspot[] hotspots)
    {
        foreach (var hotspot in hotspots)
        {
            hotspot.Selected = false;
            Clear(hotspot);
            if (hotspot.Help != null) Clear(hotspot.Help);
        }
    }

    private void Show(Hotspot hotspot, int frame)
    {
        // Any earlier image is destroyed first, so each hotspot holds at most one image.
        Clear(hotspot);
        var image = Sprite(frame);
        if (image != null)
        {
            hotspot.Image = ShellImage.Add(shell.View.Glyphs, image, hotspot.X, hotspot.Y,
                string.Format("Nitro hotspot {0} ({1:x})", hotspot.Id, frame));
        }
    }

    private static void Clear(Hotspot hotspot)
    {
        if (hotspot.Image == null) return;
        Object.Destroy(hotspot.Image.gameObject);
        hotspot.Image = null;
    }

    /// <summary>Decodes and caches a sprite frame; an invalid frame yields null.</summary>
    private VfxImage Sprite(int frame)
    {
        if (frames.TryGetValue(frame, out var cached)) return cached;
        // Invalid frames are cached as null too, so they are not retested; Show then draws
        // nothing.
        var image = VfxShape.IsValid(sprites, frame) ? VfxShape.Decode(sprites, frame, out _, out _) : null;
        frames[frame] = image;
        return image;
    }

    public void Interrupt(ShellMessage message) { Leave((int)message); }

    private void Leave(int message)
    {
        popup?.Close();
        popup = null;
        foreach (var hotspot in all) Clear(hotspot);
        click?.Dispose();
        shell.Unregister(this);
        // Every exit posts its own message followed by 49166.
        shell.PostMessage(NitroShell.Message(message), NitroShell.Message(49166));
    }

    private sealed class Hotspot
    {
        public readonly int Id, X, Y, Width, Height, Normal, Hover;
        public readonly Hotspot Help;
        public bool Hot, Selected;
        public ShellImage Image;

        public Hotspot(int id, int x, int y, int width, int height, int frame, Hotspot help)
        {
            Id = id; X = x; Y = y; Width = width; Height = height;
            Normal = frame; Hover = frame + 1; Help = help;
        }

        /// <summary>Strictly inside the rectangle, shrunk by one pixel at the far edges.</summary>
        public bool Contains(int x, int y)
        { return X < x && x < X + Width - 1 && Y < y && y < Y + Height - 1; }
    }
}
