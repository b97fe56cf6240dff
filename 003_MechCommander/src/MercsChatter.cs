using System;

/// <summary>
/// Radio chatter behind a screen: now and then one of the screen's chatter samples, picked at
/// random (an id listed twice comes twice as often), plays once.
/// </summary>
public sealed class MercsChatter : IDisposable
{
    const int Volume = 30;
    /// <summary>Ticks of quiet between two samples, at 60 a second.</summary>
    const int MinQuiet = 180;
    const int MaxQuiet = 600;

    readonly MercsScreen owner;
    readonly int[] samples;
    readonly Random random = new Random();
    ShellSample playing;
    int quiet;

    public MercsChatter(MercsScreen owner, int[] samples)
    {
        this.owner = owner;
        this.samples = samples;
        quiet = random.Next(MinQuiet, MaxQuiet);
    }

    public void Tick()
    {
        if (playing != null && playing.IsPlaying) return;
        if (--quiet > 0 || samples.Length == 0) return;
        playing?.Dispose();
        playing = owner.Sample(samples[random.Next(samples.Length)], Volume, false, true);
        quiet = random.Next(MinQuiet, MaxQuiet);
    }

    public void Dispose()
    {
        playing?.Stop();
        playing?.Dispose();
        playing = null;
    }
}
