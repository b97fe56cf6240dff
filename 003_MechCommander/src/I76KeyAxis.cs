/*
 * Integrates held plus and minus keys into a fixed-point position with ramping velocity and maps
 * it to a whole number between the minimum and maximum. Step runs once per frame, and Value can be
 * read at any time.
 */
using UnityEngine;

/// <summary>A key-driven axis in integer arithmetic: velocity and position in 1/65536 units, the position clamped to +/-1.</summary>
public sealed class I76KeyAxis
{
	private const int One = 65536;

	private const int MaxVelocity = 21845;

	private readonly int range;
	private readonly int minShifted;

	private readonly int velocityShift;

	private readonly int outputShift;

	private readonly int start;
	private int position;
	private int velocity;

	public I76KeyAxis(int p_default, int p_min, int p_max, int p_velocityShift, int p_outputShift)
	{
		range = p_max - p_min;
		minShifted = p_min << 16;
		velocityShift = p_velocityShift;
		outputShift = p_outputShift;

		start = (((p_default << 16) - minShifted) << 1) / range - One;
		position = start;
	}

	public int Value
	{
		get
		{
			// Example (0, -10, 10): a position of 0 gives 65536 * 20 / 2 - 655360 = 0, and +One
			// gives 10.
			return (Mathf.Clamp(position, -One, One) + One) * range / 2 + minShifted >> outputShift;
		}
	}

	public void Step(bool p_plus, bool p_minus, bool p_reset, float p_rawDt)
	{
		bool held = false;

		if(p_reset)
			{
			velocity = 0;
			position = start;
			held = true;
			}

		// About 9 at 60 fps. It truncates to 0 for steps under about 5.5 ms, so velocity does not
		// grow then.
		int increment = 3 * (int)(p_rawDt * 182f);

		if(p_plus)
			{
			if(velocity < 0)
				velocity = 0;
			velocity = Mathf.Min(velocity + (increment << velocityShift), MaxVelocity);
			position = Mathf.Min(position + velocity, One);
			held = true;
			}
		if(p_minus)
			{
			if(velocity > 0)
				velocity = 0;
			velocity = Mathf.Max(velocity + (-increment << velocityShift), -MaxVelocity);
			position = Mathf.Max(position + velocity, -One);
			held = true;
			}

		if(!held)
			velocity = 0;
	}
}
