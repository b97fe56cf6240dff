/*
 * Plays the engine sound as one held MIDI note on channel index 15. Start opens the output and
 * sets up the channel, Update bends the pitch and sets the volume, and Stop releases the note.
 * s_lockedChannel is -1 whenever no note is held.
 */
using UnityEngine;
using Demech2;
using static Demech2.Audio;

/// <summary>
/// Player mech engine drone played over MIDI.
/// </summary>
public static class EngineNote
{
    private const int LockChannel = 15;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_lockedChannel = -1;
    }

    public static void Start()
    {
        if (!SoundSettings.EngineNote)
            return;
        // If a note is already held or the MIDI output fails to open, the engine note stays off.
        if (s_lockedChannel >= 0 || !MidiOut.Open())
            return;
        s_lockedChannel = LockChannel;
        // Each status byte is ORed with the channel: 176 is control change, 192 program change,
        // 224 pitch bend and 144 note on.
        MidiOut.Send(s_lockedChannel | 176, 114, 0);
        MidiOut.Send(s_lockedChannel | 192, 3, 0);
        MidiOut.Send(s_lockedChannel | 224, 0, 48);
        MidiOut.Send(s_lockedChannel | 176, 10, 64);
        MidiOut.Send(s_lockedChannel | 176, 7, 0);
        MidiOut.Send(s_lockedChannel | 144, 38, 127);
    }

    public static void Update(uint p_pitch, int p_powerState)
    {
        if (s_lockedChannel < 0)
            return;
        if (!SoundSettings.EngineNote)
        {
            Stop();
            return;
        }
        // Power states of 1 or below skip the update and keep the last pitch and volume.
        if (p_powerState <= 1)
            return;
        // Pitch is multiplied by 4 and offset by 8192; pitch 0 sends the bytes 0 and 32.
        p_pitch <<= 2;
        p_pitch += 8192;
        uint l_fractional = p_pitch & 127u;
        uint l_whole = (p_pitch & 16128u) >> 8;
        MidiOut.Send(s_lockedChannel | 224, (int)l_fractional, (int)l_whole);
        MidiOut.Send(s_lockedChannel | 176, 7, EffectsVolume);
    }

    public static void Stop()
    {
        if (s_lockedChannel < 0)
            return;
        MidiOut.Send(s_lockedChannel | 128, 38, 127);
        s_lockedChannel = -1;
    }

    /// <summary>
    /// Sets the locked voice's level to zero.
    /// </summary>
    public static void Mute()
    {
        if (s_lockedChannel >= 0)
            MidiOut.Send(s_lockedChannel | 176, 7, 0);
    }

    /// <summary>
    /// Converts fixed-point volume to 0–100: 65536 gives 100 and 32768 gives 50.
    /// </summary>
    private static int EffectsVolume => (byte)(Live.EffectsVolume * 100L >> 16);

    private static int s_lockedChannel = -1;
}
