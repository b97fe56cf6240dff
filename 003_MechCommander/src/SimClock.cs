using Demech2;

/// <summary>
/// The shared simulation timeline. <see cref="Current"/> and <see cref="Delta"/>
/// are counted in game ticks, <see cref="TicksPerSecond"/> of them per second of
/// wall time, and move in whole steps of <see cref="StepTicks"/>. Between steps
/// <see cref="Advance"/> publishes how far wall time has carried the view, and
/// <see cref="Alpha"/> blends rendered state across the current step.
/// </summary>
public static class SimClock
{
    /// <summary>
    /// 181 ticks per second of wall time; one step of 18 ticks is about a tenth of a second.
    /// </summary>
    public const int TicksPerSecond = 181;
    public const int StepTicks = 18;

    /// <summary>
    /// Negative means no origin yet; the next Advance adopts its wall time as the target's
    /// position (tick 0 after a restart).
    /// </summary>
    static double s_origin = -1;
    static double s_target;
    static double s_lastTarget;
    // Ticks published and then taken back by DropBacklog, less any position the
    // target was rebased to by JumpTo, SetCurrent or EndNet. Dropped ticks were never
    // simulated, so the wall-clock target must not count them either.
    static double s_dropped;
    // How fast a net-driven clock runs against wall time; 1.0 is real time.
    public static double Rate = 1.0;
    // Wall time already credited to a net-driven target.
    static double s_lastNow = -1;

    /// <summary>
    /// A net match is running, so <see cref="Advance"/> credits the elapsed
    /// wall time at <see cref="Rate"/> instead of measuring from the origin.
    /// </summary>
    public static bool NetDriven;
    /// <summary>
    /// Stepping stops while the picture keeps coasting through <see cref="RenderTicks"/>.
    /// </summary>
    public static bool Held;

    /// <summary>
    /// How many times the timeline has been restarted or moved without running
    /// a step: bumped by <see cref="Restart"/>, <see cref="JumpTo"/> and
    /// <see cref="SetCurrent"/>.
    /// </summary>
    public static int Generation { get; private set; }

    // -- Current / Delta: the authoritative timeline ------------------------
    //
    // These write through to Clock.g_currentClock / g_deltaTime so that the
    // simulation and these hooks can never disagree about what tick it is --
    // there is exactly one clock.
    public static int Current
    {
        get { return Clock.g_currentClock; }
        private set { Clock.g_currentClock = value; }
    }

    public static int Delta
    {
        get { return Clock.g_deltaTime; }
        private set { Clock.g_deltaTime = value; }
    }

    // -- Rendering coast ---------------------------------------------------

    /// <summary>
    /// How far the view has progressed through the current step: 0 at
    /// <see cref="Current"/>, 1 at the next one, clamped to that range.
    /// </summary>
    public static float Alpha
    {
        get
        {
            // Example: Current 36 and target 45 give (45 - 36) / 18 = 0.5, halfway through the
            // step.
            float f_alpha = (float)((s_target - Current) / StepTicks);
            // Clamped because the target can run several steps ahead of Current, or sit behind it
            // after a jump.
            return (f_alpha < 0f) ? 0f : ((f_alpha > 1f) ? 1f : f_alpha);
        }
    }

    /// <summary>
    /// The published position of the timeline in (fractional) game ticks.
    /// </summary>
    public static float RenderTicks { get { return (float)s_target; } }

    /// <summary>
    /// Fractional ticks the published position moved in the last
    /// <see cref="Advance"/>, never negative.
    /// </summary>
    public static float FrameDelta { get; private set; }

    /// <summary>The published position rounded down to a whole tick.</summary>
    public static int RenderClock { get { return (int)s_target; } }

    // -- Advance: publish the position from wall time ------------------------

    /// <summary>Whole ticks crossed by the last <see cref="Advance"/>, never negative.</summary>
    public static int FrameTicks { get; private set; }

    /// <summary>Reset to t=0.</summary>
    public static void Restart()
    {
        // Cleared to -1 so the next Advance takes its wall time as the new origin instead of
        // counting time that passed before the restart.
        s_origin = -1;
        s_target = s_lastTarget = s_dropped = 0;
        // Cleared as well, so a net-driven clock does not credit the gap since its last call.
        s_lastNow = -1;

        Current = 0;
        Delta = 0;
        FrameDelta = 0.0f;
        FrameTicks = 0;

        // Generation only grows; callers compare it with a saved value to tell that the timeline
        // was reset.
        ++Generation;
    }

    public static void Advance()
    {
        Advance(UnityEngine.Time.timeAsDouble);
    }

