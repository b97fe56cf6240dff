namespace Demech2
{
	public struct FloatRamp
	{
		public long m_target;
		public long m_value;
		public long m_duration;
		public int m_time;
		/// <summary>
		/// Returns false when the duration is not positive. Updating in that case divides by zero,
		/// which Div16L turns into a step of 0.
		/// </summary>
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
			long num = m_target - m_value;
			if (num != 0L)
			{
				// The duration is 16.16, so the elapsed ticks are divided by a fixed-point
				// duration.
				long num2 = Fixed.Div16L(num * (Clock.g_currentClock - m_time), m_duration);
				if ((num < 0L && num2 <= num) || (num > 0L && num2 >= num))
				{
					m_value = m_target;
				}
				else
				{
					m_value += num2;
				}
			}
			m_time = Clock.g_currentClock;
			return m_value;
		}
	}
}
