using System.Collections.Generic;

/// <summary>
/// A screen of the Mercenaries shell: its background, sounds, clips, texts and buttons, all
/// taken down together when it goes on to the next screen. Go posts the next screen's id with
/// this screen's own as the sender, for MercsShell to open.
/// </summary>
public abstract class MercsScreen : IShellScreen
{
    /// <summary>The shell's clip slots: a held clip (1) that is hidden (32).</summary>
    const int HeldHidden = 1 | 32;

    readonly int own;
    readonly List<ShellSample> samples = new List<ShellSample>();
    readonly List<ShellImage> texts = new List<ShellImage>();
    /// <summary>Slots of clips closed by CloseVideo, played over by the next Video.</summary>
    readonly Stack<int> freed = new Stack<int>();
    bool closed;

    protected MercsScreen(ShellMain shell, int screenId)
    {
        Shell = shell;
        own = screenId;
    }

    protected ShellMain Shell { get; }

    protected MercsGame Game => MercsGame.Current;

    protected ButtonMenu Menu { get; private set; }

    /// <summary>The screen's frame, while it is up.</summary>
    protected abstract void Tick(float deltaTime);

    /// <summary>The screen is being taken down; its own things go first.</summary>
    protected virtual void OnClose() { }

    public void Background(int item)
    {
        Shell.View.LoadBackground(Shell.Database, item);
    }

    /// <summary>The screen's buttons, their labels in the font item given (-1 for the shell's
    /// button font) and the colour given.</summary>
    public void Buttons(MenuButton[] buttons, int font, int color)
    {
        Menu?.Dispose();
        Menu = new ButtonMenu(font >= 0 ? MercsShell.Font(Shell, font) : null, buttons, buttons.Length, MercsShell.Colors(color));
    }

    /// <summary>A sound of the database at a volume of 0..127; null when the database lacks it.</summary>
    public ShellSample Sample(int item, int volume, bool loop, bool start)
    {
        byte[] data = Shell.Database?.GetItem(item);
        if (data == null || data.Length == 0) return null;
        var sample = new ShellSample(Shell.gameObject, data, "Mercs " + item, SoundMods.Item(Shell.Database, item));
        sample.SetVolume(volume);
        if (loop) sample.EnableLoop();
        if (start) sample.Start();
        samples.Add(sample);
        return sample;
    }

    /// <summary>A clip of the SMK folder at x, y in a slot of its own; the slot, or -1 when all are
    /// taken. The last two arguments are not used.</summary>
    protected int Video(string name, int x, int y, int flags, int extra = 0, object unused = null)
    {
        if (freed.Count > 0) return ShellVideo.Play(freed.Pop(), name, x, y, flags, extra);
        return ShellVideo.PlayInFreeSlot(name, x, y, flags);
    }

    /// <summary>Takes a clip off the screen; its slot serves the next clip.</summary>
    protected void CloseVideo(int slot)
    {
        if (slot < 0) return;
        ShellVideo.SetFlags(slot, HeldHidden, HeldHidden);
        freed.Push(slot);
    }

    protected ShellImage AddText(VfxFont font, int x, int y, string text, byte[] colors)
    {
        var image = ShellText.AddText(font, x, y, text, colors);
        texts.Add(image);
        return image;
    }

    protected void RemoveText(ref ShellImage text)
    {
        if (text != null)
        {
            texts.Remove(text);
            UnityEngine.Object.Destroy(text.gameObject);
        }
        text = null;
    }

    protected void Register()
    {
        Shell.Register(this);
    }

    /// <summary>The button under the pointer, or -1; its label lights while the pointer is on it.</summary>
    protected int Hit()
    {
        return Menu != null ? Menu.HitTest(Shell.Mouse.X, Shell.Mouse.Y) : -1;
    }

    protected bool Clicked => Shell.Mouse.LeftPressed;

    /// <summary>Takes the screen down and asks for the screen given.</summary>
    protected void Go(int screen)
    {
        if (closed) return;
        Close();
        Shell.PostMessage((ShellMessage)screen, (ShellMessage)own);
    }

    /// <summary>Plays the sound, then goes; the shell holds the screens until it ends.</summary>
    protected void PlayThenGo(ShellSample sample, int screen)
    {
        sample?.Start();
        Shell.Block(() => sample != null && sample.IsPlaying, () => Go(screen));
    }

    public void Frame(float deltaTime)
    {
        if (!closed) Tick(deltaTime);
    }

    public void Interrupt(ShellMessage message)
    {
        if (closed) return;
        Close();
        Shell.PostMessage(message, (ShellMessage)own);
    }

    void Close()
    {
        closed = true;
        OnClose();
        Menu?.Dispose();
        Menu = null;
        foreach (var sample in samples) sample.Dispose();
        samples.Clear();
        foreach (var text in texts)
            if (text != null) UnityEngine.Object.Destroy(text.gameObject);
        texts.Clear();
        ShellVideo.CloseAll();
        Shell.View.ClearGlyphs();
        Shell.Unregister(this);
    }
}
