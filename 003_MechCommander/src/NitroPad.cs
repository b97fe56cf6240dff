/*
 * Builds the option pads of the shell menu, and two free-standing popups, out of clickable text
 * entries drawn over the menu screen. Show saves the current palette, loads the pad's picture,
 * lets the subclass Build its entries, draws them and registers Frame, so the shell calls the
 * subclass's Run once per frame. Run polls the mouse and uses Hit to find the clicked entry. It
 * runs that entry's Click action, redraws, and then saves, restores or moves to another pad
 * through Go. Close undoes Show and runs only once; the cheat warning and tutorial popup keep
 * their own image lists and are polled through their own Frame methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Base of every pad. It holds the entry list, the images drawn beside it and the palette to
/// restore, and it hides the two editions' differences in picture numbers, fonts, settings and pad
/// numbers behind one interface for the subclasses.
/// </summary>
public abstract class NitroPad
{
    /// <summary>One spot on a pad.</summary>
    protected sealed class Entry
    {
        /// <summary>
        /// Top-left corner in screen pixels, where the text glyph is drawn and where the click box
        /// starts.
        /// </summary>
        public int X;
        public int Y;
        /// <summary>
        /// Index handed to Font, so the same index can mean a different font in each edition.
        /// </summary>
        public int Font;
        /// <summary>
        /// A number a click handler can read back: the options menu keeps its result code here, and
        /// the Check boxes keep their bit.
        /// </summary>
        public int Value;
        /// <summary>
        /// Called again on every Redraw, so text that reads live settings stays current. Null or
        /// empty text draws nothing but still leaves a click box.
        /// </summary>
        public Func<string> Text;
        /// <summary>
        /// Hit never returns an entry with no Click, so labels are not clickable.
        /// </summary>
        public Action Click;
        /// <summary>
        /// Glyph for the current text; Redraw destroys it and makes a new one.
        /// </summary>
        public ShellImage Glyph;
        /// <summary>
        /// Click box size, worked out by Redraw from Width and Height or from the font. It stays
        /// zero until the first Redraw, so Contains matches nothing before then.
        /// </summary>
        public int BoxWidth;
        public int BoxHeight;
        /// <summary>
        /// A fixed box size, or -1 to measure: for -1, Redraw uses the font's text width and its
        /// line height.
        /// </summary>
        public int Width = -1;
        public int Height = -1;
        /// <summary>
        /// Every entry shares the one static table unless a caller assigns another.
        /// </summary>
        public byte[] Colors = PadColors;

        /// <summary>
        /// The box is half-open: with X 202 and BoxWidth 100, x from 202 to 301 hits and 302 does
        /// not.
        /// </summary>
        public bool Contains(int x, int y) => X <= x && x < X + BoxWidth && Y <= y && y < Y + BoxHeight;
    }

    /// <summary>
    /// The colour table pad text is drawn with: index 0 maps to 255 and index 1 to 200.
    /// </summary>
    private static byte[] MakePadColors()
    {
        byte[] c = ShellText.IdentityExcept(0, 255);
        c[1] = 200;
        return c;
    }

    private static readonly byte[] PadColors = MakePadColors();

    /// <summary>
    /// Kept in insertion order, which is also the order Hit tests them in, so where boxes overlap
    /// the entry added first wins.
    /// </summary>
    protected readonly List<Entry> Entries = new List<Entry>();
    protected readonly ShellMain Shell;

    /// <summary>
    /// Shell item number of the background picture, already moved to the other edition's numbering
    /// by the constructor.
    /// </summary>
    private readonly int picture;
    /// <summary>
    /// Images from AddImage and AddText. Redraw leaves them alone; only ClearExtras and Close
    /// remove them.
    /// </summary>
    private readonly List<ShellImage> extras = new List<ShellImage>();
    private ShellImage background;
    /// <summary>
    /// The palette in force before Show loaded the picture's; Close puts it back.
    /// </summary>
    private Color32[] palette;
    /// <summary>
    /// Makes Close run once, since both the shell's stop call and a pad change can reach it.
    /// </summary>
    private bool closed;

    protected NitroPad(ShellMain shell, int picture)
    {
        Shell = shell;
        // For example, outside Nitro the options menu's picture 3 becomes 5, and the credits' 10
        // becomes 14.
        this.picture = picture;
        // Interstate '76 has the same pictures two items on, the credits' four (inferred from the
        // items both games name).
        if (!MechWarriorGames.IsNitro) this.picture = picture + (picture < 10 ? 2 : 4);
    }

    /// <summary>The edition's shell font.</summary>
    protected static VfxFont Font(int index) => MechWarriorGames.IsNitro ? NitroShell.Font(index) : I76Shell.Font(index);

    /// <summary>Each edition keeps its options under its own keys.</summary>
    protected static void SaveSettings()
    {
        // This only writes the edition's settings out and is called from the Done buttons; loading
        // happens in the options menu's Build.
        if (MechWarriorGames.IsNitro) NitroSettings.Save(); else I76Settings.Save();
    }

    /// <summary>
    /// Adds the pad's entries. Show calls it once, before the first Redraw.
    /// </summary>
    protected abstract void Build();

    /// <summary>
    /// Called by Frame on each shell frame while the pad is registered. It reads the mouse and
    /// keyboard and decides whether to leave.
    /// </summary>
    protected abstract void Run();

    protected Entry Add(int x, int y, int font, Func<string> text, Action click = null, int value = 0,
                        int width = -1, int height = -1)
    {
        // Nothing is drawn here; the entry gets its glyph and click box at the next Redraw.
        Entry entry = new Entry { X = x, Y = y, Font = font, Text = text, Click = click, Value = value,
                                  Width = width, Height = height };
        Entries.Add(entry);
        return entry;
    }

    /// <summary>Non-interactive text.</summary>
    protected Entry Label(int x, int y, int font, string text) => Add(x, y, font, () => text);

    /// <summary>Draw this pad over the screen.</summary>
    public void Show()
    {
        // The current palette must be read before LoadPalette puts the picture's palette in, or
        // Close would have nothing to restore.
        palette = Shell.View.GetPalette();
        background = Shell.View.LoadPalette(Shell.Database, picture, Shell.View.MenuScreen);
        // Build must come before Redraw, because Redraw only draws what is already in Entries.
        Build();
        Redraw();
        // Recorded as the open pad; Close clears it only if it still points at this pad.
        NitroOptions.Open = this;
        // From here on the shell calls Frame every frame. Opened runs last, so a subclass's sound
        // or music starts only once the pad is up.
        Shell.RegisterMenuFunction(Frame);
        Opened();
    }

    protected virtual void Opened() { }

    /// <summary>Draw or refresh every entry, and the box each one is clicked in.</summary>
    protected void Redraw()
    {
        foreach (Entry entry in Entries)
        {
            if (entry.Glyph != null)
            {
                // Each pass drops the old glyph first, so glyphs do not pile up when the text
                // changes.
                UnityEngine.Object.Destroy(entry.Glyph.gameObject);
            }
            entry.Glyph = null;
            string text = entry.Text?.Invoke();
            VfxFont font = Font(entry.Font);
            // A missing font or empty text leaves the entry without a glyph, but the entry stays
            // in Entries and stays clickable.
            if (font != null && !string.IsNullOrEmpty(text))
            {
                entry.Glyph = ShellText.AddTo(Shell.View.MenuScreen, font, entry.X, entry.Y, text, entry.Colors);
            }
            // An explicit width wins; otherwise the box takes the drawn text's width, or 0 when
            // there is no font or the text is null. This is why invisible click areas such as the
            // check boxes pass a fixed width.
            entry.BoxWidth = entry.Width >= 0 ? entry.Width : font != null && text != null ? font.TextWidth(text) : 0;
            // The height is the font's line height unless one is given, so a text box spans one
            // line.
            entry.BoxHeight = entry.Height >= 0 ? entry.Height : font != null ? font.Height : 0;
        }
    }

    /// <summary>
    /// Tests entries in list order and returns the first clickable one whose box holds the point,
    /// or null when none does.
    /// </summary>
    protected Entry Hit(int x, int y)
    {
        foreach (Entry entry in Entries)
        {
            if (entry.Click != null && entry.Contains(x, y))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>Extra ink over the screen: images and strings the entries themselves do not keep.</summary>
    protected ShellImage AddImage(VfxImage image, int x, int y, string name)
    {
        // Drawn at once and tracked in extras, unlike entries, which wait for Redraw.
        ShellImage glyph = ShellImage.Add(Shell.View.MenuScreen, image, x, y, name, null);
        extras.Add(glyph);
        return glyph;
    }

    protected void AddText(int font, int x, int y, string text, byte[] colors)
    {
        VfxFont fontObject = Font(font);
        // Nothing is added when the font is missing or the text is empty, so callers need not
        // check.
        if (fontObject != null && !string.IsNullOrEmpty(text))
        {
            extras.Add(ShellText.AddTo(Shell.View.MenuScreen, fontObject, x, y, text, colors));
        }
    }

    protected void ClearExtras()
    {
        // The null checks skip images that have already been destroyed. The list is cleared
        // afterwards, so a second call does nothing.
        foreach (ShellImage glyph in extras)
        {
            if (glyph != null)
            {
                UnityEngine.Object.Destroy(glyph.gameObject);
            }
        }
        extras.Clear();
    }

    protected static bool Escape
    {
        get
        {
            // No keyboard reads as no Escape rather than throwing.
            Keyboard keyboard = CheatCodes.GameKeyboard;
            return keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
        }
    }

    private void Frame(bool running)
    {
        // The shell passes false when it stops the menu; the pad then closes and redraws the
        // screen underneath.
        if (!running)
        {
            Close(true);
            return;
        }
        Run();
    }

    /// <summary>Take the pad down and give the screen its palette back.</summary>
    internal void Close(bool toScreen)
    {
        if (closed)
        {
            return;
        }
        // Set before any teardown, so a repeated call returns at once.
        closed = true;
        // Unregistered first, so Run is not called again on a pad whose images are gone.
        Shell.UnregisterMenuFunction(Frame);
        if (NitroOptions.Open == this)
        {
            NitroOptions.Open = null;
        }
        foreach (Entry entry in Entries)
        {
            if (entry.Glyph != null)
            {
                UnityEngine.Object.Destroy(entry.Glyph.gameObject);
            }
        }
        ClearExtras();
        if (background != null)
        {
            UnityEngine.Object.Destroy(background.gameObject);
        }
        // The subclass teardown runs after the pad's own images are gone but before the palette is
        // restored.
        Closed();
        Shell.View.SetPalette(palette);
        // Go passes false because another pad follows. Frame passes true, so both options classes
        // redraw the screen that was under the pad.
        if (toScreen)
        {
            NitroOptions.RedrawScreen(Shell);
            I76Options.RedrawScreen(Shell);
        }
    }

    protected virtual void Closed() { }

    /// <summary>Change pad.</summary>
    protected void Go(int menu)
    {
        // Interstate '76 numbers the same pads one on, past its save-bookmark pad, and closes only
        // its own.
        if (!MechWarriorGames.IsNitro)
        {
            // For example, Go(3) here opens I76 pad 4, while the options menu's own number is
            // swapped for the I76 one.
            Close(false);
            I76Options.Go(Shell, menu == NitroOptions.OptionsMenu ? I76Options.OptionsMenu : menu + 1);
            return;
        }
        // In Nitro the number passes through unchanged.
        NitroOptions.Go(Shell, menu);
    }

    // Greedy word wrap; the font knows how wide it prints.
    internal static List<string> Wrap(VfxFont font, string text, int width)
    {
        // Splits on single spaces, so two spaces in a row give an empty word. A word wider than
        // width still gets a line of its own, since a break is made only when the line already
        // holds something. With width 100, if "Do you" fits and "Do you wish" does not, "Do you"
        // is emitted and "wish" starts the next line.
        List<string> lines = new List<string>();
        string line = "";
        foreach (string word in text.Split(' '))
        {
            string next = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && font.TextWidth(next) > width)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = next;
            }
        }
        // Empty text comes back as an empty list, and callers then draw nothing.
        if (line.Length > 0)
        {
            lines.Add(line);
        }
        return lines;
    }
}

/// <summary>
/// The 640 wide option menu, whose seven rows and Done button dispatch the pads.
/// </summary>
public sealed class NitroOptionsMenu : NitroPad
{
    // The sound played when the menu opens; Interstate '76's is seven items on (inferred).
    private static int OpenSound => MechWarriorGames.IsNitro ? 65 : 72;

    /// <summary>
    /// Opening sound, which stays null when its item is missing.
    /// </summary>
    private ShellSample sound;
    /// <summary>
    /// Value of the last clicked entry. Each row's click copies its own Value here, and Run maps
    /// that value to a pad.
    /// </summary>
    private int result;

    public NitroOptionsMenu(ShellMain shell) : base(shell, 3) { }

    protected override void Build()
    {
        // Settings are loaded each time the menu is built, so the pads opened from it start from
        // what Load reads.
        if (MechWarriorGames.IsNitro) NitroSettings.Load(); else I76Settings.Load();
        Option(202, 119, "Play Options", 1);
        Option(202, 142, "Graphic Detail", 2);
        Option(202, 165, "Audio Control", 3);
        Option(202, 211, "Control Configuration", 4);
        Option(202, 234, "Modem Setup", 5);
        Option(202, 280, "Credits", 6);
        Option(202, 326, "Exit Interstate '76", 7);
        Entry done = null;
        // done is captured before Add assigns it, but a click can only run after Add returns, so
        // the lambda sees the entry. Width 100 with height -1 gives a box 100 pixels wide and one
        // line high.
        done = Add(402, 438, 4, () => "Done", () => result = done.Value, 8, 100);
    }

    private void Option(int x, int y, string text, int value)
    {
        Entry entry = null;
        // Same capture pattern as Done; the width and height of -1 size the box to the text.
        entry = Add(x, y, 3, () => text, () => result = entry.Value, value, -1, -1);
    }

    protected override void Opened()
    {
        // A missing item only means no sound; the menu still works.
        byte[] blob = Shell.Database.GetItem(OpenSound);
        if (blob == null)
        {
            return;
        }
        sound = new ShellSample(Shell.gameObject, blob, "Nitro options", SoundMods.Item(Shell.Database, OpenSound));
        sound.SetVolume(100);
        sound.Start();
    }

    protected override void Closed()
    {
        // Null-safe, since no sound is made when the item is missing.
        sound?.Dispose();
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
            {
                return;
            }
            entry.Click();
            // Pad numbers do not follow row order: row 5 opens pad 2 and row 7 opens pad 1.
            switch (result)
            {
                case 1: Go(3); break;  // Play Options
                case 2: Go(4); break;  // Graphic Detail
                case 3: Go(5); break;  // Audio Control
                case 4: Go(6); break;  // Control Configuration
                case 5: Go(2); break;  // Modem Setup
                case 6: Go(8); break;  // Credits
                case 7: Go(1); break;  // Exit Interstate '76
                // Done closes to the screen instead of moving to another pad.
                case 8: Close(true); break;
            }
            return;
        }
        if (Escape)
        {
            Close(true);
        }
    }
}

/// <summary>Play options: two checks, a difficulty, Done and Cancel.</summary>
public sealed class NitroPlayOptions : NitroPad
{
    private const string CheatWarning = "You have chosen an option which will not allow you to advance "
                                      + "in the trip. Do you wish to continue?";

    /// <summary>
    /// Mask 28 covers bits 4, 8 and 16. Arcade Phys. (1) and wiper fluid (32) lie outside it, so
    /// those two checks alone never bring up the warning.
    /// </summary>
    private const int CheatBits = 28;

    private static readonly string[] DifficultyNames = { "Wimp", "Champion", "Badass" };

    /// <summary>
    /// Play options as they were when the pad was made; Cancel writes them back.
    /// </summary>
    private readonly int saved;
    private int result;
    private NitroCheatWarningAsk ask;

    public NitroPlayOptions(ShellMain shell) : base(shell, 7)
    {
        // Read from I76Settings in either edition.
        saved = I76Settings.PlayOptions;
    }

    protected override void Build()
    {
        Check(139, "Arcade Phys.", 1);
        Check(185, "Unlim. Wiper Fluid", 32);
        if (!MechWarriorGames.IsNitro)
        {
            Check(162, "No Salvage Mgmt.", I76Settings.NoSalvageManagement);
            Check(208, "Unlim. Ammo", I76Settings.UnlimitedAmmo);
            Check(231, "Unlim. Armor", I76Settings.UnlimitedArmor);
            Check(254, "Unlim. Chassis Reinf.", I76Settings.UnlimitedChassisReinforcement);
        }
        Label(222, 323, 3, "Difficulty Level");
        // An invisible 300 by 12 click area over the difficulty row. Each click steps the
        // difficulty 0, 1, 2 and back to 0.
        Add(205, 323, 4, () => "", () =>
        {
            I76Settings.Difficulty = I76Settings.Difficulty >= 2 ? 0 : I76Settings.Difficulty + 1;
        }, 0, 300, 12);
        // Clamped so that a stored value outside 0 to 2 still names a difficulty.
        Add(398, 325, 4, () => DifficultyNames[Mathf.Clamp(I76Settings.Difficulty, 0, 2)]);
        Add(350, 438, 4, () => "Done", () => result = 1);
        Add(402, 438, 4, () => "Cancel", () => result = 2);
    }

    private void Check(int y, string text, int bit)
    {
        Label(222, y, 3, text);
        // Each check is a 200 by 12 box that shows x when its bit is set. A click toggles only
        // that bit with XOR, so the other bits are kept.
        Add(205, y + 1, 4, () => (I76Settings.PlayOptions & bit) != 0 ? "x" : "", () =>
        {
            I76Settings.PlayOptions ^= bit;
        }, bit, 200, 12);
    }

    protected override void Run()
    {
        // While the warning is up it takes every click, and the pad's own entries are not tested.
        if (ask != null)
        {
            // -1 means there is no answer yet, so the pad keeps waiting.
            int answer = ask.Frame(Shell.Mouse);
            if (answer < 0)
            {
                return;
            }
            ask = null;
            if (answer == 1)
            {
                Done();
            }
            else
            {
                // No reopens this pad through the options menu's number for Play Options, without
                // saving.
                Go(3);
            }
            return;
        }

        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
            {
                return;
            }
            // Reset before Click, so that only Done and Cancel leave a code; the check and
            // difficulty clicks leave 0.
            result = 0;
            entry.Click();
            // Redrawn right after the click, so a toggled x or a new difficulty name shows at
            // once.
            Redraw();
            if (result == 1)
            {
                // With no bit of the mask set, Done saves at once; otherwise the warning is shown
                // first and Run waits on it.
                if ((I76Settings.PlayOptions & CheatBits) == 0)
                {
                    Done();
                }
                else
                {
                    ask = new NitroCheatWarningAsk(Shell, CheatWarning);
                }
            }
            else if (result == 2)
            {
                I76Settings.PlayOptions = saved;
                Go(0);
            }
            return;
        }
        if (Escape)
        {
            Go(0);
        }
    }

    protected override void Closed()
    {
        // Removes the warning's images if the pad closes while the warning is still up.
        ask?.Close();
    }

    private void Done()
    {
        SaveSettings();
        Go(0);
    }
}


/// <summary>
/// The cheat warning, drawn from frame 10 of the chrome block, with Yes and No buttons.
/// </summary>
public sealed class NitroCheatWarningAsk
{
    /// <summary>
    /// Frame in the NitroListPopup.Shapes block used as the dialog body.
    /// </summary>
    private const int DialogFrame = 0x0A;
    private const int DialogX = 115;
    private const int DialogY = 130;

    private readonly List<ShellImage> images = new List<ShellImage>();

    public NitroCheatWarningAsk(ShellMain shell, string text)
    {
        RectTransform overlay = shell.View.MenuScreen;
        byte[] container = shell.Database.GetItem(NitroListPopup.Shapes);
        // A missing or invalid shape skips the body, but the shadows and text are still drawn.
        if (VfxShape.IsValid(container, DialogFrame))
        {
            images.Add(ShellImage.Add(overlay, VfxShape.Decode(container, DialogFrame,
                out int w, out int h), DialogX, DialogY, "Nitro cheat warning", null));
        }

        // A drop shadow along the bottom of the dialog and down its right edge.
        ShellImage shadow1 = ShellImage.Add(overlay, new VfxImage(410, 6, 15), 121, 350,
            "Nitro warning shadow", null);
        ShellImage shadow2 = ShellImage.Add(overlay, new VfxImage(6, 220, 15), 525, 136,
            "Nitro warning shadow", null);
        // The shadows go into images so that Close removes them too.
        images.Add(shadow1);
        images.Add(shadow2);

        VfxFont font = NitroListPopup.Font;
        if (font == null)
        {
            return;
        }
        int y = 180 - 14;
        foreach (string line in NitroPad.Wrap(font, text, 281))
        {
            images.Add(ShellText.AddTo(overlay, font, 224, y, line, ShellText.DefaultColors));
            y += 15;
        }
    }

    /// <returns>-1 while the question is open; otherwise 0, No, or 1, Yes.</returns>
    public int Frame(ShellMouse mouse)
    {
        if (!mouse.LeftPressed)
        {
            return -1;
        }
        // The mouse is made relative to the dialog corner. Yes spans x 255 to 302 and No spans x
        // 314 to 356, with y tested against the same band for both.
        int x = mouse.X - DialogX;
        int y = mouse.Y - DialogY;
        bool yes = 254 < x && x < 303 && DialogX < y && y < 142;
        bool no = 313 < x && x < 357 && DialogX < y && y < 142;
        // Clicks anywhere else are ignored and the dialog stays up.
        if (!yes && !no)
        {
            return -1;
        }
        // Closes itself before answering, so the caller only drops its reference.
        Close();
        return yes ? 1 : 0;
    }

    public void Close()
    {
        foreach (ShellImage image in images)
        {
            if (image != null)
            {
                UnityEngine.Object.Destroy(image.gameObject);
            }
        }
        // Cleared so that Close can be called again, as the pad's Closed does, without effect.
        images.Clear();
    }
}


/// <summary>Graphic detail: Reset, Done and Cancel. Cancel restores what the pad opened with.</summary>
public sealed class NitroGraphicDetail : NitroPad
{
    /// <summary>
    /// Index 0 is never reached by clicking, because the cycle below wraps from 7 back to 1.
    /// </summary>
    private static readonly string[] Resolutions = { "Error!!", "1600x1200", "1280x1024", "1024x768",
                                                    "800x600", "640x480", "480x360", "320x200" };
    private static readonly string[] NearFar = { "Near", "Medium", "Far" };
    private static readonly string[] OffOn = { "Off", "On" };
    private static readonly string[] LowMediumHigh = { "Low", "Medium", "High" };
    private static readonly string[] LowHigh = { "Low", "High" };
    private static readonly string[] OffLowHigh = { "Off", "Low", "High" };

    private int result;
    /// <summary>
    /// Two separate reads of the settings: before is kept for Cancel, and options is what the
    /// clicks edit.
    /// </summary>
    private readonly byte[] before = NitroSettings.Graphics();
    private readonly byte[] options = NitroSettings.Graphics();

    public NitroGraphicDetail(ShellMain shell) : base(shell, 6) { }

    protected override void Build()
    {
        Label(200, 118, 3, "Screen Resolution");
        Add(397, 118, 0, () => Resolutions[Mathf.Clamp(options[0], 0, 7)], () =>
        {
            // For example, 7 becomes 1 and 3 becomes 4.
            options[0] = (byte)(options[0] + 1 > 7 ? 1 : options[0] + 1);
        });
        Label(200, 141, 3, "Monitor Brightness");
        // Brightness counts from 0 to 10 and wraps to 0; a value of 5 shows as 5.00.
        Add(397, 141, 3, () => $"{options[12]}.00", () => options[12] = (byte)(options[12] + 1 > 10 ? 0 : options[12] + 1));

        Row(187, "Visibility Range", 10, NearFar);
        Row(210, "Clouds", 1, OffOn);
        Row(233, "Horizon Textures", 15, OffOn);
        Row(256, "Terrain Textures", 11, OffOn);
        Row(279, "Terrain Resolution", 7, LowMediumHigh);
        Row(302, "Terrain Detail", 2, LowHigh);
        // The smoke row exists only in Nitro; otherwise its row is left empty.
        if (MechWarriorGames.IsNitro) Row(325, "Smoke", 16, OffOn);
        Row(348, "Object Detail", 9, LowHigh);
        Row(371, "Shadow Detail", 6, OffLowHigh);
        Row(394, "Ext. Instrum. Disp", 14, OffOn);
        Row(417, "Rear Mirror", 13, OffLowHigh);

        Add(288, 438, 4, () => "Reset", () => result = 1);
        Add(350, 438, 4, () => "Done", () => result = 2);
        Add(402, 438, 4, () => "Cancel", () => result = 3);
    }

    /// <summary>
    /// at is the index into the settings array. The shown value is clamped to the list, and a click
    /// steps it, wrapping to 0 once it reaches names.Length. With LowHigh, 1 goes to 0, and an
    /// out-of-range 5 also goes to 0.
    /// </summary>
    private void Row(int y, string text, int at, string[] names)
    {
        Label(200, y, 3, text);
        Add(397, y, 3, () => names[Mathf.Clamp(options[at], 0, names.Length - 1)], () =>
        {
            options[at] = (byte)(options[at] + 1 >= names.Length ? 0 : options[at] + 1);
        });
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
            {
                return;
            }
            result = 0;
            entry.Click();
            // Every click is written straight to the live settings, so changes take effect before
            // Done; Cancel undoes them with before.
            NitroSettings.SetGraphics(options);
            Redraw();
            if (result == 1)
            {
                // Default options, then this pad opens again with them.
                NitroSettings.SetGraphics(NitroSettings.DefaultOptions(200, 0L));
                // Go(4) opens this pad afresh, so its before and options are read again, now from
                // the defaults.
                Go(4);
            }
            else if (result == 2)
            {
                // Done writes the edited settings out.
                SaveSettings();
                Go(0);
            }
            else if (result == 3)
            {
                NitroSettings.SetGraphics(before);
                Go(0);
            }
            return;
        }
        if (Escape)
        {
            Go(0);
        }
    }
}

/// <summary>
/// Audio control: 0 to 10 chips for music, sfx and voice, 0 to 8 for the number of channels.
/// Done saves the settings; Cancel puts the values back.
/// </summary>
public sealed class NitroAudioControl : NitroPad
{
    private int result;
    /// <summary>
    /// Values at construction, kept for Cancel.
    /// </summary>
    private readonly int music = I76Settings.Music;
    private readonly int sfx = I76Settings.Sfx;
    private readonly int voice = I76Settings.Voice;
    private readonly int channels = I76Settings.Channels;

    public NitroAudioControl(ShellMain shell) : base(shell, 4) { }

    protected override void Build()
    {
        Level(140, "Music Level", () => I76Settings.Music, value => I76Settings.Music = value, 10,
              apply: ApplyMusic);
        Level(209, "Sfx Level", () => I76Settings.Sfx, value => I76Settings.Sfx = value, 10,
              apply: ApplySfx);
        Level(278, "Voice Level", () => I76Settings.Voice, value => I76Settings.Voice = value, 10,
              apply: ApplyVoice);
        Level(347, "Number Of Channels", () => I76Settings.Channels, value => I76Settings.Channels = value, 8, null);

        Add(350, 438, 4, () => "Done", () => result = 1);
        Add(402, 438, 4, () => "Cancel", () => result = 2);
    }

    /// <summary>
    /// get and set reach the setting, most is the top level, and apply pushes the level to the live
    /// mixer; a null apply skips that step.
    /// </summary>
    private void Level(int y, string text, Func<int> get, Action<int> set, int most, Action apply)
    {
        Label(204, y, 3, text);
        // The number label cycles from 0 to most and back to 0, showing Off for 0. This click does
        // not call apply.
        Add(400, y, 3, () => get() == 0 ? "Off" : $"{get()}.00", () => set(get() + 1 > most ? 0 : get() + 1));
        // One chip per level, 17 pixels apart: with most set to 10 they run from x 202 to 355. A
        // chip shows x once the level has reached it.
        for (int number = 1; number <= most; number++)
        {
            // Copied so that each closure keeps its own level; the for variable is shared by all
            // iterations.
            int at = number;
            Add(202 + (number - 1) * 17, y + 24, 4, () => get() < at ? "" : "x", () => { set(at); apply?.Invoke(); },
                number, 12, 15);
        }
    }

    private static void ApplyMusic()
    {
        // Levels 0 to 10 become 0 to 1; for example, 7 gives 0.7.
        AudioConfig.Live.redbook = I76Settings.Music / 10f;
    }

    private static void ApplySfx()
    {
        AudioConfig.Live.effects = I76Settings.Sfx / 10f;
    }

    private static void ApplyVoice()
    {
        AudioConfig.Live.cockpit = I76Settings.Voice / 10f;
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
            {
                return;
            }
            result = 0;
            entry.Click();
            Redraw();
            if (result == 1)
            {
                SaveSettings();
                Go(0);
            }
            else if (result == 2)
            {
                // Cancel restores all four values and re-applies the three that have live setters;
                // channels has none.
                I76Settings.Music = music;
                I76Settings.Sfx = sfx;
                I76Settings.Voice = voice;
                I76Settings.Channels = channels;
                ApplyMusic();
                ApplySfx();
                ApplyVoice();
                Go(0);
            }
            return;
        }
        if (Escape)
        {
            Go(0);
        }
    }
}

/// <summary>Exit confirmation: "Are you gonna leave me, Sweetheart?", Yes and No.</summary>
public sealed class NitroExitConfirm : NitroPad
{
    private const string Question = "Are you gonna leave me, Sweetheart?";

    private int result;

    public NitroExitConfirm(ShellMain shell) : base(shell, 5) { }

    protected override void Build()
    {
        VfxFont font = Font(3);
        // Without the font the question stays on one line. Otherwise it is wrapped at 258 pixels,
        // and only the first two lines are drawn, the second 5 pixels further left.
        List<string> lines = font == null ? new List<string> { Question } : Wrap(font, Question, 258);
        if (lines.Count > 0)
        {
            Label(213, 142, 3, lines[0]);
        }
        if (lines.Count > 1)
        {
            Label(208, 164, 3, lines[1]);
        }
        Add(218, 254, 3, () => "Yes", () => result = 1);
        Add(318, 254, 3, () => "No", () => result = 2);
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
            {
                return;
            }
            entry.Click();
            if (result == 1)
            {
                // Yes goes on to pad 7. No goes to pad 0, as the other pads' Done and Cancel do.
                Go(7);
            }
            else if (result == 2)
            {
                Go(0);
            }
            return;
        }
        if (Escape)
        {
            Go(0);
        }
    }
}

/// <summary>
/// Credits: centred lines rolling up and out the top one pixel every 30 milliseconds. Lines that
/// have left the top are not kept.
/// </summary>
public sealed class NitroCredits : NitroPad
{
    // Interstate '76's text is seven items on (inferred).
    private static int Text => MechWarriorGames.IsNitro ? 0x4C : 83;
    /// <summary>
    /// Scroll moves the lines one pixel per 30 ms of unscaled time.
    /// </summary>
    private const int StepMilliseconds = 30;

    private readonly List<Line> lines = new List<Line>();
    /// <summary>
    /// Line pitch: the dashboard font's height plus 2.
    /// </summary>
    private int step;
    /// <summary>
    /// Milliseconds gathered since the last step.
    /// </summary>
    private float clock;
    // Interstate '76's credits at the end of a trip end the trip instead.
    private readonly bool endOfTrip;

    /// <summary>
    /// Credits opened from the menu; the second constructor marks the end-of-trip run.
    /// </summary>
    public NitroCredits(ShellMain shell) : base(shell, 10) { }

    public NitroCredits(ShellMain shell, bool endOfTrip) : this(shell)
    {
        this.endOfTrip = endOfTrip;
    }

    protected override void Build()
    {
        byte[] blob = Shell.Database.GetItem(Text);
        VfxFont red = Font(3);
        VfxFont dashboard = Font(1);
        // With the text or a font missing, no lines are made, so the first Scroll step ends the
        // credits.
        if (blob == null || dashboard == null || red == null)
        {
            return;
        }

        step = dashboard.Height + 2;
        // Lines start at y 480, below the stage, each one pitch lower than the last, and none is
        // drawn until it has risen to 480.
        int y = 480;
        foreach (string wrote in Encoding.ASCII.GetString(blob).Split('\n'))
        {
            // Lines are split on \n and a trailing \r is dropped, so both line endings give the
            // same text.
            string text = wrote.TrimEnd('\r');
            // Centred on x 320 by the red font's width; for example, a 100-pixel line starts at
            // 270.
            lines.Add(new Line { X = 320 - red.TextWidth(text) / 2, Y = y, Text = text });
            y += step;
        }
    }

    protected override void Opened()
    {
        // The credits music starts once the pad is up, and Closed puts the shell track back.
        I76Music.Play(MechWarriorGames.IsNitro ? 4 : I76Music.CreditsTrack, false);
    }

    protected override void Closed()
    {
        // Destroys the line glyphs still on stage, because the base Close only knows Entries and
        // extras.
        foreach (Line line in lines)
        {
            if (line.Glyph != null)
            {
                UnityEngine.Object.Destroy(line.Glyph.gameObject);
            }
        }
        I76Music.Play(MechWarriorGames.IsNitro ? 10 : I76Music.ShellTrack, true);
    }

    protected override void Run()
    {
        // A click or Escape ends the credits early. Scroll is not called on that frame because ||
        // stops at the first true.
        if (Shell.Mouse.LeftPressed || Escape || Scroll())
        {
            if (endOfTrip)
            {
                // At the end of a trip the pad closes without redrawing the options screen, and
                // I76Trip takes over.
                Close(false);
                I76Trip.CreditsEnded(Shell);
                return;
            }
            Go(0);
        }
    }

    /// <returns>True once every line is off the stage.</returns>
    private bool Scroll()
    {
        clock += Time.unscaledDeltaTime * 1000f;
        if (clock < StepMilliseconds)
        {
            return false;
        }
        // Reset to 0, so time beyond 30 ms in a long frame is dropped and at most one pixel is
        // moved per frame.
        clock = 0;

        if (lines.Count == 0)
        {
            return true;
        }

        VfxFont font = Font(1);
        for (int at = 0; at < lines.Count; at++)
        {
            Line line = lines[at];
            line.Y--;
            // Once a line is a whole pitch above the top it is destroyed and removed; at-- keeps
            // the next line from being skipped.
            if (line.Y < -step)
            {
                if (line.Glyph != null)
                {
                    UnityEngine.Object.Destroy(line.Glyph.gameObject);
                }
                lines.RemoveAt(at--);
                continue;
            }
            if (line.Y > 480 || line.Text.Length == 0)
            {
                continue; // below the stage (nothing drawn yet) or a blank line
            }
            // A glyph is made on the first frame a line is on stage, and moved after that.
            if (line.Glyph == null)
            {
                line.Glyph = ShellText.AddTo(Shell.View.MenuScreen, font, line.X, line.Y, line.Text, ShellText.DefaultColors);
            }
            else
            {
                line.Glyph.MoveTo(line.X, line.Y);
            }
        }
        return false;
    }

    private sealed class Line
    {
        public int X;
        public int Y;
        public string Text;
        public ShellImage Glyph;
    }
}

/// <summary>
/// A tutorial popup drawn over the overlay and waited on until the player clicks inside its box.
/// </summary>
public sealed class NitroTutorialPopup
{
    /// <summary>
    /// Popup corner; the box and text positions are relative to it.
    /// </summary>
    private const int Left = 179;
    private const int Top = 194;

    private readonly List<ShellImage> images = new List<ShellImage>();
    private readonly int boxX;
    private readonly int boxY;
    private readonly int boxWidth;
    private readonly int boxHeight;

    /// <summary>
    /// The box is the clickable area, given relative to Left and Top. p_frame picks the shape
    /// frame, and p_text is optional.
    /// </summary>
    public NitroTutorialPopup(ShellMain p_shell, int p_frame, int p_boxX, int p_boxY, int p_boxWidth, int p_boxHeight,
                              string p_text = null)
    {
        boxX = p_boxX;
        boxY = p_boxY;
        boxWidth = p_boxWidth;
        boxHeight = p_boxHeight;

        // Unlike the pads, this draws on View.Overlay.
        RectTransform overlay = p_shell.View.Overlay;
        byte[] container = p_shell.Database.GetItem(NitroListPopup.Shapes);
        if (VfxShape.IsValid(container, p_frame))
        {
            images.Add(ShellImage.Add(overlay, VfxShape.Decode(container, p_frame, out int w, out int h),
                Left, Top, $"Nitro popup {p_frame:x}", null));
        }

        if (p_text != null)
        {
            VfxFont font = NitroListPopup.Font;
            if (font != null)
            {
                // Text starts at x 199, y 214, wrapped at 282 pixels, with 18 pixels per line.
                int line = 214;
                foreach (string wrote in NitroPad.Wrap(font, p_text, 282))
                {
                    images.Add(ShellText.AddOverlayText(font, Left + 20, line, wrote, ShellText.DefaultColors));
                    line += 18;
                }
            }
        }

        // A drop shadow along the bottom of the popup and down its right edge.
        images.Add(ShellImage.Add(overlay, new VfxImage(282, 6, 15), Left + 6, Top + 92, "I76 popup shadow", null));
        images.Add(ShellImage.Add(overlay, new VfxImage(6, 92, 15), Left + 282, Top + 6,
            "I76 popup shadow", null));
    }

    /// <returns>True once the player has clicked inside the box, and the popup is closed.</returns>
    public bool Frame(ShellMouse p_mouse)
    {
        if (!p_mouse.LeftPressed)
        {
            return false;
        }
        int x = p_mouse.X - Left;
        int y = p_mouse.Y - Top;
        // Edges are exclusive: with boxX 10 and boxWidth 50, only x 11 to 59 count.
        if (x <= boxX || boxX + boxWidth <= x || y <= boxY || boxY + boxHeight <= y)
        {
            return false;
        }
        // Closes itself before returning true, so the caller only stops polling.
        Close();
        return true;
    }

    public void Close()
    {
        foreach (ShellImage image in images)
        {
            if (image != null)
            {
                UnityEngine.Object.Destroy(image.gameObject);
            }
        }
        // Cleared so a later Close does nothing.
        images.Clear();
    }
}
