/*
 * Plays world and menu samples through Host.Audio. PlaySoundAt skips any sound whose distance
 * volume is 0 and places the rest at the eye position minus the offset; PlayMenuSound plays at the
 * eye itself.
 */
using UnityEngine;

namespace Demech2
{
    public static class EffectSound
    {
        static int[] VoicePitches => SimTables.VoicePitches;

        public static float PlaySoundAt(
            Vector3 p_offset,
            int p_sound,
            bool p_half,
            bool p_explosion = false
        )
        {
            float distance = p_offset.magnitude;
            if (GetDistanceVolume((int)distance) <= 0)
            {
                return distance;
            }

            RandomSampleRate();
            Host.Audio.PlayWorldSample(
                p_sound,
                p_half ? 0.5f : 1.0f,
                Host.Audio.EyeUnits - p_offset,
                false,
                p_explosion
            );
            return distance;
        }

        public static void PlayMenuSound(int p_sound)
        {
            RandomSampleRate();
            Host.Audio.PlayWorldSample(
                p_sound,
                1.0f,
                Host.Audio.EyeUnits,
                true,
                false
            );
        }

        /// <summary>
        /// Volume falls with the square of distance in hundreds: 30000 → 300 → 90000 → 100 − 36 =
        /// 64. Distance 50000 or more gives 0, under 100 gives 100, and the largest product,
        /// 25000000, fits in an int.
        /// </summary>
        public static int GetDistanceVolume(int p_distance)
        {
            if (p_distance > 50000)
            {
                return 0;
            }

            p_distance /= 100;
            p_distance *= p_distance;
            return 100 - (p_distance * 100) / 250000;
        }

        public static int RandomSampleRate()
        {
            return VoicePitches[SimRandom.Cosmetic.RandomIntBelow(10)];
        }
    }
}
