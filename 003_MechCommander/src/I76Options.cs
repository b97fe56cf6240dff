using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using I76AudioControl = NitroAudioControl;
using I76Credits = NitroCredits;
using I76ExitConfirm = NitroExitConfirm;
using I76GraphicDetail = NitroGraphicDetail;
using I76OptionsMenu = NitroOptionsMenu;
using I76PlayOptions = NitroPlayOptions;

// The pop-up menus the shell shows over its screens, and which one to open.
public static class I76Options
{
    public const int OptionsMenu = 0;
    public const int SaveBookmark = 1;
    public const int ExitConfirm = 2;
    public const int ModemSetup = 3;
    public const int PlayOptions = 4;
    public const int GraphicDetail = 5;
    public const int AudioControl = 6;
    public const int ControlConfig = 7;
    public const int Exit = 8;
    public const int Credits = 9;
    public const int ExitTrip = 10;
    public const int LoadBookmark = 11;

    /// <summary>
    /// Open is the one pop-up currently up, or null. I76Pad.Show sets it and Close clears it.
    /// </summary>
    internal static I76Pad Open;
    public static bool CreditsEndOfTrip;

    /// <summary>
    /// This resets the statics on each play start, because with domain reload off they would
    /// otherwise carry over from the last run.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Open = null;
        CreditsEndOfTrip = false;
    }

    public static void GoFromTrip(ShellMain shell)
    {
        CreditsEndOfTrip = true;
        Go(shell, SaveBookmark);
    }

    // Close whichever menu is open and show the one asked for.
    public static void Go(ShellMain shell, int menu)
    {
        // This has to be read before Close, since Close sets Open to null.
        bool closed = Open != null;
        // Close(false) skips redrawing the screen beneath because another menu, or a screen
        // change, follows straight away.
        Open?.Close(false);
        switch (menu)
        {
            case OptionsMenu:
                new I76OptionsMenu(shell).Show();
                break;
            case ExitConfirm:
                new I76ExitConfirm(shell).Show();
                break;
            case PlayOptions:
                new I76PlayOptions(shell).Show();
                break;
            case GraphicDetail:
                new I76GraphicDetail(shell).Show();
                break;
            case AudioControl:
                new I76AudioControl(shell).Show();
                break;
            case ControlConfig:
                new I76ControlConfig(shell).Show();
                break;
            case SaveBookmark:
                new I76SaveBookmark(shell).Show();
                break;
            case LoadBookmark:
                new I76LoadBookmark(shell).Show();
                break;
            case Exit:
                // Exit and ExitTrip open no pop-up. They post shell messages, and the closed menu
                // is left closed.
                shell.PostMessage(I76Shell.Message(49154), I76Shell.Message(49166));
                break;
            case Credits:
                new I76Credits(shell, false).Show();
                break;
            case ExitTrip:
                shell.PostMessage(I76Shell.Message(49166), I76Shell.Message(49166));
                break;
            default:
                Debug.Log($"I76Options: menu {menu} isn't ported yet");
                // With no menu open before, there is nothing to reopen.
                if (closed)
                    new I76OptionsMenu(shell).Show();
                else
                    RedrawScreen(shell);
                break;
        }
    }

    // Only the main menu has hotspots to redraw; any other screen just waits.
    internal static void RedrawScreen(ShellMain shell)
    {
        if (shell.CurrentScreen is I76MainMenu menu)
            menu.Redraw();
    }
}

// A pop-up menu: a background picture with lines of text, some of them
// clickable, run each frame by the shell while it's up.
public abstract class I76Pad
{
    protected sealed class Entry
    {
        public int X, Y, Font, Value;
        public System.Func<string> Text;
        public System.Action Click;
        public ShellImage Glyph;
        // The box a click is tested against: the text's width and the font's
        // height, unless Width or Height is set.
        public int BoxWidth, BoxHeight;
        public int Width = -1, Height = -1;
        /// <summary>
        /// Every entry shares one table, so changing an entry's colors in place changes them for
        /// all entries.
        /// </summary>
        public byte[] Colors = PadColors;
        public bool Contains(int x, int y) => X <= x && x < X + BoxWidth && Y <= y && y < Y + BoxHeight;
    }

    protected readonly ShellMain Shell;
    protected readonly List<Entry> Entries = new List<Entry>();
    private readonly List<ShellImage> extras = new List<ShellImage>();

    // The palette is saved when the menu shows and put back when it closes.
    private readonly int picture;
    private ShellImage background;
    private Color32[] palette;
    private bool closed;

    private static readonly byte[] PadColors = MakePadColors();

    private static byte[] MakePadColors()
    {
        // This is the identity color map except for the entries ShellText excludes, with color 1
        // drawn as palette entry 200.
        byte[] colors = ShellText.IdentityExcept(0, 255);
        colors[1] = 200;
        return colors;
    }

    protected abstract void Build();

    protected abstract void Run();

