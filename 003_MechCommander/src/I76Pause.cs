using UnityEngine;

// The game's one pause flag. Setting it pauses all audio and the music with it.
public static class I76Pause
{
    /// <summary>
    /// Only Set changes this, so the audio pause and the music always follow the flag.
    /// </summary>
    public static bool On { get; private set; }

    // True while paused, and for the rest of the frame in which the flag changed.
    // UnityEngine.Time.frameCount serves as the clock: it advances once per frame.
    public static bool Holding { get { return On || changedFrame == Time.frameCount; } }

    /// <summary>
    /// -1 never equals Time.frameCount, so Holding stays false until the first change.
    /// </summary>
    private static int changedFrame = -1;

    // Clears the static state at play-mode start, for when Domain Reload is disabled
    // and a pause left on would otherwise never end.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        On = false;
        changedFrame = -1;
    }

    public static void Set(bool p_on)
    {
        // Setting the same value again returns early, so the frame of the last real change is
        // kept.
        if (On == p_on)
        {
            return;
        }
        On = p_on;
        changedFrame = Time.frameCount;
        AudioListener.pause = p_on;
        if (p_on)
        {
            I76Music.Pause();
        }
        else
        {
            I76Music.Resume();
        }
    }
}
