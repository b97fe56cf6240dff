using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// Session-scoped infrared / enhanced-vision / wireframe state, plus
    /// the generic GetSystemSetting / SetSystemSetting accessors. Changes
    /// go through the setters so side effects (screen fade, sound, the
    /// wireframe mode following EV) run exactly once.
    /// </summary>
    public static class SystemSettings
    {
        /// <summary>
        /// Statics survive between play sessions when domain reload is off, so they are cleared
        /// before scenes load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            InfraredOn = false;
            EnhancedVisionOn = false;
            Wireframe = 0;
        }

        public static bool InfraredOn { get; private set; }
        public static bool EnhancedVisionOn { get; private set; }

        /// Wireframe render mode: 0 = off, else 1 = flat, 2 = smooth.
        /// EV forces a nonzero mode; turning EV off clears it.
        public static int Wireframe { get; private set; }

        /// <summary>
        /// The level is stored first; SetEnhancedVision then keeps it when turning on, or clears it
        /// to 0 when p_level is 0.
        /// </summary>
        public static void SetWireframe(int p_level)
        {
            Wireframe = p_level;
            SetEnhancedVision(p_level != 0);
        }

        /// <summary>
        /// With p_restore false the flags are cleared directly, so no EV-off side effects run for a
        /// state that was on.
        /// </summary>
        public static void Reset(bool p_restore)
        {
            // turn enhanced vision off properly before the state is cleared
            if (EnhancedVisionOn && p_restore)
                SetEnhancedVision(false);
            InfraredOn = false;
            EnhancedVisionOn = false;
            Wireframe = 0;
            // Runs on every reset, whether or not EV was on.
            Host.Cockpit.ResetEnhancedVision();
        }

        /// Setting ids: 166 = infrared, 167 = enhanced vision,
        /// 19 = HUD shown, 64 = override shutdown, 60 = auto eject.
        public static int GetSystemSetting(int p_id)
        {
            // Unknown ids read as 0.
            switch (p_id)
            {
                case 166: return InfraredOn ? 1 : 0;
                case 167: return EnhancedVisionOn ? 1 : 0;
                // Without a current cockpit the HUD counts as hidden.
                case 19: return Cockpit.Current != null && Cockpit.Current.ShowHud ? 1 : 0;
                case 64: return Cockpit.OverrideShutdown ? 1 : 0;
                case 60: return SimMain.g_autoEject ? 1 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Any nonzero value means on; unknown ids are ignored.
        /// </summary>
        public static void SetSystemSetting(int p_id, int p_value)
        {
            switch (p_id)
            {
                case 166:
                    SetInfrared(p_value != 0);
                    break;
                case 167:
                    if (p_value != 0)
                    {
                        SetEnhancedVision(true);
                        // The cockpit sound plays on every request to turn EV on, even when it was
                        // already on and the setter returned early.
                        MissionSpeech.PlayCockpitSound(27, 1);
                    }
                    else
                    {
                        SetEnhancedVision(false);
                    }
                    break;
                case 19:
                    if (Cockpit.Current != null)
                        Cockpit.Current.ShowHud = p_value != 0;
                    break;
                case 64:
                    Cockpit.OverrideShutdown = p_value != 0;
                    break;
                case 60:
                    // Auto eject is written through the host cockpit, while GetSystemSetting reads
                    // SimMain.g_autoEject.
                    Host.Cockpit.SetAutoEject(p_value != 0);
                    break;
            }
        }

        public static void SetInfrared(bool p_on)
        {
            // Repeated requests with the current value do nothing, so the fade and sounds never
            // repeat.
            if (InfraredOn == p_on)
                return;

            if (p_on)
            {
                // a damaged radar keeps infrared from coming on
                if (Cockpit.Current != null && Cockpit.Current.RadarDamage >= 1)
                    return;
                InfraredOn = true;
                // The fade uses palette 12 to turn infrared on and palette 0 to turn it off, both
                // with 181 as the second argument.
                ScreenFlash.FadeToBasePalette(12, 181);
                CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(178), 100, 64, 5, 80);
                MissionSpeech.PlayCockpitSound(28, 1);
            }
            else
            {
                InfraredOn = false;
                ScreenFlash.FadeToBasePalette(0, 181);
            }
        }

        public static void SetEnhancedVision(bool p_on)
        {
            // Early return keeps ApplyEnhancedVision from running twice for the same state.
            if (EnhancedVisionOn == p_on)
                return;
            EnhancedVisionOn = p_on;

            // mode follows the flag: off clears, on forces at least flat
            if (!p_on)
                Wireframe = 0;
            else if (Wireframe == 0)
                Wireframe = 1;

            // Called after Wireframe is settled, so it sees the final mode.
            Host.Cockpit.ApplyEnhancedVision(p_on);
        }

    }
}