    protected I76Pad(ShellMain shell, int picture)
    {
        Shell = shell;
        this.picture = picture;
    }

    protected Entry Add(int x, int y, int font, System.Func<string> text,
        System.Action click = null, int value = 0, int width = -1, int height = -1)
    {
        Entry entry = new Entry { X = x, Y = y, Font = font, Text = text, Click = click, Value = value, Width = width, Height = height };
        Entries.Add(entry);
        return entry;
    }

    protected Entry Label(int x, int y, int font, string text)
        => Add(x, y, font, () => text);

    public void Show()
    {
        // The palette is saved before LoadPalette swaps in the menu picture's colors, so Close can
        // restore it.
        palette = Shell.View.GetPalette();
        background = Shell.View.LoadPalette(Shell.Database, picture, Shell.View.MenuScreen);
        Build();
        Redraw();
        // Open is set only after Build and Redraw, so a Go inside Build would not close this menu.
        I76Options.Open = this;
        // From here on the shell calls Frame every frame until Close unregisters it.
        Shell.RegisterMenuFunction(Frame);
        Opened();
    }

    protected virtual void Opened() { }

    // Draw every entry again and measure the box a click is tested against.
    protected void Redraw()
    {
        foreach (Entry entry in Entries)
        {
            // Redraw can run many times, so the old glyph is destroyed first to avoid stacking
            // copies.
            if (entry.Glyph != null)
                Object.Destroy(entry.Glyph.gameObject);
            entry.Glyph = null;
            string text = entry.Text?.Invoke();
            VfxFont font = I76Shell.Font(entry.Font);
            if (font != null && !string.IsNullOrEmpty(text))
                entry.Glyph = ShellText.AddTo(Shell.View.MenuScreen, font, entry.X, entry.Y, text, entry.Colors);
            // An entry with no font or no text gets a zero-width box and so can never be hit,
            // unless Width is set.
            entry.BoxWidth = entry.Width >= 0 ? entry.Width : font != null && text != null ? font.TextWidth(text) : 0;
            entry.BoxHeight = entry.Height >= 0 ? entry.Height : font != null ? font.Height : 0;
        }
    }

    protected Entry Hit(int x, int y)
    {
        // The first clickable entry in Add order wins where boxes overlap. Entries with no Click
        // are never returned.
        foreach (Entry entry in Entries)
            if (entry.Click != null && entry.Contains(x, y))
                return entry;
        return null;
    }

    protected ShellImage AddImage(VfxImage image, int x, int y, string name)
    {
        ShellImage added = ShellImage.Add(Shell.View.MenuScreen, image, x, y, name);
        extras.Add(added);
        return added;
    }

    protected void AddText(int font, int x, int y, string text, byte[] colors)
    {
        VfxFont f = I76Shell.Font(font);
        if (f != null && !string.IsNullOrEmpty(text))
            extras.Add(ShellText.AddTo(Shell.View.MenuScreen, f, x, y, text, colors));
    }

    protected void ClearExtras()
    {
        foreach (ShellImage image in extras)
            if (image != null)
                Object.Destroy(image.gameObject);
        extras.Clear();
    }

    // Whether Escape was pressed this frame.
    protected static bool Escape
    {
        get
        {
            Keyboard keyboard = CheatCodes.GameKeyboard;
            return keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
        }
    }

    // The shell calls this each frame while the menu is registered; false means
    // the menu is being stopped.
    private void Frame(bool running)
    {
        if (!running)
        {
            Close(true);
            return;
        }
        Run();
    }

    // toScreen redraws the screen beneath once the menu is gone.
    internal void Close(bool toScreen)
    {
        // Close can be reached both from Go and from the shell stopping Frame, and the second call
        // must do nothing.
        if (closed)
            return;
        closed = true;
        Shell.UnregisterMenuFunction(Frame);
        if (I76Options.Open == this)
            I76Options.Open = null;
        foreach (Entry entry in Entries)
            if (entry.Glyph != null)
                Object.Destroy(entry.Glyph.gameObject);
        ClearExtras();
        if (background != null)
            Object.Destroy(background.gameObject);
        // Closed runs before the palette goes back, so subclasses still see the menu's colors.
        Closed();
        Shell.View.SetPalette(palette);
        if (toScreen)
            I76Options.RedrawScreen(Shell);
    }

    protected virtual void Closed() { }

    protected void Go(int menu) => I76Options.Go(Shell, menu);

    // Break a string at spaces so no line is wider than width in the given font.
    internal static List<string> Wrap(VfxFont font, string text, int width)
    {
        List<string> lines = new List<string>();
        string line = "";
        // An empty string gives no lines. A single word wider than width still gets its own line,
        // and repeated spaces give empty words that are joined back with spaces.
        foreach (string word in text.Split(' '))
        {
            string next = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && font.TextWidth(next) > width)
            {
                lines.Add(line);
                line = word;
            }
            else
                line = next;
        }
        if (line.Length > 0)
            lines.Add(line);
        return lines;
    }
}