    /// <summary>
    /// Advance against an explicit wall time in seconds.
    /// </summary>
    public static void Advance(double p_now)
    {
        // The first call after a restart or rebase fixes the origin, so it publishes a zero FrameDelta.
        if (s_origin < 0)
            s_origin = p_now;

        if (NetDriven)
        {
            // Credit only the wall time elapsed since the last call, scaled by Rate.
            if (s_lastNow < 0) s_lastNow = p_now;
            // Example: 0.05 s at Rate 1.0 adds 0.05 * 181 = 9.05 ticks; at Rate 0.9 it adds 8.145.
            s_target += (p_now - s_lastNow) * TicksPerSecond * Rate;
            s_lastNow = p_now;
        }
        else
            s_target = (p_now - s_origin) * TicksPerSecond - s_dropped;

        // Clamped at zero because a jump or drop can move the target backwards.
        FrameDelta = (float)System.Math.Max(0, s_target - (double)s_lastTarget);
        // Counts whole-tick boundaries crossed: going from 17.9 to 18.2 gives 1 even though
        // FrameDelta is only 0.3.
        FrameTicks = System.Math.Max(0, (int)s_target - (int)s_lastTarget);
        s_lastTarget = s_target;
    }

    /// <summary>
    /// A full step is due and stepping is not <see cref="Held"/>.
    /// </summary>
    public static bool StepDue { get { return !Held && s_target >= Current + StepTicks; } }

    /// <summary>
    /// Move the timeline to the whole step at or below <paramref name="p_tick"/>
    /// without stepping and restart the render target there.
    /// </summary>
    public static void JumpTo(int p_tick)
    {
        // The double modulo keeps the rounding downward for negative ticks too: -5 becomes -18,
        // not 0.
        p_tick = p_tick - (((p_tick % StepTicks) + StepTicks) % StepTicks);  // whole steps only

        Current = p_tick;
        // The last target moves too, so the next FrameDelta does not count the jump.
        s_target = s_lastTarget = p_tick;
        // The next local Advance takes its wall time as the new origin and carries on from here.
        s_origin = -1;
        s_dropped = -p_tick;
        ++Generation;
    }

    /// <summary>
    /// Return to the plain, locally-driven mode.
    /// </summary>
    public static void EndNet()
    {
        // s_target is kept, so the published position carries on from where the net clock left it.
        NetDriven = Held = false;
        Rate = 1.0;
        s_lastNow = -1;
        s_origin = -1;
        s_dropped = -s_target;
    }

    /// <summary>
    /// Move the timeline to <paramref name="p_tick"/> as if a step had just
    /// ended there, and restart the render target there.
    /// </summary>
    public static void SetCurrent(int p_tick)
    {
        Current = p_tick;
        s_target = s_lastTarget = (double)p_tick;
        s_origin = -1;
        s_dropped = -p_tick;
        // Delta is set as if a full step had just run, which JumpTo does not do.
        Delta = StepTicks;
        ++Generation;
    }

    /// <summary>
    /// Adopt <paramref name="p_tick"/> as the current step without touching the
    /// render target or <see cref="Generation"/>.
    /// </summary>
    public static void SetStepClock(int p_tick)
    {
        // The render target, the drop total and Generation stay as they are, so the view keeps
        // coasting.
        Current = p_tick;
        Delta = StepTicks;
    }

    /// <summary>
    /// Keep the published position within the current step while stepping is
    /// held.
    /// </summary>
    public static void FollowSteps()
    {
        if (s_target < Current)
            s_target = s_lastTarget = Current;
        // Kept just under the next step so Alpha stays below 1 and StepDue stays false while held.
        if (s_target > Current + StepTicks - 0.001)
            s_target = Current + StepTicks - 0.001;
    }

    /// <summary>Advance one full step.</summary>
    public static void Step()
    {
        Current += StepTicks;
        Delta = StepTicks;
    }

    /// <summary>
    /// Discard the whole steps of backlog between the published position and
    /// <see cref="Current"/>, so they are never simulated.
    /// </summary>
    public static void DropBacklog()
    {
        double f_backlog = s_target - Current;
        // Less than a full step of backlog is left for the next step to use.
        if (f_backlog < StepTicks)
            return;

        // Only whole steps are dropped, so the fraction carries over and Alpha is unchanged.
        // Example: a backlog of 50 drops 36 and keeps 14.
        double f_dropping = f_backlog - (f_backlog % StepTicks);

        // Added to s_dropped so the next local Advance, which measures from the origin, does not
        // publish the dropped ticks again.
        s_dropped += f_dropping;
        s_target -= f_dropping;
        s_lastTarget -= f_dropping;
    }
}
