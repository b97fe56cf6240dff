/// <summary>
/// The I76 world's fixed-step clock. <see cref="Advance"/> adds the render frame's time to a
/// backlog, each <see cref="Tick"/> spends one step of <see cref="FrameDt"/> from it, and
/// <see cref="Alpha"/> is how far the view has come into the next step. The mission clock only
/// moves with the steps, so it stops while the world is paused or frozen.
/// </summary>
public static class I76SimClock
{
    /// <summary>The original's 20 steps a second.</summary>
    public const float DefaultRate = 20f;

    static double s_backlog;
    static double s_clock;

    /// <summary>Seconds per sim step.</summary>
    public static float FrameDt { get; private set; } = 1f / DefaultRate;

    /// <summary>The steps' durations summed, in seconds since the mission started.</summary>
    public static float Accumulated { get; private set; }

    /// <summary>The mission's time in seconds, kept in double so long missions don't drift.</summary>
    public static float MissionClock => (float)s_clock;

    /// <summary>Steps run since the mission started.</summary>
    public static int Frames { get; private set; }

    /// <summary>A whole step of backlog is waiting.</summary>
    public static bool FrameDue => s_backlog >= FrameDt;

    /// <summary>The fraction of the next step the view has reached, 0 to 1.</summary>
    public static float Alpha
    {
        get
        {
            float l_alpha = (float)(s_backlog / FrameDt);
            return l_alpha < 0f ? 0f : l_alpha > 1f ? 1f : l_alpha;
        }
    }

    public static void Restart()
    {
        s_backlog = 0;
        s_clock = 0;
        Accumulated = 0f;
        Frames = 0;
    }

    /// <summary>Adds this render frame's time to the backlog; nothing while the game is paused.</summary>
    public static void Advance()
    {
        if (I76Pause.Holding)
            return;
        s_backlog += UnityEngine.Time.deltaTime;
    }

    /// <summary>Spends one step of the backlog and moves the mission clock on by it.</summary>
    public static void Tick()
    {
        s_backlog -= FrameDt;
        if (s_backlog < 0)
            s_backlog = 0;
        s_clock += FrameDt;
        Accumulated += FrameDt;
        Frames++;
    }

    /// <summary>Drops the whole steps left in the backlog, keeping the fraction so Alpha holds.</summary>
    public static void DropBacklog()
    {
        if (s_backlog >= FrameDt)
            s_backlog %= FrameDt;
    }

    /// <summary>Steps per second; a rate of zero or less is ignored.</summary>
    public static void SetRate(float p_hz)
    {
        if (p_hz <= 0f)
            return;
        FrameDt = 1f / p_hz;
        s_backlog = 0;
    }

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        FrameDt = 1f / DefaultRate;
        Restart();
    }
}
