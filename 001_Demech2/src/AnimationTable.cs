/*
 * Keeps a fixed table of 512 animation slots and 512 frame sets of 32 resource ids each.
 * AddAnimFrame fills sets and rebuilds the whole table first whenever it has been reset.
 * StartAnimation binds a slot to a set, and AdvanceAnimations steps each running slot's frame from
 * elapsed time. A set index of -1 means the current set: StartAnimation marks that set used, so
 * the next AddAnimFrame with -1 moves on to a new set. Empty frames hold resource id -1, and a
 * frame below 1 acts as the end of its set.
 */
using System.Runtime.InteropServices;

namespace Demech2 {
public sealed class AnimationTable {
    public readonly Animation[] g_animations = new Animation[512];
    /// <summary>
    /// Indexed [set, frame]; while advancing, a frame whose resource id is below 1 sends the slot
    /// back to frame 0.
    /// </summary>
    public readonly AnimFrame[,] g_animFrames = new AnimFrame[512, 32];

    [StructLayout(LayoutKind.Sequential)]
    public struct AnimFrame {
        public short m_resourceId;
        public short m_useCount;
        public bool m_loaded;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Animation {
        public short m_set;
        public short m_frame;
        public ushort m_delay;
        public ushort m_mode;
        public short m_flags;
        public int m_lastTime;
    }

    public const int c_animationCount = 512;
    public const int c_setCount = 512;
    public const int c_framesPerSet = 32;
    /// <summary>
    /// Default delay for slots started on a sequence set, and for SetAnimMode on a slot whose delay
    /// is still zero.
    /// </summary>
    public const int c_sequenceDelay = 45; // 0x2d

    int g_currentAnimSet;
    int g_animSetUsed;
    int g_animSetIsSequence;
    public int g_lumaResourceId;
    /// <summary>
    /// -2 means InitAnimations must run before the next AddAnimFrame; Reset leaves it at -2.
    /// </summary>
    int g_animInitialized = -2;

    public AnimationTable() {
        Reset();
    }

    public void AdvanceAnimations(int p_now) {
        int now = p_now;
        for (int i = 0; i < 512; i++) {
            ref var a = ref g_animations[i];
            // Skips unused slots (InitAnimations leaves flags at -2), stopped slots and slots with
            // no delay, which also keeps the division below from dividing by zero.
            if (a.m_flags < 0 || a.m_mode == 0 || a.m_delay <= 0) {
                continue;
            }
            // A zero time, as SetAnimFrame stores, restarts timing from now instead of counting
            // the whole clock as elapsed.
            if (a.m_lastTime == 0) {
                a.m_lastTime = now;
            }
            int elapsed = now - a.m_lastTime;
            // Example: delay 45 and elapsed 100 give wrap 2 and carry 10, so the frame steps twice
            // and m_lastTime becomes now - 10, keeping the leftover 10 for the next step.
            int wrap = elapsed / a.m_delay;
            int carry = elapsed - a.m_delay * wrap;
            uint frame = (uint)a.m_frame;
            if (wrap > 0) {
                for (int w = 0; w < wrap; w++) {
                    // Frames wrap modulo 32, and stepping onto an empty frame returns to 0, so a
                    // set with 3 filled frames cycles 0, 1, 2, 0.
                    frame = (frame + 1) & 0x1f;
                    if (g_animFrames[a.m_set, frame].m_resourceId < 1) {
                        frame = 0;
                    }
                }
                // Mode 2 plays once: if the new frame is below the starting frame, it has wrapped,
                // and the slot stops at frame 0.
                if (a.m_mode == 2 && a.m_frame > frame) {
                    a.m_mode = 0;
                    frame = 0;
                }
                a.m_frame = (short)frame;
                a.m_lastTime = now - carry;
            }
        }
    }

