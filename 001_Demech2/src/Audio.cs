/*
 * Keeps two copies of the sound and display settings: Live, which the options screen edits, and
 * Saved, which Save writes to a 60-byte config file. Load fills Saved from that file or from
 * defaults, syncs its flag bits with the host's saved volumes, then copies it into Live. The
 * settings are addressed by index: 0 effects, 1 voice, 2 music, 3 the Unk0x00 field, 4 the speech
 * flag. Preview changes only Live and the host volumes, Set also persists them, and Restore
 * reverts Live to the stored values. Volumes pass through the host as floats and are exchanged
 * here as 16.16 fixed-point ints.
 */
namespace Demech2;

using UnityEngine;

public static class Audio
{
    private const string FileName = "mw2snd.cfg";
    /// <summary>
    /// Matches the file layout: eleven 32-bit ints at offsets 0 to 40, then a 16-byte driver name
    /// at offset 44.
    /// </summary>
    public sealed class Block
    {
        public int Unk0x00, EffectsVolume, VoiceVolume, MidiVolume, SimFlags;
        public int ObjectTextmaps, TerrainTextmaps, DisplayDetail, ObjectDensity, ExplosionChunks, DisplayBrightness;
        public byte[] VideoDriver = new byte[16];
        /// <summary>
        /// The array is cloned so that Live and Saved never share the driver bytes.
        /// </summary>
        public Block Copy() { Block b = (Block)MemberwiseClone(); b.VideoDriver = (byte[])VideoDriver.Clone(); return b; }
        /// <summary>
        /// 0x10000 is 1.0 in fixed point, and 0b1011 sets flag bits 1, 2 and 8.
        /// </summary>
        public static Block Defaults() => new Block { Unk0x00 = 0x10000, EffectsVolume = 0x10000, VoiceVolume = 0x10000, MidiVolume = 0x10000, SimFlags = 0b1011, ObjectTextmaps = 1, TerrainTextmaps = 1, DisplayDetail = 1, ObjectDensity = 1, ExplosionChunks = 1, DisplayBrightness = 9, VideoDriver = Driver("mcga.dll") };
        /// <summary>
        /// The ASCII name is copied to the front, and the remaining bytes stay zero.
        /// </summary>
        private static byte[] Driver(string p_name) { byte[] b = new byte[16]; System.Text.Encoding.ASCII.GetBytes(p_name).CopyTo(b, 0); return b; }
    }
    public static Block Live = Block.Defaults(), Saved = Block.Defaults();
    public const int Effects = 0, Voice = 1, Music = 2, Midi = 3;
    /// <summary>
    /// Resets the statics when Unity registers subsystems, so values do not carry over between play
    /// sessions when domain reload is off.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { Live = Block.Defaults(); Saved = Block.Defaults(); }
    public static float EffectsScale => Host.Audio.Volume(Effects);
    public static float VoiceScale => Host.Audio.Volume(Voice);
    public static float MusicScale => Host.Audio.Volume(Music);
    public static float MidiScale => Host.Audio.Volume(Midi);
    /// <summary>
    /// 0.5 becomes 32768.
    /// </summary>
    private static int Fixed(float p_scale) => Mathf.RoundToInt(p_scale * 65536);
    /// <summary>
    /// 98304 gives 1.5, which is clamped to 1.0. Negative values give 0.
    /// </summary>
    private static float Scale(int p_value) => Mathf.Clamp01(p_value / 65536f);
    public static bool SpeechOn => (Live.SimFlags & 2) != 0;
    public static void Load()
    {
        byte[] d = Host.Audio.ReadSoundConfigFile(FileName);
        // A file shorter than 44 bytes falls back to the defaults.
        Saved = d != null && d.Length >= 44 ? Parse(d) : Block.Defaults();
        // A voice volume above zero sets bit 2. Music sets or clears bits 4 and 8 together.
        Saved.SimFlags = Host.Audio.SavedVolume(Voice) > 0 ? Saved.SimFlags | 2 : Saved.SimFlags & ~2;
        Saved.SimFlags = Host.Audio.SavedVolume(Music) > 0 ? (Saved.SimFlags | 8 | 4) : (Saved.SimFlags & ~(8 | 4));
        Live = Saved.Copy();
    }
    public static void Save()
    {
        // 11 ints of 4 bytes each plus 16 driver bytes, 60 bytes in all.
        Block b = Saved; byte[] d = new byte[11 * 4 + 16];
        int[] fields = { b.Unk0x00, b.EffectsVolume, b.VoiceVolume, b.MidiVolume, b.SimFlags, b.ObjectTextmaps, b.TerrainTextmaps, b.DisplayDetail, b.ObjectDensity, b.ExplosionChunks, b.DisplayBrightness };
        // BitConverter writes the ints in the machine's byte order. Parse reads them back the same
        // way.
        for (int i = 0; i < fields.Length; i++) System.BitConverter.GetBytes(fields[i]).CopyTo(d, i * 4);
        System.Array.Copy(b.VideoDriver, 0, d, 44, System.Math.Min(16, b.VideoDriver.Length));
        Host.Audio.WriteSoundConfigFile(FileName, d);
    }
    private static Block Parse(byte[] p_data)
    {
        // Offsets past the end of the data read as 0.
        int At(int p_at) => p_at + 4 <= p_data.Length ? System.BitConverter.ToInt32(p_data, p_at) : 0;
        Block b = new Block { Unk0x00 = At(0), EffectsVolume = At(4), VoiceVolume = At(8), MidiVolume = At(12), SimFlags = At(16), ObjectTextmaps = At(20), TerrainTextmaps = At(24), DisplayDetail = At(28), ObjectDensity = At(32), ExplosionChunks = At(36), DisplayBrightness = At(40) };
        if (p_data.Length > 44) System.Array.Copy(p_data, 44, b.VideoDriver, 0, System.Math.Min(16, p_data.Length - 44));
        return b;
    }
    public static int GetSoundSetting(int p_setting)
    {
        switch (p_setting)
        {
            // Setting 3 returns the raw Unk0x00 value, not a scaled volume.
            case 3: return Live.Unk0x00;
            case Effects: return Fixed(EffectsScale);
            case Voice: return Fixed(VoiceScale);
            // Reading the music setting sets bit 8, then starts and pauses the music so a preview
            // can resume it.
            case Music: Live.SimFlags |= 8; Host.Audio.MusicStart(); Host.Audio.MusicPause(); return Fixed(MusicScale);
            case 4: return (Live.SimFlags & 2) != 0 ? 1 : 0;
            default: return 0;
        }
    }
    public static void PreviewSoundSetting(int p_setting, int p_value)
    {
        // Indexes outside 0 to 4 are ignored. Every other setting pauses the music first.
        if (p_setting < 0 || p_setting >= 5) return;
        if (p_setting != Music) Host.Audio.MusicPause();
        switch (p_setting)
        {
            case 3: Live.Unk0x00 = p_value; break;
            // The test sample plays only when the value changed, and it plays at the new volume.
            case Effects: int old = Fixed(EffectsScale); Host.Audio.SetVolume(Effects, Scale(p_value)); if (p_value != old) CockpitSound.PlaySample(Host.Anim.MapSoundId(210), 100, EffectsScale, 64, 592); break;
            case Voice: int v = Fixed(VoiceScale); Host.Audio.SetVolume(Voice, Scale(p_value)); if (p_value != 0) Live.SimFlags |= 2; else Live.SimFlags &= ~2; if (p_value != v) MissionSpeech.PlayVoiceVolumeTest(); break;
            // Music that was silent is restarted before it is resumed.
            case Music: int musicOld = Fixed(MusicScale); Host.Audio.SetVolume(Music, Scale(p_value)); if (p_value != musicOld && musicOld == 0) Host.Audio.MusicStart(); Host.Audio.MusicResume(); break;
        }
    }
    /// <summary>
    /// Host volumes are persisted through SaveVolumes. Flag changes reach the file only when Save
    /// runs later.
    /// </summary>
    public static void SetSoundSetting(int p_setting, int p_value)
    {
        switch (p_setting)
        {
            case 3: Saved.Unk0x00 = Live.Unk0x00 = p_value; break;
            case Effects: Host.Audio.SetVolume(Effects, Scale(p_value)); Host.Audio.SaveVolumes(); break;
            case Voice: Host.Audio.SetVolume(Voice, Scale(p_value)); Host.Audio.SaveVolumes(); if (p_value != 0) Live.SimFlags |= 2; else Live.SimFlags &= ~2; break;
            // 12 is bits 4 and 8, so music on means both bits are set.
            case Music: Host.Audio.SetVolume(Music, Scale(p_value)); Host.Audio.SaveVolumes(); if (p_value != 0) { Saved.SimFlags |= 12; Host.Audio.MusicPause(); } else { Saved.SimFlags &= ~12; Host.Audio.MusicStop(); } Live.SimFlags = Saved.SimFlags; break;
            case 4: if (p_value != 0) Saved.SimFlags |= 2; else Saved.SimFlags &= ~2; Live.SimFlags = Saved.SimFlags; break;
        }
    }
    /// <summary>
    /// Restores only Live and the host volumes from the host's saved volumes. Saved is not changed.
    /// </summary>
    public static void RestoreSoundSetting(int p_setting)
    {
        switch (p_setting)
        {
            case 3: Live.Unk0x00 = Saved.Unk0x00; break;
            case Effects: Host.Audio.SetVolume(Effects, Host.Audio.SavedVolume(Effects)); break;
            case Voice: Host.Audio.SetVolume(Voice, Host.Audio.SavedVolume(Voice)); if (Host.Audio.Volume(Voice) != 0) Live.SimFlags |= 2; else Live.SimFlags &= ~2; break;
            case Music: Host.Audio.SetVolume(Music, Host.Audio.SavedVolume(Music)); if (Host.Audio.Volume(Music) != 0) { Live.SimFlags |= 12; Host.Audio.MusicPause(); } else { Live.SimFlags &= ~12; Host.Audio.MusicStop(); } break;
            case 4: Live.SimFlags = Saved.SimFlags; break;
        }
    }
}
