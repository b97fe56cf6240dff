using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SoundConfig = Demech2.Audio;

/// <summary>
/// A standard MIDI file of the shell's database, played to MidiOut on a loop: its tracks merged
/// into one time line, their channel messages sent as their ticks come round at the file's tempo.
/// Channel volumes (controller 7) go out scaled by the MIDI volume of the audio settings.
/// </summary>
public sealed class ShellMidiSequence : IShellSong
{
    /// <summary>Quarter-note length before a tempo event says otherwise: 120 beats a minute.</summary>
    const int DefaultTempo = 500000;

    /// <summary>The sequences not yet disposed, which Tick moves on.</summary>
    static readonly List<ShellMidiSequence> live = new List<ShellMidiSequence>();

    struct Event
    {
        public long Tick;
        public int Status, Data1, Data2;
        /// <summary>Microseconds a quarter note, for a tempo event (Status 0xFF).</summary>
        public int Tempo;
    }

    readonly List<Event> events = new List<Event>();
    readonly int division;
    readonly int[] channelVolume = new int[16];
    int next;
    double tick;
    int tempo = DefaultTempo;
    bool running, started;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { live.Clear(); }

    /// <summary>True when the data is a standard MIDI file.</summary>
    public static bool IsMidi(byte[] data)
    {
        return data != null && data.Length >= 14 && data[0] == 'M' && data[1] == 'T' && data[2] == 'h' && data[3] == 'd';
    }

    public ShellMidiSequence(byte[] data)
    {
        for (int i = 0; i < 16; i++) channelVolume[i] = 100;
        if (!IsMidi(data)) return;
        // A time-code division (top bit set) isn't in quarter notes; it is taken as 96 a quarter.
        int given = Word(data, 12);
        division = (given & 0x8000) == 0 && given > 0 ? given : 96;
        int at = 8 + Long(data, 4);
        while (at + 8 <= data.Length)
        {
            int length = Long(data, at + 4);
            if (length < 0) break;
            if (data[at] == 'M' && data[at + 1] == 'T' && data[at + 2] == 'r' && data[at + 3] == 'k')
                ReadTrack(data, at + 8, System.Math.Min(at + 8 + length, data.Length));
            at += 8 + length;
        }
        // OrderBy is stable, so events of one tick keep their file order.
        var ordered = events.OrderBy(e => e.Tick).ToList();
        events.Clear();
        events.AddRange(ordered);
    }

    static int Word(byte[] data, int at) { return data[at] << 8 | data[at + 1]; }
    static int Long(byte[] data, int at) { return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]; }

    static int Number(byte[] data, ref int at, int end)
    {
        int value = 0;
        while (at < end)
        {
            int b = data[at++];
            value = value << 7 | b & 0x7F;
            if ((b & 0x80) == 0) break;
        }
        return value;
    }

    void ReadTrack(byte[] data, int at, int end)
    {
        long time = 0;
        int status = 0;
        while (at < end)
        {
            time += Number(data, ref at, end);
            if (at >= end) break;
            // Running status: a data byte here repeats the last status.
            if ((data[at] & 0x80) != 0) status = data[at++];
            if (status == 0xFF)
            {
                int type = at < end ? data[at++] : 0;
                int length = Number(data, ref at, end);
                if (type == 0x2F) break;
                if (type == 0x51 && length == 3 && at + 3 <= end)
                    events.Add(new Event { Tick = time, Status = 0xFF, Tempo = data[at] << 16 | data[at + 1] << 8 | data[at + 2] });
                at += length;
                status = 0;
            }
            else if (status == 0xF0 || status == 0xF7)
            {
                at += Number(data, ref at, end);
                status = 0;
            }
            else if (status >= 0x80)
            {
                int kind = status & 0xF0;
                int data1 = at < end ? data[at++] : 0;
                int data2 = kind != 0xC0 && kind != 0xD0 && at < end ? data[at++] : 0;
                events.Add(new Event { Tick = time, Status = status, Data1 = data1, Data2 = data2 });
            }
            else at++;
        }
    }

    public bool IsPlaying => running;

    public void Start()
    {
        next = 0;
        tick = 0;
        tempo = DefaultTempo;
        started = running = MidiOut.Open();
        if (!live.Contains(this)) live.Add(this);
    }

    public void Stop()
    {
        if (!running) return;
        running = false;
        // All notes off on every channel, so nothing hangs while it is stopped.
        for (int channel = 0; channel < 16; channel++) MidiOut.Send(0xB0 | channel, 123, 0);
    }

    public void Resume()
    {
        if (!started) Start();
        else running = true;
    }

    public void Dispose()
    {
        Stop();
        live.Remove(this);
    }

    /// <summary>Sends each channel's volume again at the current MIDI volume.</summary>
    public void ApplyCurrentVolume()
    {
        for (int channel = 0; channel < 16; channel++)
            MidiOut.Send(0xB0 | channel, 7, Scaled(channelVolume[channel]));
    }

    static int Scaled(int volume) { return Mathf.Clamp(Mathf.RoundToInt(volume * SoundConfig.MidiScale), 0, 127); }

    /// <summary>Moves every playing sequence on by the time since the last frame.</summary>
    public static void Tick(float deltaTime)
    {
        foreach (var sequence in live.ToArray()) sequence.Advance(deltaTime);
    }

    void Advance(float deltaTime)
    {
        if (!running || events.Count == 0) return;
        tick += deltaTime * 1000000.0 / tempo * division;
        while (next < events.Count && events[next].Tick <= tick)
        {
            var e = events[next++];
            if (e.Status == 0xFF) tempo = e.Tempo > 0 ? e.Tempo : DefaultTempo;
            else if ((e.Status & 0xF0) == 0xB0 && e.Data1 == 7)
            {
                channelVolume[e.Status & 15] = e.Data2;
                MidiOut.Send(e.Status, 7, Scaled(e.Data2));
            }
            else MidiOut.Send(e.Status, e.Data1, e.Data2);
        }
        // At the end it starts over, carrying the time past the last event.
        if (next >= events.Count)
        {
            tick = System.Math.Max(0, tick - events[events.Count - 1].Tick);
            next = 0;
        }
    }
}
