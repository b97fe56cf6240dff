/*
 * Turns a player's throttle into a speed level and a next motion state, and plays motion sounds
 * when the state changes. UpdateMotion stops the player at throttle 0x420 or below. Above that, it
 * maps the excess over 0x400 to speed levels 1 to 3, choosing state 1 at the top level and state 2
 * when reversing. For local players, UpdateMotionSounds records the last sounded state for each
 * player index in a shared 60-entry array, where ResetMotion and FirstGPAnim store -2 to mean
 * settled.
 */
namespace Demech2 {
public static class GPAnim {
    /// <summary>
    /// Rows are indexed by current state + 1 and columns by next state + 1, so states -1 to 2 map
    /// to 0 to 3; -1 entries play nothing.
    /// </summary>
    static readonly int[,] g_motionSounds = {
        {-1, 302, 302,  -1},
        {335,  -1,  -1, 335},
        {282, 282, 328, 282},
        {281, 281, 281, 301},
    };
    /// <summary>
    /// Indexed by MotionPlayer.m_index, so player indices must be below 60.
    /// </summary>
    static readonly int[] g_lastMotionSound = new int[60];

    static GPAnim() {
        FirstGPAnim();
    }

    public static void StartMotion(MotionPlayer p_player) {
        if (!p_player.m_isLocal) {
            p_player.m_pendingSound = Host.Anim.MapSoundId(259);
        }
        p_player.m_speedLevel = 0;
        p_player.m_nextMotionState = -1;
    }

    public static void StopMotion(MotionPlayer p_player) {
        p_player.m_speedLevel = 0;
        p_player.m_nextMotionState = -1;
    }

    public static void UpdateMotion(MotionPlayer p_player) {
        if (p_player.m_throttle <= 0x420) {
            StopMotion(p_player);
        } else {
            // Example: throttle 0x500 gives level 256, which is speed level 2 with next state 0.
            int level = p_player.m_throttle - 0x400;
            if (level < 0) {
                level = 0;
            }
            p_player.m_nextMotionState = 0;
            if (level < 256) {
                p_player.m_speedLevel = 1;
            } else if (level < 768) {
                p_player.m_speedLevel = 2;
            } else {
                p_player.m_speedLevel = 3;
                p_player.m_nextMotionState = 1;
            }
            // While the current state is reverse, the speed level is capped at 2.
            if (p_player.m_motionState == 2 && p_player.m_speedLevel > 2) {
                p_player.m_speedLevel = 2;
            }
            if (p_player.m_reverse) {
                p_player.m_nextMotionState = 2;
            }
            // Only tank-type players take the new state at once; other players keep their current
            // state.
            if (p_player.m_type == MotionPlayer.c_playerTypeTank) {
                p_player.m_motionState = p_player.m_nextMotionState;
            }
        }
        // The pending sound plays only while animation flag 8 is set, and clearing that flag stops
        // it from playing again.
        if (p_player.m_pendingSound != -1 && (p_player.m_animFlags & 8) != 0) {
            p_player.m_animFlags &= ~8U;
            p_player.m_soundHost?.PlaySoundAt(p_player.m_pendingSound);
        }
        if (p_player.m_isLocal) {
            UpdateMotionSounds(p_player);
        }
    }

    static void UpdateMotionSounds(MotionPlayer p_player) {
        int index = p_player.m_index;
        // A sound plays when the state is changing and that current state has not been sounded
        // yet, or once when the state settles.
        if ((p_player.m_motionState != p_player.m_nextMotionState && g_lastMotionSound[index] != p_player.m_motionState)
            || (p_player.m_motionState == p_player.m_nextMotionState && g_lastMotionSound[index] != -2)) {
            int soundId;
            // Entering state 0 from a recorded state 2 uses the -1 to 0 entry instead of the 0 to
            // 0 one.
            if (p_player.m_motionState == 0 && g_lastMotionSound[index] == 2) {
                soundId = g_motionSounds[0, 1];
            } else {
                soundId = g_motionSounds[p_player.m_motionState + 1, p_player.m_nextMotionState + 1];
            }
            if (soundId != -1) {
                p_player.m_soundHost?.PlaySoundAt(Host.Anim.MapSoundId(soundId));
            }
            if (p_player.m_motionState != p_player.m_nextMotionState) {
                g_lastMotionSound[index] = p_player.m_motionState;
            } else {
                g_lastMotionSound[index] = -2;
            }
        }
    }

    public static void ResetMotion(MotionPlayer p_player) {
        p_player.m_speedLevel = 0;
        p_player.m_nextMotionState = -1;
        p_player.m_motionState = -1;
        p_player.m_animFlags |= 16;
        g_lastMotionSound[p_player.m_index] = -2;
    }

    public static void FirstGPAnim() {
        for (int i = 0; i < 60; i++) {
            g_lastMotionSound[i] = -2;
        }
    }
}
}
