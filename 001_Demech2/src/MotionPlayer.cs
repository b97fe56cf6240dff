/*
 * Holds the per-player motion data that GPAnim reads and writes; states use -1 for none and 2 for
 * reverse, and throttle starts at 0x400, the zero point UpdateMotion measures from.
 */
namespace Demech2 {
public sealed class MotionPlayer {
    public const int c_playerTypeTank = 4;

    public uint m_animFlags;
    public int m_motionState = -1;
    public int m_nextMotionState = -1;
    public int m_speedLevel;
    public int m_animRate;
    public int m_pendingSound = -1;
    public int m_throttle = 0x400;
    public int m_index;
    public int m_type;
    public bool m_isLocal;
    public bool m_aiMode;
    public bool m_reverse;
    public IMotionSoundHost m_soundHost;
    public bool m_driven;
}
}
