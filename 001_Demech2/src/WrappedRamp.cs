namespace Demech2
{
	/// <summary>
	/// Like FloatRamp, but the value lives on a circle of size m_period and takes the shorter way
	/// round.
	/// </summary>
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
			long num = m_period / 2;
			long num2 = m_target - m_value;
			// The difference is folded into [-period/2, period/2] so the ramp never goes the long
			// way around the circle.
			num2 %= m_period;
			if (num2 > num)
			{
				num2 -= m_period;
			}
			else if (num2 < -num)
			{
				num2 += m_period;
			}
			long num3 = Fixed.Div16L(num2 * (Clock.g_currentClock - m_time), m_duration);
			if ((num2 < 0L && num3 <= num2) || (num2 > 0L && num3 >= num2))
			{
				m_value = m_target;
			}
			else
			{
				m_value += num3;
			}
			// % keeps the sign, so the value may stay negative within (-period, period).
			m_value %= m_period;
			m_time = Clock.g_currentClock;
			return m_value;
		}
	}
}
