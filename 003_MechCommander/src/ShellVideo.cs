using Smacker;
using UnityEngine;

/// <summary>
/// Smacker clips playing in numbered slots on a shell screen, each at its place among the
/// screen's art, with its sound. A slot's flags: 1 holds the clip on its frame, 32 hides it;
/// the other bits the screens pass (2, 4, 64, 512) change nothing here. Clips that serve as
/// button pictures are held and turned to the frame wanted.
/// </summary>
public static class ShellVideo
{
    public const int Slots = 32;
    const int Held = 1, Hidden = 32;

    sealed class Clip
    {
        public string path;
        public SmackerPlayer movie;
        public AudioSource sound;
        public ShellImage shown;
        public int flags;
        /// <summary>How long a frame shows, from the file's header.</summary>
        public float frameSeconds;
    }

    static readonly Clip[] clips = new Clip[Slots];

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { System.Array.Clear(clips, 0, clips.Length); }

    static Clip At(int slot) { return slot >= 0 && slot < Slots ? clips[slot] : null; }

    /// <summary>The clip SMK/name.smk in the slot, its top left at x, y. Returns the slot, also
    /// when the clip can't be played (the slot then plays nothing). The last argument is not
    /// used.</summary>
    public static int Play(int slot, string name, int x, int y, int flags, int extra = 0)
    {
        Close(slot);
        string path = GameFiles.Video(name);
        SmackerPlayer movie;
        try
        {
            movie = new SmackerPlayer(path, false, true);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("ShellVideo: " + path + " could not be played: " + ex.Message);
            return slot;
        }
        var clip = new Clip { path = path, movie = movie, flags = flags, frameSeconds = FrameSeconds(path) };
        clip.shown = ShellImage.AddTexture(ShellView.Current.Glyphs, movie.Texture, x, y, movie.Texture.width, movie.Texture.height, "Video " + name);
        clip.shown.gameObject.SetActive((flags & Hidden) == 0);
        clip.sound = ShellMain.Instance.gameObject.AddComponent<AudioSource>();
        clip.sound.spatialBlend = 0f;
        movie.PlayAudio(clip.sound);
        clips[slot] = clip;
        return slot;
    }

    /// <summary>Play in the first empty slot; -1 when there is none.</summary>
    public static int PlayInFreeSlot(string name, int x, int y, int flags)
    {
        for (int slot = 0; slot < Slots; slot++)
            if (clips[slot] == null) return Play(slot, name, x, y, flags);
        return -1;
    }

    /// <summary>True while the slot's clip runs: open, not held and not at its end.</summary>
    public static bool IsPlaying(int slot)
    {
        var clip = At(slot);
        return clip != null && (clip.flags & Held) == 0 && !clip.movie.IsFinished;
    }

    /// <summary>The frame time a Smacker file's header gives at 16: milliseconds when positive,
    /// tens of microseconds when negative, a tenth of a second when 0.</summary>
    static float FrameSeconds(string path)
    {
        var header = new byte[20];
        using (var file = GameFs.OpenRead(path)) file.ReadAtLeast(header, header.Length, false);
        int rate = System.BitConverter.ToInt32(header, 16);
        return rate > 0 ? rate / 1000f : rate < 0 ? -rate / 100000f : 0.1f;
    }

    /// <summary>Turns the clip to a frame: it starts over and runs on to the frame's middle.</summary>
    public static void SetFrame(int slot, int frame)
    {
        var clip = At(slot);
        if (clip == null) return;
        clip.movie.Dispose();
        clip.movie = new SmackerPlayer(clip.path, false, true);
        clip.movie.PlayAudio(clip.sound);
        if (frame > 0) clip.movie.Tick((frame + 0.5f) * clip.frameSeconds);
        clip.shown.Show(clip.movie.Texture);
    }

    public static void Show(int slot)
    {
        SetFlags(slot, Hidden, 0);
    }

    /// <summary>Sets the flags under the mask to the value's.</summary>
    public static void SetFlags(int slot, int mask, int value)
    {
        var clip = At(slot);
        if (clip == null) return;
        clip.flags = clip.flags & ~mask | value & mask;
        clip.shown.gameObject.SetActive((clip.flags & Hidden) == 0);
    }

    public static void CloseAll()
    {
        for (int slot = 0; slot < Slots; slot++) Close(slot);
    }

    static void Close(int slot)
    {
        var clip = At(slot);
        if (clip == null) return;
        clips[slot] = null;
        clip.movie.Dispose();
        if (clip.shown != null) Object.Destroy(clip.shown.gameObject);
        if (clip.sound != null) Object.Destroy(clip.sound);
    }

    /// <summary>Moves the running clips on; the shell calls it every frame.</summary>
    internal static void Tick(float deltaTime)
    {
        foreach (var clip in clips)
        {
            if (clip == null || (clip.flags & Held) != 0) continue;
            clip.movie.Tick(deltaTime);
            clip.shown.Show(clip.movie.Texture);
        }
    }
}
