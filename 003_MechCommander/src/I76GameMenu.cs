/*
 * Runs a modal in-game options menu drawn with IMGUI over a black screen. Open or OpenEnd builds a
 * shared set of Page objects once, creates the single component held in current and shows a page.
 * Each Item's Fn callback receives numeric messages: Load when its page opens, Changed after a
 * value steps, Commit and Revert from Done and Cancel, and Activate for buttons. Update turns
 * keyboard and mouse input into those messages, and OnGUI draws everything in a 640x480 space
 * scaled into a centred 4:3 rectangle. Settings are snapshotted at open so Cancel can restore
 * them, and Close reports a state to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using SoundConfig = Demech2.Audio;

public sealed class I76GameMenu : MonoBehaviour
{
    /// <summary>
    /// Serves as the initial state of the pause menu and as one of the three messages that
    /// ItemCancel acts on, with Activate and Revert.
    /// </summary>
    public const int Playing = 5;

    /// <summary>
    /// Message codes shared by OnKey and every Item callback; a key code is passed straight on as
    /// the message, except that Up and Down are sent as Changed once the value has stepped.
    /// </summary>
    private const int Next = 0;
    private const int Previous = 1;
    private const int Up = 2;
    private const int Down = 3;
    private const int Activate = 4;
    private const int Load = 6;
    private const int Changed = 7;
    private const int Commit = 8;
    private const int Revert = 9;

    /// <summary>
    /// The low ten bits of the item flags (TypeMask) pick the item type and its font in FontOf.
    /// OwnStep, LowestOne, Wraps and NoOff sit above them and only change stepping and display.
    /// LowestOne is bit 12, which StepValue reads directly as the lowest allowed value, so a
    /// LowestOne item steps within 1..Count-1.
    /// </summary>
    private const int TypeMask = 1023;
    private const int DoneType = 2;
    private const int ResetType = 4;
    private const int ValueType = 8;
    private const int TextType = 16;
    private const int ButtonType = 512;
    private const int TickBox = 64;
    /// <summary>
    /// TickAny and SliderAny are unions: TickAny covers TickBox and 32, and SliderAny covers Slider
    /// and NoTicks. A NoTicks item is therefore stepped and shown like a slider but draws no tick
    /// marks.
    /// </summary>
    private const int TickAny = 96;
    private const int Slider = 128;
    private const int SliderAny = 384;
    private const int NoTicks = 256;
    private const int OwnStep = 2048;
    private const int LowestOne = 4096;
    private const int Wraps = 8192;
    private const int NoOff = 16384;

    /// <summary>
    /// Page flag that stops Escape from reaching ItemCancel; the cheat and end pages use it and
    /// have no Cancel item.
    /// </summary>
    private const int NoEscape = 1;

    /// <summary>
    /// Offsets in panel pixels: a slider's tick n sits at label x + TickLeft + n*TickStep and
    /// TickDown below the label top, and wrapped lines are LineStep apart.
    /// </summary>
    private const int LabelInset = 3;
    private const int LineStep = 24;
    private const int TickStep = 17;
    private const int TickLeft = 5;
    private const int TickDown = 28;

    /// <summary>
    /// Font files and cell sizes passed to LeeFont.Load in Fonts; the Lee file is looked up under
    /// the game root and Arial bold in the system fonts folder.
    /// </summary>
    private const string LeeFile = "Lee_____.ttf";
    private const string ArialBoldFile = "arialbd.ttf";
    private const float BigCell = 36f;
    private const float LeeCell = 18f;
    private const float ArialCell = 14f;

    private const string LeaveAsk = "Are you gonna leave me, Sweetheart?";
    private const string CheatWarning = "You have chosen an option that would make you a cheater. Cheaters aren't allowed to advance.";
    private const string Congratulations = "Congratulations! You won! Not too bad for a cheater. Sorry, but you can't advance.";
    private const string TurnOff = "Turn off Cheater Options";
    private const string Respectable = "Yeah! Now you're respectable. What next?";

    private static readonly Color TextColor = new Color32(16, 16, 16, 255);
    private static readonly Color SelectFill = new Color32(128, 128, 128, 255);
    /// <summary>
    /// Rect ids whose labels DrawItem centres horizontally inside their label rectangle.
    /// </summary>
    private static readonly int[] Centred = new int[] { 15, 16, 17, 27, 29 };

    /// <summary>
    /// Each Rect id owns eight ints: a label rectangle, then a value rectangle, each as x, y,
    /// width, height in panel pixels. RectOf(id, which) reads from id*8 + which*4, so id 3 with
    /// which 1 starts at index 28. An all-zero value half gives an empty rectangle.
    /// </summary>
    private static readonly int[] Rects = new int[]
    {
        40, 25, 225, 30, 0, 0, 0, 0,
        21, 84, 275, 24, 226, 84, 75, 24,
        21, 107, 275, 24, 226, 107, 75, 24,
        21, 130, 275, 24, 226, 130, 75, 24,
        21, 153, 275, 24, 226, 153, 75, 24,
        21, 176, 275, 24, 226, 176, 75, 24,
        21, 199, 275, 24, 226, 199, 75, 24,
        21, 222, 275, 24, 226, 222, 75, 24,
        21, 245, 275, 24, 226, 245, 75, 24,
        21, 268, 275, 24, 226, 268, 75, 24,
        21, 291, 275, 24, 226, 291, 75, 24,
        21, 314, 275, 24, 226, 314, 75, 24,
        21, 337, 275, 24, 226, 337, 75, 24,
        21, 360, 275, 24, 226, 360, 75, 24,
        21, 383, 275, 24, 226, 383, 75, 24,
        158, 407, 60, 19, 0, 0, 0, 0,
        229, 407, 60, 19, 0, 0, 0, 0,
        87, 407, 60, 19, 0, 0, 0, 0,
        21, 84, 275, 24, 2, 84, 30, 30,
        21, 130, 275, 24, 2, 130, 30, 30,
        21, 176, 275, 24, 2, 176, 30, 30,
        21, 222, 275, 24, 2, 222, 30, 30,
        21, 268, 275, 24, 2, 268, 30, 30,
        21, 314, 275, 24, 2, 314, 30, 30,
        21, 360, 275, 24, 226, 360, 75, 24,
        52, 377, 108, 19, 34, 377, 30, 30,
        178, 377, 108, 19, 160, 377, 30, 30,
        40, 245, 40, 24, 0, 0, 0, 0,
        130, 245, 50, 24, 0, 0, 0, 0,
        222, 245, 40, 24, 0, 0, 0, 0,
        21, 84, 204, 19, 0, 0, 0, 0,
        21, 102, 204, 19, 0, 0, 0, 0,
        21, 120, 204, 19, 0, 0, 0, 0,
        21, 138, 204, 19, 0, 0, 0, 0,
        21, 156, 204, 19, 0, 0, 0, 0,
        21, 174, 204, 19, 0, 0, 0, 0,
        21, 192, 204, 19, 0, 0, 0, 0,
        21, 210, 204, 19, 0, 0, 0, 0,
        21, 228, 204, 19, 0, 0, 0, 0,
        21, 246, 204, 19, 0, 0, 0, 0,
        21, 264, 204, 19, 0, 0, 0, 0,
        21, 282, 204, 19, 0, 0, 0, 0,
        21, 300, 204, 19, 0, 0, 0, 0,
        21, 318, 204, 19, 0, 0, 0, 0,
        21, 336, 204, 19, 0, 0, 0, 0,
        21, 354, 204, 19, 0, 0, 0, 0,
        21, 372, 204, 19, 0, 0, 0, 0,
        21, 107, 275, 240, 0, 0, 0, 0,
        130, 383, 34, 24, 0, 0, 0, 0,
        40, 383, 34, 24, 0, 0, 0, 0,
        222, 383, 34, 24, 0, 0, 0, 0
    };

    /// <summary>
    /// Display strings indexed by Item.Value for ValueType items; stepping never reaches index 0 of
    /// Resolutions because that item has LowestOne.
    /// </summary>
    private static readonly string[] OffOn = new string[] { "Off", "On" };
    private static readonly string[] LowHigh = new string[] { "Low", "High" };
    private static readonly string[] LowMedHigh = new string[] { "Low", "Med.", "High" };
    private static readonly string[] OffLowHigh = new string[] { "Off", "Low", "High" };
    private static readonly string[] NearFar = new string[] { "Near", "Med.", "Far" };
    private static readonly string[] Difficulties = new string[] { "Wimp", "Champ", "Badass" };
    private static readonly string[] Resolutions = new string[] { "Error", "1600x1268", "1280x1024", "1024x768", "800x600", "640x480", "480x360", "320x200" };
    private static readonly string[] NoReconfigMissions = new string[] { "t01", "t13", "t17" };

    /// <summary>
    /// The only live menu instance. Open and OpenEnd refuse to open another while it is set, and
    /// the static item callbacks act through it.
    /// </summary>
    private static I76GameMenu current;
    /// <summary>
    /// Frame on which the last menu closed, so Holding stays true for the rest of that frame.
    /// </summary>
    private static int closedFrame = -1;

    /// <summary>
    /// Pages and item arrays are built once by Build and kept between openings, so a page's Cursor
    /// and its items' Values carry over.
    /// </summary>
    private static Page main;
    private static Page abort;
    private static Page play;
    private static Page graphics;
    private static Page audioPage;
    private static Page confirm;
    private static Page cheat;
    private static Page end;
    private static Item[] abortFive;
    private static Item[] abortFour;
    private static Item[] endSix;
    private static Item[] endFive;

    /// <summary>
    /// Decoded page art keyed by the prefixed name, ignoring case; a failed load is stored as null,
    /// so it is neither retried nor logged again.
    /// </summary>
    private readonly Dictionary<string, Texture2D> arts = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

    private I76WorldBuilder world;
    private I76Resources resources;
    /// <summary>
    /// Called from the first Play Options tick box on Commit with its new state.
    /// </summary>
    private Action<bool> arcadePhysics;
    /// <summary>
    /// Receives the final state when Close runs.
    /// </summary>
    private Action<int> done;
    private bool endDialog;
    private bool closing;
    private bool mouseDown;
    /// <summary>
    /// Result handed to done: Playing for the pause menu unless a button sets another, and 0 for
    /// the end dialog until a choice is made.
    /// </summary>
    private int state;
    /// <summary>
    /// Update ignores input on this frame so the key press that opened the menu is not read a
    /// second time.
    /// </summary>
    private int openedFrame;
    private Page page;
    private Texture2D art;
    private Texture2D tick;

    /// <summary>
    /// Settings captured at Open, which Revert restores. Commit for difficulty, resolution,
    /// graphics options, levels and channels advances them, so Cancel goes back to the last Done.
    /// Play options are re-snapshotted only by ImCheater.
    /// </summary>
    private int snapPlay;
    private int snapDifficulty;
    private int snapMusic;
    private int snapSfx;
    private int snapVoice;
    private int snapChannels;
    private byte[] snapGraphics;

    /// <summary>
    /// Created on first use by Test and reused for every sample.
    /// </summary>
    private AudioSource test;
    /// <summary>
    /// Cursor state saved in Create and put back in Close.
    /// </summary>
    private bool cursorWasVisible;
    private CursorLockMode cursorWasLock;

    /// <summary>
    /// Three fonts rebuilt by Fonts whenever the GUI scale changes; font is the one FontOf chose
    /// for the item being drawn, and DrawWrapped uses it.
    /// </summary>
    private I76Overlay.LeeFont big;
    private I76Overlay.LeeFont lee;
    private I76Overlay.LeeFont arial;
    private float fontScale;
    private bool fontWarned;
    private I76Overlay.LeeFont font;

    /// <summary>
    /// True while a menu is open and for the rest of the frame in which it closed.
    /// </summary>
    public static bool Holding
    {
        get { return current != null || closedFrame == Time.frameCount; }
    }

    public static bool EndOpen
    {
        get { return current != null && current.endDialog; }
    }

    /// <summary>
    /// Runs on subsystem registration so a play session without a domain reload starts with no
    /// menu. Clearing main makes Build create every page again.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
        closedFrame = -1;
        main = null;
    }

    /// <summary>
    /// Opens the pause menu on the main page. The current settings are first copied into snapshots;
    /// the graphics array is cloned so that later edits to the live array do not reach the
    /// snapshot. Setting confirm's parent to abort makes its No button return there.
    /// </summary>
    public static void Open(I76WorldBuilder p_world, I76Resources p_resources, Action<bool> p_arcade, Action<int> p_closed)
    {
        if (current != null)
        {
            return;
        }
        Build();
        I76GameMenu menu = Create(p_world, p_resources, p_closed);
        menu.arcadePhysics = p_arcade;
        menu.state = Playing;
        menu.snapPlay = I76Settings.PlayOptions;
        menu.snapDifficulty = I76Settings.Difficulty;
        menu.snapMusic = I76Settings.Music;
        menu.snapSfx = I76Settings.Sfx;
        menu.snapVoice = I76Settings.Voice;
        menu.snapChannels = I76Settings.Channels;
        menu.snapGraphics = (byte[])I76Settings.Graphics.Clone();
        confirm.Parent = abort;
        menu.OpenPage(main);
    }

    /// <summary>
    /// Opens the end-of-mission dialog with state 0 and takes no settings snapshots. SixItemMenu
    /// picks the item set, and the first item shows either the congratulation or the failure text.
    /// The second slot becomes the Turn Off Cheater Options button only for a cheater win;
    /// otherwise it stays blank with no callback, so navigation and clicks skip it.
    /// </summary>
    public static void OpenEnd(I76WorldBuilder p_world, I76Resources p_resources, bool p_cheaterWin, string p_failure, Action<int> p_done)
    {
        if (current != null)
        {
            return;
        }
        Build();
        I76GameMenu menu = Create(p_world, p_resources, p_done);
        menu.endDialog = true;
        menu.state = 0;
        end.Items = SixItemMenu ? endSix : endFive;
        end.Items[0].Label = p_cheaterWin ? Congratulations : p_failure;
        Item turnOff = end.Items[1];
        turnOff.Label = p_cheaterWin ? TurnOff : null;
        turnOff.Flags = p_cheaterWin ? ButtonType : 0;
        turnOff.Fn = p_cheaterWin ? new Func<Item, int, bool>(TurnOffCheats) : null;
        confirm.Parent = end;
        menu.OpenPage(end);
    }

    /// <summary>
    /// Creates the component on a new GameObject and stores it in current. It saves the cursor
    /// state, then shows and unlocks the cursor and pauses the audio listener.
    /// </summary>
    private static I76GameMenu Create(I76WorldBuilder p_world, I76Resources p_resources, Action<int> p_done)
    {
        current = new GameObject("I76 game menu").AddComponent<I76GameMenu>();
        current.world = p_world;
        current.resources = p_resources;
        current.done = p_done;
        current.openedFrame = Time.frameCount;
        current.cursorWasVisible = Cursor.visible;
        current.cursorWasLock = Cursor.lockState;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        AudioListener.pause = true;
        return current;
    }

    /// <summary>
    /// True when the abort and end pages should include Reconfigure. It is false once play option
    /// bit 1 (No Salv. Manag.) is set, or when the mission name starts with one of
    /// NoReconfigMissions, ignoring case; a null mission counts as empty.
    /// </summary>
    public static bool SixItemMenu
    {
        get
        {
            if ((I76Settings.PlayOptions & 2) != 0)
            {
                return false;
            }
            string mission = I76WorldHandoff.Mission ?? "";
            foreach (string prefix in NoReconfigMissions)
            {
                if (mission.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }

    private static Item Make(int p_flags, string p_label, Func<Item, int, bool> p_fn, int p_rect, int p_count = 0, string[] p_strings = null)
    {
        return new Item { Flags = p_flags, Label = p_label, Fn = p_fn, Rect = p_rect, Count = p_count, Strings = p_strings };
    }

    /// <summary>
    /// Builds every page, on the first call only. Rect arguments are ids into Rects, and Count is
    /// how many values StepValue cycles through. Each abort and end item array pair differs by the
    /// Reconfigure button, and callers assign one to Items before opening the page.
    /// </summary>
    private static void Build()
    {
        if (main != null)
        {
            return;
        }

        main = new Page
        {
            Art = "mainmn1",
            Items = new Item[]
            {
                Make(ButtonType, "Abort Mission", AbortPage, 1, 1, new string[] { "$6.78" }),
                Make(ButtonType, "Play Options", (it, m) => OpenOn(m, play), 3, 1, new string[] { "$5.34" }),
                Make(ButtonType, "Graphic Detail", (it, m) => OpenOn(m, graphics), 4, 1, new string[] { "$8.98" }),
                Make(ButtonType, "Audio Control", (it, m) => OpenOn(m, audioPage), 5, 1, new string[] { "$9.01" }),
                Make(DoneType, "Exit", ItemCancel, 16)
            }
        };

        abort = new Page { Parent = main, Art = "abrtms1" };
        abortFive = new Item[]
        {
            Make(ButtonType, "Replay", (it, m) => End(m, 7), 1),
            Make(ButtonType, "Reconfigure", (it, m) => End(m, 8), 3),
            Make(ButtonType, "Abort Mission", AbortAsk, 5),
            Make(ButtonType, "Exit Game", ExitAsk, 7),
            Make(DoneType, "Cancel", ItemCancel, 16)
        };
        abortFour = new Item[]
        {
            Make(ButtonType, "Replay", (it, m) => End(m, 7), 1),
            Make(ButtonType, "Abort Mission", AbortAsk, 3),
            Make(ButtonType, "Exit Game", ExitAsk, 5),
            Make(DoneType, "Cancel", ItemCancel, 16)
        };
        abort.Items = abortFive;

        play = new Page
        {
            Parent = main,
            Art = "plyopt1",
            Items = new Item[]
            {
                Make(TickBox, "Arcade Phys.", PlayBit(0), 18, 2),
                Make(TickBox, "No Salv. Manag.", PlayBit(1), 19, 2),
                Make(TickBox, "Unlim. Ammo", PlayBit(2), 20, 2),
                Make(TickBox, "Unlim. Armor", PlayBit(3), 21, 2),
                Make(TickBox, "Unlim. Chas. Rein.", PlayBit(4), 22, 2),
                Make(TickBox, "Unlim. Wiper Fluid", PlayBit(5), 23, 2),
                Make(ValueType, "Difficulty Level", Difficulty, 24, 3, Difficulties),
                Make(DoneType, "Done", ItemDone, 15),
                Make(DoneType, "Cancel", ItemCancel, 16)
            }
        };

        graphics = new Page
        {
            Parent = main,
            Art = "grxdet1",
            Items = new Item[]
            {
                Make(ValueType | OwnStep | LowestOne, "Screen Resolution", Resolution, 1, 8, Resolutions),
                Make(NoTicks | LowestOne | Wraps | NoOff, "Monitor Brightness", Option(12, true, () => I76Brightness.Apply(I76Settings.Graphics[12])), 2, 11),
                Make(ValueType, "Visibility Range", Option(10), 4, 3, NearFar),
                Make(ValueType, "Clouds", Option(1), 5, 2, OffOn),
                Make(ValueType, "Horizon Textures", Option(15), 6, 2, OffOn),
                Make(ValueType, "Terrain Textures", Option(11), 7, 2, OffOn),
                Make(ValueType, "Terrain Resolution", Option(7), 8, 3, LowMedHigh),
                Make(ValueType, "Terrain Detail", Option(2, false), 10, 2, LowHigh),
                Make(ValueType, "Object Detail", Option(9), 11, 2, LowHigh),
                Make(ValueType, "Shadow Detail", Option(6), 12, 3, OffLowHigh),
                Make(ValueType, "Ext. Instrum. Disp.", Option(14), 13, 2, OffOn),
                Make(ValueType, "Rear Mirror", Option(13), 14, 3, OffLowHigh),
                Make(ResetType, "Reset", GraphicsReset, 17),
                Make(DoneType, "Done", ItemDone, 15),
                Make(DoneType, "Cancel", ItemCancel, 16)
            }
        };

        audioPage = new Page
        {
            Parent = main,
            Art = "audcon1",
            Items = new Item[]
            {
                Make(Slider | LowestOne, "Music Level", Level(0), 2, 11),
                Make(Slider | LowestOne, "SFX Level", Level(1), 5, 11),
                Make(Slider | LowestOne, "Voice Level", Level(2), 8, 11),
                Make(Slider | LowestOne, "Number Of Channels", Channels, 11, 9),
                Make(DoneType, "Done", ItemDone, 15),
                Make(DoneType, "Cancel", ItemCancel, 16)
            }
        };

        // The Yes button gets its callback from Ask each time the page opens. Open or OpenEnd sets
        // the page's Parent, so No leads back to the abort or end page.
        confirm = new Page
        {
            Art = "extgme1",
            Items = new Item[]
            {
                Make(ButtonType, "Yes", null, 27),
                Make(TextType, LeaveAsk, null, 2),
                Make(TextType, null, null, 28),
                Make(ButtonType, "No", ConfirmNo, 29)
            }
        };

        // Shown after Done on Play Options while any of bits 2 to 4 is set. It has no Parent and
        // has NoEscape, so only its two buttons leave it.
        cheat = new Page
        {
            Flags = NoEscape,
            Art = "plyopt1",
            Items = new Item[]
            {
                Make(TextType, CheatWarning, null, 47),
                Make(ButtonType, "I'm a cheater", ImCheater, 11),
                Make(ButtonType, "I'm a swinger", ImSwinger, 13)
            }
        };

        end = new Page { Flags = NoEscape, Art = "extgme1" };
        endSix = new Item[]
        {
            Make(TextType, null, null, 47),
            Make(0, null, null, 7),
            Make(ButtonType, "Replay", (it, m) => End(m, 7), 8),
            Make(ButtonType, "Reconfigure", (it, m) => End(m, 8), 9),
            Make(ButtonType, "Abort Mission", AbortAsk, 10),
            Make(ButtonType, "Exit Game", ExitAsk, 11)
        };
        endFive = new Item[]
        {
            Make(TextType, null, null, 47),
            Make(0, null, null, 8),
            Make(ButtonType, "Replay", (it, m) => End(m, 7), 9),
            Make(ButtonType, "Abort Mission", AbortAsk, 10),
            Make(ButtonType, "Exit Game", ExitAsk, 11)
        };
        end.Items = endSix;
    }

    /// <summary>
    /// Used by the main page buttons: opens the target page on Activate and ignores every other
    /// message.
    /// </summary>
    private static bool OpenOn(int p_message, Page p_page)
    {
        if (p_message == Activate)
        {
            current.OpenPage(p_page);
        }
        return true;
    }

    private static bool AbortPage(Item p_item, int p_message)
    {
        if (p_message != Activate)
        {
            return true;
        }
        abort.Items = SixItemMenu ? abortFive : abortFour;
        current.OpenPage(abort);
        return true;
    }

    /// <summary>
    /// On Activate, stores the result state and closes the menu, which hands that state to done.
    /// </summary>
    private static bool End(int p_message, int p_state)
    {
        if (p_message != Activate)
        {
            return true;
        }
        current.state = p_state;
        current.Close();
        return false;
    }

    private static bool AbortAsk(Item p_item, int p_message)
    {
        return Ask(p_message, 2);
    }

    private static bool ExitAsk(Item p_item, int p_message)
    {
        return Ask(p_message, 10);
    }

    /// <summary>
    /// Rebinds confirm's Yes button to End with the given state before opening it, so one
    /// confirmation page serves both abort and exit.
    /// </summary>
    private static bool Ask(int p_message, int p_state)
    {
        if (p_message != Activate)
        {
            return true;
        }
        confirm.Items[0].Fn = (it, m) => End(m, p_state);
        current.OpenPage(confirm);
        return true;
    }

    /// <summary>
    /// Returns to whichever Parent Open or OpenEnd assigned to confirm.
    /// </summary>
    private static bool ConfirmNo(Item p_item, int p_message)
    {
        if (p_message == Activate)
        {
            current.OpenPage(current.page.Parent);
        }
        return false;
    }

    /// <summary>
    /// Sends Commit to every item on the open page that has a callback and is not a Done item. It
    /// then goes to the parent page, or to the cheat page when Play Options leaves any of bits 2 to
    /// 4 (ammo, armor, chassis) set. OnKey also sends Activate on value items here.
    /// </summary>
    private static bool ItemDone(Item p_item, int p_message)
    {
        if (p_message != Activate)
        {
            return true;
        }
        Page open = current.page;
        foreach (Item item in open.Items)
        {
            if (item.Fn != null && (item.Flags & DoneType) == 0)
            {
                item.Fn(item, Commit);
            }
        }
        if (open == play && (I76Settings.PlayOptions & 28) != 0)
        {
            current.OpenPage(cheat);
        }
        else
        {
            current.OpenPage(open.Parent);
        }
        return true;
    }

    /// <summary>
    /// Sends Revert to the same items ItemDone would commit, then returns to the parent. On main
    /// the parent is null, so OpenPage closes the menu. Escape reaches here through OnKey unless
    /// the page has NoEscape.
    /// </summary>
    private static bool ItemCancel(Item p_item, int p_message)
    {
        if (p_message != Activate && p_message != Playing && p_message != Revert)
        {
            return true;
        }
        Page open = current.page;
        foreach (Item item in open.Items)
        {
            if (item.Fn != null && (item.Flags & DoneType) == 0)
            {
                item.Fn(item, Revert);
            }
        }
        current.OpenPage(open.Parent);
        return true;
    }

    /// <summary>
    /// Builds the callback for one Play Options tick box. Stepping changes only item.Value until
    /// Done writes the bit. Revert restores the whole PlayOptions value from the snapshot, so all
    /// six boxes reverting leave the same result.
    /// </summary>
    private static Func<Item, int, bool> PlayBit(int p_bit)
    {
        return (item, message) =>
        {
            int mask = 1 << p_bit;
            switch (message)
            {
                case Load:
                    item.Value = (I76Settings.PlayOptions >> p_bit) & 1;
                    break;
                case Commit:
                    if (item.Value != 0)
                    {
                        I76Settings.PlayOptions |= mask;
                    }
                    else
                    {
                        I76Settings.PlayOptions &= ~mask;
                    }
                    // Bit 0 is Arcade Phys., whose new state is passed to the caller at once.
                    if (p_bit == 0)
                    {
                        current.arcadePhysics?.Invoke(item.Value != 0);
                    }
                    break;
                case Revert:
                    I76Settings.PlayOptions = current.snapPlay;
                    break;
            }
            return true;
        };
    }

    /// <summary>
    /// Changed writes the difficulty immediately, Commit makes it the snapshot, and Revert puts the
    /// snapshot back.
    /// </summary>
    private static bool Difficulty(Item p_item, int p_message)
    {
        switch (p_message)
        {
            case Load:
                p_item.Value = I76Settings.Difficulty;
                break;
            case Changed:
                I76Settings.Difficulty = p_item.Value;
                break;
            case Commit:
                current.snapDifficulty = I76Settings.Difficulty;
                break;
            case Revert:
                I76Settings.Difficulty = current.snapDifficulty;
                break;
        }
        return true;
    }

    /// <summary>
    /// Accepting the cheat options makes them the new snapshot, so a later Cancel on Play Options
    /// does not undo them.
    /// </summary>
    private static bool ImCheater(Item p_item, int p_message)
    {
        if (p_message != Activate)
        {
            return true;
        }
        current.snapPlay = I76Settings.PlayOptions;
        current.OpenPage(main);
        return true;
    }

    /// <summary>
    /// OpenPage sends Load while the cheat page opens, and this moves that page's cursor onto this
    /// button so it starts selected. On Activate it goes back to Play Options.
    /// </summary>
    private static bool ImSwinger(Item p_item, int p_message)
    {
        if (p_message == Activate)
        {
            current.OpenPage(play);
        }
        else if (p_message == Load)
        {
            current.page.Cursor = 2;
        }
        return true;
    }

    /// <summary>
    /// The item has OwnStep, so OnKey and OnMouse call this with Up or Down and it steps Value
    /// itself; the Changed that follows is ignored. Settings and snapshot change only on Commit.
    /// With Count 8 and LowestOne, stepping down from 1 wraps to 7, and index 0 is never reached.
    /// </summary>
    private static bool Resolution(Item p_item, int p_message)
    {
        switch (p_message)
        {
            case Up:
            case Down:
                p_item.Value = StepValue(p_item, p_message == Up);
                break;
            case Load:
                p_item.Value = I76Settings.Graphics[0];
                break;
            case Commit:
                I76Settings.Graphics[0] = (byte)p_item.Value;
                current.snapGraphics[0] = (byte)p_item.Value;
                break;
            case Revert:
                I76Settings.Graphics[0] = current.snapGraphics[0];
                break;
        }
        return true;
    }

    /// <summary>
    /// Builds the callback for the graphics byte at p_at. Changed writes it, applies it at once
    /// through SetGraphics and runs p_live if given, as brightness does; Revert restores the
    /// snapshot byte the same way. With p_commit false, Commit leaves the snapshot alone, so Cancel
    /// after an earlier Done returns to the value from when the menu opened.
    /// </summary>
    private static Func<Item, int, bool> Option(int p_at, bool p_commit = true, Action p_live = null)
    {
        return (item, message) =>
        {
            switch (message)
            {
                case Load:
                    item.Value = I76Settings.Graphics[p_at];
                    break;
                case Changed:
                    I76Settings.Graphics[p_at] = (byte)item.Value;
                    I76Settings.SetGraphics(I76Settings.Graphics);
                    p_live?.Invoke();
                    break;
                case Commit:
                    if (p_commit)
                    {
                        current.snapGraphics[p_at] = I76Settings.Graphics[p_at];
                    }
                    break;
                case Revert:
                    I76Settings.Graphics[p_at] = current.snapGraphics[p_at];
                    I76Settings.SetGraphics(I76Settings.Graphics);
                    p_live?.Invoke();
                    break;
            }
            return true;
        };
    }

    /// <summary>
    /// Applies the default graphics options, then reopens the same page so every item reloads its
    /// Value. The snapshots are untouched, so Cancel restores the page's items to their earlier
    /// values.
    /// </summary>
    private static bool GraphicsReset(Item p_item, int p_message)
    {
        if (p_message != Activate)
        {
            return true;
        }
        I76Settings.SetGraphics(I76Settings.DefaultOptions(166, 0L));
        current.OpenPage(current.page);
        return true;
    }

    /// <summary>
    /// Builds the callback for music (0), SFX (1) or voice (2). Changed stores and applies the
    /// level at once and plays a sample for SFX and voice at the matching scale. Commit copies the
    /// level into its snapshot, and Revert reapplies the snapshot.
    /// </summary>
    private static Func<Item, int, bool> Level(int p_which)
    {
        return (item, message) =>
        {
            switch (message)
            {
                case Load:
                    item.Value = p_which == 0 ? I76Settings.Music : p_which == 1 ? I76Settings.Sfx : I76Settings.Voice;
                    break;
                case Changed:
                    SetLevel(p_which, item.Value);
                    if (p_which == 1)
                    {
                        current.Test("cammo.wav", SoundConfig.EffectsScale);
                    }
                    else if (p_which == 2)
                    {
                        current.Test("croger.wav", SoundConfig.VoiceScale);
                    }
                    break;
                case Commit:
                    if (p_which == 0)
                    {
                        current.snapMusic = I76Settings.Music;
                    }
                    else if (p_which == 1)
                    {
                        current.snapSfx = I76Settings.Sfx;
                    }
                    else
                    {
                        current.snapVoice = I76Settings.Voice;
                    }
                    break;
                case Revert:
                    SetLevel(p_which, p_which == 0 ? current.snapMusic : p_which == 1 ? current.snapSfx : current.snapVoice);
                    break;
            }
            return true;
        };
    }

    /// <summary>
    /// Writes one level, then reapplies all volumes and the music volume so the change is heard at
    /// once.
    /// </summary>
    private static void SetLevel(int p_which, int p_level)
    {
        if (p_which == 0)
        {
            I76Settings.Music = p_level;
        }
        else if (p_which == 1)
        {
            I76Settings.Sfx = p_level;
        }
        else
        {
            I76Settings.Voice = p_level;
        }
        I76Settings.ApplyVolumes();
        I76Music.ApplyVolume();
    }

    /// <summary>
    /// Unlike the levels, the channel count changes only on Commit; Revert writes the snapshot
    /// back.
    /// </summary>
    private static bool Channels(Item p_item, int p_message)
    {
        switch (p_message)
        {
            case Load:
                p_item.Value = I76Settings.Channels;
                break;
            case Commit:
                I76Settings.Channels = current.snapChannels = p_item.Value;
                break;
            case Revert:
                I76Settings.Channels = current.snapChannels;
                break;
        }
        return true;
    }

    /// <summary>
    /// Clears play option bits 2 to 4, saves, clears CheatUsed and swaps the message for
    /// Respectable. It then turns this item back into a blank slot with no callback. Reopening end
    /// reloads the page in that state.
    /// </summary>
    private static bool TurnOffCheats(Item p_item, int p_message)
    {
        if (p_message != Activate)
        {
            return true;
        }
        I76Settings.PlayOptions &= ~28;
        I76Settings.Save();
        I76Settings.CheatUsed = false;
        end.Items[0].Label = Respectable;
        p_item.Label = null;
        p_item.Flags = 0;
        p_item.Fn = null;
        current.OpenPage(end);
        return true;
    }

    /// <summary>
    /// Plays a sample through a 2D AudioSource on the menu object. It returns silently when there
    /// are no resources or the clip fails to load, and a new sample stops the previous one.
    /// </summary>
    private void Test(string p_wav, float p_volume)
    {
        if (resources == null)
        {
            return;
        }
        AudioClip clip = I76VehicleSound.Load(resources, p_wav);
        if (clip == null)
        {
            return;
        }
        if (test == null)
        {
            test = gameObject.AddComponent<AudioSource>();
            test.playOnAwake = false;
            test.spatialBlend = 0f;
            // The listener is paused while the menu is open, so the source has to ignore that
            // pause to be heard.
            test.ignoreListenerPause = true;
        }
        test.Stop();
        test.clip = clip;
        test.volume = p_volume;
        test.Play();
    }

    /// <summary>
    /// Switches to a page, or closes the menu when given null, as when leaving main. It resets an
    /// out-of-range cursor, loads the page art and the shared tick image, sends Load to each item
    /// with a callback and drops any pending mouse press.
    /// </summary>
    private void OpenPage(Page p_page)
    {
        if (p_page == null)
        {
            Close();
            return;
        }
        page = p_page;
        if (p_page.Cursor >= p_page.Items.Length)
        {
            p_page.Cursor = 0;
        }
        art = Art(p_page.Art);
        if (tick == null)
        {
            tick = Art("x1");
        }
        foreach (Item item in p_page.Items)
        {
            item.Fn?.Invoke(item, Load);
        }
        mouseDown = false;
    }

    /// <summary>
    /// Turns an indexed frame from the world builder into a point-filtered texture and caches it,
    /// null included; the name is prefixed first. Rows are flipped because the first data row must
    /// become the top of the texture, whose rows run bottom-up. Palette index 255 becomes
    /// transparent.
    /// </summary>
    private Texture2D Art(string p_name)
    {
        string key = "6" + p_name;
        Texture2D cached;
        if (arts.TryGetValue(key, out cached))
        {
            return cached;
        }
        Texture2D texture = null;
        int width = 0;
        int height;
        byte[] pixels = world != null ? world.FramePixels(key, out width, out height) : null;
        if (pixels != null)
        {
            width = Mathf.Max(1, width);
            // Height comes from the byte count: a width of 296 and 125800 bytes give 425 rows. The
            // Max(1, ...) above keeps this from dividing by zero.
            height = pixels.Length / width;
            Color32[] palette = world.Palette;
            Color32[] colors = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte index = pixels[(height - 1 - y) * width + x];
                    Color32 color = palette[index];
                    color.a = index == 255 ? (byte)0 : (byte)255;
                    colors[y * width + x] = color;
                }
            }
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = key };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(colors);
            // Passing true as the second argument frees the CPU-side copy after upload.
            texture.Apply(false, true);
        }
        else
        {
            Debug.LogWarning("I76GameMenu: " + key + " could not be loaded");
        }
        arts[key] = texture;
        return texture;
    }

    /// <summary>
    /// Runs at most once. The pause menu saves settings, records cheats and reapplies volumes,
    /// while the end dialog turns an untouched state 0 into 2. Then current is cleared, the closing
    /// frame is recorded for Holding, the cursor is restored and the object destroyed before done
    /// receives the state.
    /// </summary>
    private void Close()
    {
        if (closing)
        {
            return;
        }
        closing = true;
        if (test != null)
        {
            test.Stop();
        }
        if (!endDialog)
        {
            I76Settings.Save();
            I76Settings.NoteCheats();
            I76Settings.ApplyVolumes();
            I76Music.ApplyVolume();
        }
        else if (state == 0)
        {
            state = 2;
        }
        current = null;
        closedFrame = Time.frameCount;
        Cursor.visible = cursorWasVisible;
        Cursor.lockState = cursorWasLock;
        Destroy(gameObject);
        done?.Invoke(state);
    }

    /// <summary>
    /// Clears current if the object is destroyed without Close, and releases the cached textures
    /// and fonts.
    /// </summary>
    private void OnDestroy()
    {
        if (current == this)
        {
            current = null;
        }
        foreach (Texture2D texture in arts.Values)
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }
        big?.Dispose();
        lee?.Dispose();
        arial?.Dispose();
    }

    /// <summary>
    /// Centres the page art in the 640x480 space. With no art it uses the offsets of a 296x425
    /// panel: (640-296+1)/2 = 172, and likewise (480-425+1)/2 = 28.
    /// </summary>
    private int PanelX
    {
        get { return art != null ? (640 - art.width + 1) / 2 : 172; }
    }

    private int PanelY
    {
        get { return art != null ? (480 - art.height + 1) / 2 : 28; }
    }

    /// <summary>
    /// Largest 4:3 rectangle centred on the screen. At 1920x1080 it is 1440x1080 starting at x 240;
    /// on a screen narrower than 4:3 the width sets the size instead.
    /// </summary>
    private static Rect PageRect()
    {
        float height = Screen.height;
        float width = height * 4f / 3f;
        if (width > Screen.width)
        {
            width = Screen.width;
            height = width * 3f / 4f;
        }
        return new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
    }

    /// <summary>
    /// Polls input each frame, skipping the opening frame and any frame where DevConsole.Blocking
    /// is set. A mouse release can close the menu, hence the second closing check, and the keyboard
    /// is ignored while a press is held on an item. Space or Right steps up, Left steps down, Up,
    /// Down and Tab move the selection, and Escape sends Revert.
    /// </summary>
    private void Update()
    {
        if (closing || page == null || Time.frameCount == openedFrame || DevConsole.Blocking)
        {
            return;
        }
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            if (mouse.leftButton.wasPressedThisFrame)
            {
                OnMouse(true, mouse.position.ReadValue());
            }
            else if (mouse.leftButton.wasReleasedThisFrame)
            {
                OnMouse(false, mouse.position.ReadValue());
            }
            if (closing)
            {
                return;
            }
        }
        if (mouseDown)
        {
            return;
        }
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        int key = -1;
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
        {
            key = Activate;
        }
        else if (keyboard.tabKey.wasPressedThisFrame)
        {
            key = keyboard.shiftKey.isPressed ? Previous : Next;
        }
        else if (keyboard.spaceKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame)
        {
            key = Up;
        }
        else if (keyboard.leftArrowKey.wasPressedThisFrame)
        {
            key = Down;
        }
        else if (keyboard.upArrowKey.wasPressedThisFrame)
        {
            key = Previous;
        }
        else if (keyboard.downArrowKey.wasPressedThisFrame)
        {
            key = Next;
        }
        else if (keyboard.escapeKey.wasPressedThisFrame)
        {
            key = Revert;
        }
        if (key >= 0)
        {
            OnKey(key);
        }
    }

    /// <summary>
    /// Next and Previous move to the nearest item that has a callback. Up and Down step the value,
    /// or let an OwnStep item step itself, then send Changed. Activate goes to the item's own
    /// callback for buttons, Done and Reset items, and to ItemDone for value items. Revert becomes
    /// ItemCancel.
    /// </summary>
    private void OnKey(int p_key)
    {
        // Page.Cursor is not range-checked here; OpenPage brings it back inside the item list, so
        // it stays a valid index as long as pages keep at least one item.
        Item item = page.Items[page.Cursor];
        Func<Item, int, bool> fn = null;
        int message = p_key;
        switch (p_key)
        {
            case Next:
            case Previous:
                int count = page.Items.Length;
                int cursor = page.Cursor;
                for (int n = 0; n < count; n++)
                {
                    // With four items and cursor 3, Next gives (3+1)%4 = 0 and Previous gives
                    // (3+4-1)%4 = 2; if no item has a callback, the loop ends back on the starting
                    // item.
                    cursor = count == 1 ? 0 : p_key == Next ? (cursor + 1) % count : (cursor + count - 1) % count;
                    if (page.Items[cursor].Fn != null)
                    {
                        break;
                    }
                }
                page.Cursor = cursor;
                return;
            case Up:
            case Down:
                fn = item.Fn;
                if ((item.Flags & OwnStep) != 0)
                {
                    if (fn != null)
                    {
                        fn(item, p_key);
                    }
                }
                else
                {
                    item.Value = StepValue(item, p_key == Up);
                }
                message = Changed;
                break;
            case Activate:
                fn = (item.Flags & ButtonType) == 0 && (item.Flags & (DoneType | ResetType)) == 0 ? new Func<Item, int, bool>(ItemDone) : item.Fn;
                break;
            case Revert:
                if ((page.Flags & NoEscape) == 0)
                {
                    fn = ItemCancel;
                }
                break;
        }
        if (fn != null)
        {
            fn(item, message);
        }
    }

    /// <summary>
    /// Returns the value after one step. The lowest value is 0, or 1 with LowestOne, and stepping
    /// past either end wraps, except for slider types without Wraps, which stay put. A tick box
    /// with Count 2 toggles between 0 and 1, while an audio slider with Count 11 stops at 10 going
    /// up and at 1 going down.
    /// </summary>
    private static int StepValue(Item p_item, bool p_up)
    {
        if (p_item.Count == 1)
        {
            return 0;
        }
        int lowest = (p_item.Flags >> 12) & 1;
        int value = p_item.Value;
        bool clamps = (p_item.Flags & SliderAny) != 0 && (p_item.Flags & Wraps) == 0;
        if (p_up)
        {
            if (value + 1 >= p_item.Count)
            {
                return clamps ? value : lowest;
            }
            return value + 1;
        }
        if (value - 1 < lowest)
        {
            return clamps ? value : p_item.Count - 1;
        }
        return value - 1;
    }

    /// <summary>
    /// Converts the screen position to panel pixels: Input System y runs upward, so it is flipped,
    /// then the 4:3 area offset, the scale and the panel origin are removed. A press selects the
    /// item, and on a slider tick it also sets the value. The release acts only on the same item
    /// and tick: value items have stepped or been set and receive Changed, while buttons receive
    /// Activate.
    /// </summary>
    private void OnMouse(bool p_down, Vector2 p_screen)
    {
        Rect area = PageRect();
        float scale = area.height / 480f;
        int x = Mathf.FloorToInt((p_screen.x - area.x) / scale) - PanelX;
        int y = Mathf.FloorToInt((Screen.height - p_screen.y - area.y) / scale) - PanelY;
        int width = art != null ? art.width : 296;
        int height = art != null ? art.height : 425;
        if (x < 0 || x > width || y < 0 || y > height)
        {
            mouseDown = false;
            return;
        }
        int hit = -1;
        int tickHit = -1;
        for (int index = 0; index < page.Items.Length && hit < 0; index++)
        {
            Item candidate = page.Items[index];
            if (candidate.Fn == null)
            {
                continue;
            }
            RectInt label = RectOf(candidate.Rect, 0);
            RectInt value = RectOf(candidate.Rect, 1);
            if (Inside(label, x, y) || Inside(value, x, y))
            {
                hit = index;
                break;
            }
            // The tick cells under a slider's label are hit-tested as well: Count-1 cells of
            // TickStep pixels, where cell n means value n+1.
            if ((candidate.Flags & Slider) != 0)
            {
                for (int n = 0; n < candidate.Count - 1; n++)
                {
                    int left = label.xMin + TickLeft + n * TickStep;
                    int top = label.yMin + TickDown;
                    if (x >= left && x <= left + TickStep && y >= top && y <= top + TickStep)
                    {
                        hit = index;
                        tickHit = n;
                        break;
                    }
                }
            }
        }
        if (hit < 0)
        {
            mouseDown = false;
            return;
        }
        Item item = page.Items[hit];
        if (p_down)
        {
            page.Cursor = hit;
            if (tickHit >= 0)
            {
                item.Value = tickHit + 1;
            }
            mouseDown = true;
            return;
        }
        // A release on another item or tick, or after the press was dropped, cancels the click.
        if (!mouseDown || hit != page.Cursor || (tickHit >= 0 && tickHit + 1 != item.Value))
        {
            mouseDown = false;
            return;
        }
        mouseDown = false;
        int message;
        if ((item.Flags & ButtonType) == 0 && (item.Flags & (DoneType | ResetType)) == 0)
        {
            if ((item.Flags & OwnStep) != 0)
            {
                item.Fn(item, Up);
            }
            else if (tickHit < 0)
            {
                item.Value = StepValue(item, true);
            }
            message = Changed;
        }
        else
        {
            message = Activate;
        }
        item.Fn?.Invoke(item, message);
    }

    private static bool Inside(RectInt p_rect, int p_x, int p_y)
    {
        return p_x >= p_rect.xMin && p_x <= p_rect.xMax && p_y >= p_rect.yMin && p_y <= p_rect.yMax;
    }

    /// <summary>
    /// Returns an empty RectInt for ids whose eight ints would run past the end of Rects.
    /// </summary>
    private static RectInt RectOf(int p_id, int p_which)
    {
        int at = p_id * 8 + p_which * 4;
        if (at + 3 >= Rects.Length)
        {
            return default(RectInt);
        }
        return new RectInt(Rects[at], Rects[at + 1], Rects[at + 2], Rects[at + 3]);
    }

    /// <summary>
    /// Draws only during Repaint: first a full-screen black fill, then the art and items inside the
    /// 4:3 group, all in panel coordinates times the scale. The depth of -100 keeps it in front of
    /// other OnGUI drawing.
    /// </summary>
    private void OnGUI()
    {
        if (closing || page == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        GUI.depth = -100;
        Color previous = GUI.color;
        GUI.color = Color.black;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = previous;
        Rect area = PageRect();
        float scale = area.height / 480f;
        Fonts(scale);
        GUI.BeginGroup(area);
        if (art != null)
        {
            GUI.DrawTexture(new Rect(PanelX * scale, PanelY * scale, art.width * scale, art.height * scale), art, ScaleMode.StretchToFill, true);
        }
        for (int n = 0; n < page.Items.Length; n++)
        {
            DrawItem(page.Items[n], n == page.Cursor, scale);
        }
        GUI.EndGroup();
    }

    /// <summary>
    /// Reloads the three fonts only when the scale changes. After the Lee file fails once, it stops
    /// retrying and logs a single warning. Arial bold comes from the system fonts folder, falling
    /// back to the Lee file at Arial's cell size.
    /// </summary>
    private void Fonts(float p_scale)
    {
        if (lee != null && Mathf.Approximately(fontScale, p_scale))
        {
            return;
        }
        if (lee == null && fontWarned)
        {
            return;
        }
        big?.Dispose();
        lee?.Dispose();
        arial?.Dispose();
        fontScale = p_scale;
        string leePath = I76Files.Root(LeeFile);
        big = I76Overlay.LeeFont.Load(leePath, p_scale, BigCell);
        lee = I76Overlay.LeeFont.Load(leePath, p_scale, LeeCell);
        arial = I76Overlay.LeeFont.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), ArialBoldFile), p_scale, ArialCell)
            ?? I76Overlay.LeeFont.Load(leePath, p_scale, ArialCell);
        if (lee == null && !fontWarned)
        {
            fontWarned = true;
            Debug.LogWarning("I76GameMenu: " + leePath + " could not be loaded; the menu has no text");
        }
    }

    /// <summary>
    /// Picks the font from the item's type bits. Any type not listed, including the blank slot with
    /// flags 0, keeps the font chosen for the item drawn before it.
    /// </summary>
    private I76Overlay.LeeFont FontOf(int p_flags)
    {
        switch (p_flags & TypeMask)
        {
            case 1:
            case ResetType:
                return big;
            case DoneType:
            case 32:
                return arial;
            case ValueType:
            case TextType:
            case TickBox:
            case Slider:
            case NoTicks:
            case ButtonType:
                return lee;
            default:
                return font;
        }
    }

    /// <summary>
    /// Draws one item in panel pixels. A tick box's label area begins after the tick image, and the
    /// selected item gets a one-pixel black frame around a grey fill. Tick items show a tick when
    /// Value is nonzero; sliders show Off or N.00, plus one tick per step unless NoTicks. ValueType
    /// items show their string, shifted left only if it would pass the value rect's right edge.
    /// </summary>
    private void DrawItem(Item p_item, bool p_selected, float p_scale)
    {
        font = FontOf(p_item.Flags);
        int originX = PanelX;
        int originY = PanelY;
        int tickWidth = tick != null ? tick.width : 13;
        RectInt labelRect = RectOf(p_item.Rect, 0);
        RectInt valueRect = RectOf(p_item.Rect, 1);
        int left = labelRect.xMin;
        int top = labelRect.yMin;
        int right = labelRect.xMax;
        int bottom = labelRect.yMax;
        if ((p_item.Flags & TickBox) != 0)
        {
            left += 2 + tickWidth;
        }
        if (p_selected)
        {
            Fill(originX + left, originY + top, right - left, bottom - top, Color.black, p_scale);
            Fill(originX + left + 1, originY + top + 1, right - left - 2, bottom - top - 2, SelectFill, p_scale);
        }
        if (p_item.Label != null && font != null)
        {
            int x = left + LabelInset;
            int y = top + LabelInset;
            if (Array.IndexOf(Centred, p_item.Rect) >= 0)
            {
                x += Mathf.FloorToInt((right - x - font.Width(p_item.Label)) / 2f);
            }
            DrawWrapped(p_item.Label, x, y, right, p_scale, originX, originY);
        }
        string text = null;
        int flags = p_item.Flags;
        if ((flags & TickAny) != 0 && p_item.Value != 0)
        {
            int x = valueRect.xMin;
            int y = valueRect.yMin;
            if ((flags & TickBox) != 0)
            {
                x += TickLeft + tickWidth;
                y += 3;
            }
            Tick(originX + x, originY + y, p_scale);
        }
        else if ((flags & SliderAny) != 0)
        {
            // A LowestOne slider's value 1 reads Off unless NoOff is set, so an audio level of 1
            // shows Off with one tick, while brightness 1 shows 1.00.
            text = p_item.Value == 0 || ((flags & LowestOne) != 0 && p_item.Value == 1 && (flags & NoOff) == 0)
                ? "Off"
                : string.Format("{0}.00", p_item.Value);
            if ((flags & NoTicks) == 0)
            {
                for (int n = 0; n < p_item.Value; n++)
                {
                    Tick(originX + labelRect.xMin + TickLeft + n * TickStep, originY + labelRect.yMin + TickDown, p_scale);
                }
            }
        }
        else if (p_item.Strings != null && p_item.Value >= 0 && p_item.Value < p_item.Strings.Length)
        {
            text = p_item.Strings[p_item.Value];
        }
        if (text != null && font != null)
        {
            float x = valueRect.xMin;
            float width = font.Width(text);
            if (valueRect.xMax - x < width)
            {
                x = valueRect.xMax - width;
            }
            font.Draw(text, originX + x, originY + valueRect.yMin, TextColor);
        }
    }

    /// <summary>
    /// Greedy word wrap: words are added to a line while it fits between p_x and p_right, each
    /// explicit newline starts a new line, and lines are LineStep apart. A word wider than the
    /// space is still drawn alone on its own line.
    /// </summary>
    private void DrawWrapped(string p_text, float p_x, float p_y, float p_right, float p_scale, int p_ox, int p_oy)
    {
        float width = p_right - p_x;
        float y = p_y;
        foreach (string paragraph in p_text.Replace("\r", "").Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.Width(longer) > width)
                {
                    font.Draw(line, p_ox + p_x, p_oy + y, TextColor);
                    y += LineStep;
                    line = word;
                }
                else
                {
                    line = longer;
                }
            }
            font.Draw(line, p_ox + p_x, p_oy + y, TextColor);
            y += LineStep;
        }
    }

    /// <summary>
    /// Draws the tick image at its own size times the scale; nothing is drawn if it failed to load.
    /// </summary>
    private void Tick(float p_x, float p_y, float p_scale)
    {
        if (tick == null)
        {
            return;
        }
        GUI.DrawTexture(new Rect(p_x * p_scale, p_y * p_scale, tick.width * p_scale, tick.height * p_scale), tick, ScaleMode.StretchToFill, true);
    }

    /// <summary>
    /// Fills a panel-space rectangle with a solid colour and restores GUI.color. Zero or negative
    /// sizes, such as the highlight inset on a very small rect, draw nothing.
    /// </summary>
    private static void Fill(float p_x, float p_y, float p_w, float p_h, Color p_color, float p_scale)
    {
        if (p_w <= 0f || p_h <= 0f)
        {
            return;
        }
        Color previous = GUI.color;
        GUI.color = p_color;
        GUI.DrawTexture(new Rect(p_x * p_scale, p_y * p_scale, p_w * p_scale, p_h * p_scale), Texture2D.whiteTexture);
        GUI.color = previous;
    }

    /// <summary>
    /// One menu entry. Flags hold the type and modifiers, Rect is an id into Rects, Count is how
    /// many values StepValue steps through, and Value is the index or level that callbacks load and
    /// commit. A null Fn makes the item display-only, so navigation and hit testing skip it.
    /// </summary>
    private sealed class Item
    {
        public int Flags;
        public string Label;
        public Func<Item, int, bool> Fn;
        public int Rect;
        public int Count;
        public string[] Strings;
        public int Value;
    }

    /// <summary>
    /// One menu screen. Parent is where Done, Cancel and No lead, and a null Parent closes the
    /// menu. Cursor is the selected item index and is kept between openings.
    /// </summary>
    private sealed class Page
    {
        public Page Parent;
        public int Flags;
        public string Art;
        public Item[] Items;
        public int Cursor;
    }
}
