/*
 * Moves a long value toward m_target in steps timed by Clock.g_currentClock.
 */
namespace Demech2
{
	public struct FloatRamp
	{
		public long m_target;
		public long m_value;
		public long m_duration;
		public int m_time;
		public bool StartFloatRamp(long p_target, long p_value, long p_duration)
		{
			m_target = p_target;
			m_value = p_value;
			m_duration = p_duration;
			m_time = Clock.g_currentClock;
			return m_duration > 0;
		}
		public long UpdateFloatRamp()
		{
			long gap = m_target - m_value;
			if (gap != 0L)
			{
				// Div16L reads m_duration as 16.16 ticks and moves that share of the remaining
				// gap, so motion slows near the target. For example, gap 100 after 2 ticks with
				// duration 655360 gives a step of 20. A step that reaches the gap snaps to
				// m_target.
				long step = Fixed.Div16L(gap * (Clock.g_currentClock - m_time), m_duration);
				if ((gap < 0L && step <= gap) || (gap > 0L && step >= gap))
				{
					m_value = m_target;
				}
				else
				{
					m_value += step;
				}
			}
			m_time = Clock.g_currentClock;
			return m_value;
		}
	}
}