    public int AddAnimFrame(int p_resourceId, int p_set) {
        int frame = 0;
        bool found = false;
        if (g_animInitialized == -2) {
            InitAnimations();
        }
        if (p_set == -1) {
            if (g_animSetUsed != 0) {
                g_currentAnimSet++;
                g_animSetUsed = 0;
            }
            p_set = g_currentAnimSet;
        }
        if (p_resourceId <= 0 || p_set < 0 || p_set >= 512) {
            return -1;
        }
        // A set whose frame 0 is filled gets the new id in its first empty frame after 0 and
        // counts as a sequence; an empty set gets it at frame 0. Returns -1 when all 32 frames are
        // taken.
        if (g_animFrames[p_set, 0].m_resourceId > 0) {
            g_animSetIsSequence = 1;
            while (!found) {
                if (++frame >= c_framesPerSet) {
                    return -1;
                }
                if (g_animFrames[p_set, frame].m_resourceId == -1) {
                    found = true;
                }
            }
        } else {
            g_animSetIsSequence = 0;
        }
        g_animFrames[p_set, frame].m_resourceId = (short)p_resourceId;
        return 0;
    }

    public int StartAnimation(int p_index, int p_set) {
        if (p_set == -1) {
            p_set = g_currentAnimSet;
            g_animSetUsed = 1;
        }
        if (p_set < 0 || p_set >= 512 || p_index < 0 || p_index >= 512) {
            return 0;
        }
        g_animations[p_index].m_set = (short)p_set;
        g_animations[p_index].m_flags = 1;
        g_animations[p_index].m_mode = 1;
        g_animations[p_index].m_frame = 0;
        // The flag reflects only the most recent AddAnimFrame call; if that call did not add to a
        // sequence, the slot keeps whatever delay it already had.
        if (g_animSetIsSequence != 0) {
            g_animations[p_index].m_delay = c_sequenceDelay;
        }
        return 1;
    }

    public void InitAnimations() {
        for (int s = 0; s < 512; s++) {
            for (int f = 0; f < c_framesPerSet; f++) {
                g_animFrames[s, f] = new AnimFrame { m_resourceId = -1 };
            }
        }
        for (int i = 0; i < 512; i++) {
            g_animations[i] = new Animation { m_set = -1, m_flags = -2, m_lastTime = -1 };
        }
        g_animInitialized = 0;
        g_currentAnimSet = 0;
        g_animSetUsed = 0;
        g_animSetIsSequence = 0;
    }

    public void SetAnimMode(int p_index, int p_mode) {
        // Slots still in their initialized state (flags -2) keep their mode, but a zero delay is
        // replaced with the default either way.
        if (g_animations[p_index].m_flags != -2) {
            g_animations[p_index].m_mode = (ushort)p_mode;
        }
        if (g_animations[p_index].m_delay == 0) {
            g_animations[p_index].m_delay = c_sequenceDelay;
        }
    }

    public void SetAnimFrame(int p_index, int p_frame) {
        // The ushort cast turns negative frames into large values, so negative and too-large
        // frames both fall back to 0.
        if ((ushort)p_frame >= c_framesPerSet) {
            p_frame = 0;
        }
        ref var a = ref g_animations[p_index];
        // The flags test comes first, so unused slots with set -1 never index the frame table.
        if (a.m_flags >= 0 && g_animFrames[a.m_set, p_frame].m_resourceId > 0) {
            a.m_frame = (short)p_frame;
            a.m_lastTime = 0;
        }
    }

    public void SetAnimDelay(int p_index, int p_delay) {
        g_animations[p_index].m_delay = (ushort)p_delay;
    }

    public void Reset() {
        g_animInitialized = -2;
        g_currentAnimSet = 0;
        g_animSetUsed = 0;
        g_animSetIsSequence = 0;
        g_lumaResourceId = 0;
        // InitAnimations clears the flag to 0, so it is set back to -2 here, which makes the next
        // AddAnimFrame rebuild the table again.
        InitAnimations();
        g_animInitialized = -2;
    }

    public bool IsDrawn(int p_index) {
        if (p_index < 0 || p_index >= 512) {
            return false;
        }
        ref var a = ref g_animations[p_index];
        // A slot is drawn only while it has a mode, has been started, and its current frame holds
        // a resource.
        return !(a.m_mode == 0 || a.m_flags < 0 || g_animFrames[a.m_set, a.m_frame].m_resourceId < 1);
    }
}
}
