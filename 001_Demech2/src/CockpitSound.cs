/*
 * Forwards cockpit sound requests to Host.Audio.PlayCockpitSample, with PlaySoundEffect supplying
 * Audio.VoiceScale as the master level and PlaySoundOnce adding a fixed flag value.
 */
namespace Demech2
{
    public static class CockpitSound
    {
        public static void PlaySoundEffect(
            int p_id,
            int p_volume,
            int p_pan,
            int p_rate,
            int p_flags
        )
        {
            PlaySample(p_id, p_volume, Audio.VoiceScale, p_pan, p_flags);
        }

        public static void PlaySample(
            int p_id,
            int p_volume,
            float p_master,
            int p_pan,
            int p_flags
        )
        {
            // A zero or negative volume returns before Host is reached, so such a request plays
            // nothing.
            if (p_volume <= 0)
            {
                return;
            }

            Host.Audio.PlayCockpitSample(
                p_id,
                p_volume,
                p_master,
                p_pan,
                p_flags
            );
        }

        public static void PlaySoundOnce(int p_id, int p_volume, int p_pan, int p_rate)
        {
            PlaySoundEffect(p_id, p_volume, p_pan, p_rate, 1104);
        }
    }
}
