/*
 * Int counterpart of FloatRamp whose duration is given in seconds and truncated to clock ticks.
 */
namespace Demech2
{
	public sealed class Ramp
	{
		public int m_target;
		public int m_value;
		public int m_duration;
		public int m_time;
		/// <summary>
		/// Target equals value, so the ramp stays still until m_target changes.
		/// </summary>
		public Ramp(int p_value, double p_seconds)
			: this(p_value, p_value, p_seconds)
		{
		}
		public Ramp(int p_target, int p_value, double p_seconds)
		{
			m_target = p_target;
			m_value = p_value;
			m_duration = (int)(p_seconds * Clock.TicksPerSecond);
			m_time = Clock.g_currentClock;
		}
		public int UpdateRamp()
		{
			int gap = m_target - m_value;
			if (gap != 0)
			{
				// The product is formed in long so it cannot overflow int. For example, gap 50
				// after 3 of 30 ticks gives a step of 5.
				int step = (int)((long)(Clock.g_currentClock - m_time) * (long)gap / m_duration);
				if ((gap < 0 && step <= gap) || (gap > 0 && step >= gap))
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
