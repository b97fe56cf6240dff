/// <summary>
/// The MIDI output device. This build has no synthesizer to play through, so the device always
/// opens and takes every message without sounding it.
/// </summary>
public static class MidiOut
{
    public static bool Open() { return true; }

    /// <summary>One short message: a status byte and its two data bytes.</summary>
    public static void Send(int status, int data1, int data2) { }
}
