using System;
using UnityEngine;

/// <summary>
/// Makes voice sound like it comes over the radio: a band-pass to the radio's narrow band, a
/// drive into a hard clip, hiss while a talker is keyed, and the recorded click when the channel
/// opens and squelch tail when it closes.
/// </summary>
public sealed class RadioProcessor
{
    public sealed class Settings
    {
        /// <summary>The band's edges in Hz.</summary>
        public float LowCut = 300f;
        public float HighCut = 3000f;
        /// <summary>The gain into the clipper, and the level it clips at.</summary>
        public float Drive = 3f;
        public float Clip = 0.5f;
        /// <summary>The hiss's level while the channel is open.</summary>
        public float Noise = 0.02f;
    }

    /// <summary>One second-order section, in the audio cookbook's direct form.</summary>
    private struct Section
    {
        public float b0, b1, b2, a1, a2;
        public float x1, x2, y1, y2;

        public static Section Pass(bool p_high, float p_cut, int p_rate)
        {
            float w = 2f * Mathf.PI * Mathf.Min(p_cut, p_rate * 0.45f) / p_rate;
            float cos = Mathf.Cos(w);
            // A Q of 1/sqrt(2): the flattest band.
            float alpha = Mathf.Sin(w) / (2f * 0.70710678f);
            float a0 = 1f + alpha;
            float side = p_high ? (1f + cos) / 2f : (1f - cos) / 2f;
            return new Section
            {
                b0 = side / a0,
                b1 = (p_high ? -(1f + cos) : 1f - cos) / a0,
                b2 = side / a0,
                a1 = -2f * cos / a0,
                a2 = (1f - alpha) / a0,
            };
        }

        public float Run(float p_x)
        {
            float y = b0 * p_x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1;
            x1 = p_x;
            y2 = y1;
            y1 = y;
            return y;
        }
    }

    private readonly Settings settings;
    private Section highPass, lowPass;
    private int filterRate;
    private uint noiseSeed = 22222;

    private float[] openSample, closeSample;
    private int openRate, closeRate;
    /// <summary>The recording playing over the voice, its rate and read position.</summary>
    private float[] playing;
    private double playingAt, playingStep;

    /// <summary>The volume of the click and the squelch tail.</summary>
    public float PlayerSquelch = 1f;

    public RadioProcessor(Settings p_settings)
    {
        settings = p_settings ?? new Settings();
    }

    /// <summary>A click or squelch tail is still playing.</summary>
    public bool Sounding => playing != null;

    public void SetOpenSample(float[] p_mono, int p_rate)
    {
        openSample = p_mono;
        openRate = p_rate;
    }

    public void SetCloseSample(float[] p_mono, int p_rate)
    {
        closeSample = p_mono;
        closeRate = p_rate;
    }

    /// <summary>The channel opens: the click, played at the output rate.</summary>
    public void Open(int p_rate) => Start(openSample, openRate, p_rate);

    /// <summary>The channel closes: the squelch tail.</summary>
    public void Close(int p_rate) => Start(closeSample, closeRate, p_rate);

    private void Start(float[] p_sample, int p_sampleRate, int p_rate)
    {
        if (p_sample == null || p_sample.Length == 0 || p_sampleRate <= 0 || p_rate <= 0)
            return;
        playing = p_sample;
        playingAt = 0.0;
        playingStep = (double)p_sampleRate / p_rate;
    }

    /// <summary>Stops the click or tail and forgets the filters' history.</summary>
    public void Cancel()
    {
        playing = null;
        highPass.x1 = highPass.x2 = highPass.y1 = highPass.y2 = 0f;
        lowPass.x1 = lowPass.x2 = lowPass.y1 = lowPass.y2 = 0f;
    }

    /// <summary>Runs the radio over p_frames mono samples at p_rate, in place; hiss is added while
    /// p_anyOpen.</summary>
    public void Process(float[] p_mono, int p_frames, int p_rate, bool p_anyOpen)
    {
        if (p_rate <= 0)
            return;
        if (p_rate != filterRate)
        {
            highPass = Section.Pass(true, settings.LowCut, p_rate);
            lowPass = Section.Pass(false, settings.HighCut, p_rate);
            filterRate = p_rate;
        }
        int frames = Math.Min(p_frames, p_mono.Length);
        for (int i = 0; i < frames; i++)
        {
            float v = lowPass.Run(highPass.Run(p_mono[i]));
            v = Mathf.Clamp(v * settings.Drive, -settings.Clip, settings.Clip);
            if (p_anyOpen && settings.Noise > 0f)
                v += settings.Noise * NextNoise();
            if (playing != null)
            {
                v += playing[(int)playingAt] * PlayerSquelch;
                playingAt += playingStep;
                if (playingAt >= playing.Length)
                    playing = null;
            }
            p_mono[i] = v;
        }
    }

    /// <summary>White noise in -1..1 from a small generator of its own, safe on the audio thread.</summary>
    private float NextNoise()
    {
        noiseSeed = noiseSeed * 1664525u + 1013904223u;
        return (noiseSeed >> 8) / 8388608f - 1f;
    }
}
