/*
 * Like FloatRamp but for a value that wraps every m_period, so the value turns the short way
 * round.
 */
namespace Demech2
{
	public struct WrappedRamp
	{
		public long m_target;
		public long m_value;
		public long m_duration;
		public long m_period;
		public int m_time;
		public bool StartWrappedRamp(long p_target, long p_value, long p_duration, long p_period)
		{
			m_target = p_target;
			m_value = p_value;
			m_duration = p_duration;
			m_time = Clock.g_currentClock;
			m_period = p_period;
			return m_duration > 0;
		}
		public long UpdateWrappedRamp()
		{
			long halfPeriod = m_period / 2;
			long gap = m_target - m_value;
			// Folds the gap into [-halfPeriod, halfPeriod]. With period 360, value 350 and target
			// 10, the gap of -340 becomes 20.
			gap %= m_period;
			if (gap > halfPeriod)
			{
				gap -= m_period;
			}
			else if (gap < -halfPeriod)
			{
				gap += m_period;
			}
			long step = Fixed.Div16L(gap * (Clock.g_currentClock - m_time), m_duration);
			if ((gap < 0L && step <= gap) || (gap > 0L && step >= gap))
			{
				m_value = m_target;
			}
			else
			{
				m_value += step;
			}
			// C# % keeps the sign, so m_value stays strictly between -m_period and m_period.
			m_value %= m_period;
			m_time = Clock.g_currentClock;
			return m_value;
		}
	}
}
