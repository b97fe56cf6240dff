using UnityEngine;

namespace Demech2
{
	/// <summary>
	/// Script-driven camera shake.
	/// A shake is a short keyframe sequence; each keyframe ramps
	/// its position and angle offsets towards the next one over its duration.
	/// The camera reads the two offsets and adds them to its own positioning.
	/// Durations are counted in 1/181 seconds.
	/// </summary>
	public static class CameraShake
	{
		private struct CameraShakeKey
		{
			public Vector3 Position;
			public Vector3 Angles;
			/// <summary>
			/// Stored truncated to whole ticks, e.g. 0.2 s times 181 = 36.2 gives 36.
			/// </summary>
			public int m_duration; // 1/181 seconds
		}

		// Moves the value towards the target by the elapsed clock share of the duration;
		// snaps to the target once it is reached or overshot.
		private struct RealClockRamp
		{
			public float Target;
			public float Value;
			public float Duration; // 1/181 seconds
			public float Time; // clock at the last update

			public void Start(float p_target, float p_value, double p_seconds, float p_realClock)
			{
				Target = p_target;
				Value = p_value;
				Duration = (float)(p_seconds * Clock.TicksPerSecond);
				Time = p_realClock;
			}

			public float Update(float p_realClock)
			{
				float remaining = Target - Value;
				if (remaining > 1.0E-07f || remaining < -1.0E-07f)
				{
					// The step is the share of the remaining distance for the elapsed clock over
					// Duration, so each update closes a fixed fraction and the approach slows near
					// the target.
					float step = (p_realClock - Time) * remaining / Duration;
					// The snap tests the two signs differently: negative ones at zero, positive
					// ones past 1e-07.
					if ((remaining < 0.0f && step <= remaining) || (remaining > 1.0E-07f && step >= remaining))
					{
						Value = Target;
					}
					else
					{
						Value += step;
					}
				}
				else
				{
					Value = Target;
				}

				Time = p_realClock;
				return Value;
			}
		}

		private const int g_cameraShakeKeyMaxCount = 10;

		private static readonly CameraShakeKey[] g_cameraShakeKeys = new CameraShakeKey[g_cameraShakeKeyMaxCount];
		private static int g_cameraShakeKeyCount = 0;
		private static int g_cameraShakeKey = 0;
		private static float g_cameraShakeKeyTime = 0.0f;
		// clock at the last update
		private static float s_lastClock = 0.0f;
		private static bool g_cameraShakeActive = false;
		private static RealClockRamp g_cameraShakeX;
		private static RealClockRamp g_cameraShakeY;
		private static RealClockRamp g_cameraShakeZ;
		private static RealClockRamp g_cameraShakePitch;
		private static RealClockRamp g_cameraShakeHeading;
		private static RealClockRamp g_cameraShakeRoll;

		/// <summary>Current position offset (zero while no shake is active).</summary>
		public static Vector3 PositionOffset { get; private set; }

		/// <summary>Current angle offset (zero while no shake is active).</summary>
		public static Vector3 AngleOffset { get; private set; }

		/// <summary>True while a shake sequence is running.</summary>
		public static bool IsCameraShaking { get { return g_cameraShakeActive; } }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			ClearCameraShakeKeys();
		}

		// ---------------------------------------------------------------
		// Script-side shake setup
		// ---------------------------------------------------------------

		/// <summary>Clears the key list and stops the shake.</summary>
		public static void ClearCameraShakeKeys()
		{
			g_cameraShakeKeyCount = 0;
			g_cameraShakeKey = 0;
			g_cameraShakeKeyTime = 0.0f;
			g_cameraShakeActive = false;
			PositionOffset = Vector3.zero;
			AngleOffset = Vector3.zero;
		}

		/// <summary>Appends one keyframe: position and angle offsets reached at the end of the ramp (ignored when full).</summary>
		public static void AddCameraShakeKey(Vector3 p_position, Vector3 p_angles, double p_seconds)
		{
			if (g_cameraShakeKeyCount >= g_cameraShakeKeyMaxCount)
			{
				return;
			}

			g_cameraShakeKeys[g_cameraShakeKeyCount] = new CameraShakeKey
			{
				Position = p_position,
				Angles = p_angles,
				m_duration = (int)(p_seconds * Clock.TicksPerSecond),
			};
			g_cameraShakeKeyCount++;
		}

		/// <summary>Starts the sequence from the stored keys (no-op without keys).</summary>
		public static void StartCameraShake(float p_realClock)
		{
			g_cameraShakeKey = 0;
			g_cameraShakeKeyTime = 0.0f;
			s_lastClock = p_realClock;
			if (g_cameraShakeKeyCount <= 0)
			{
				return;
			}

			g_cameraShakeActive = true;
			StartCameraShakeKey(0, p_realClock);
		}

		private static void StartCameraShakeKey(int p_key, float p_realClock)
		{
			// Out-of-range keys are ignored and leave the ramps as they were.
			if (p_key >= g_cameraShakeKeyCount || p_key >= g_cameraShakeKeyMaxCount || p_key < 0)
			{
				return;
			}

			// first key ramps from the current offsets, later keys from the ramps' current values
			Vector3 position = p_key == 0 ? PositionOffset : new Vector3(g_cameraShakeX.Value, g_cameraShakeY.Value, g_cameraShakeZ.Value);
			Vector3 angles = p_key == 0 ? AngleOffset : new Vector3(g_cameraShakePitch.Value, g_cameraShakeHeading.Value, g_cameraShakeRoll.Value);
			CameraShakeKey key = g_cameraShakeKeys[p_key];
			// Converts whole ticks back to seconds; Start multiplies by 181 again, giving the same
			// tick count.
			double seconds = key.m_duration / 181.0;
			g_cameraShakeX.Start(key.Position.x, position.x, seconds, p_realClock);
			g_cameraShakeY.Start(key.Position.y, position.y, seconds, p_realClock);
			g_cameraShakeZ.Start(key.Position.z, position.z, seconds, p_realClock);
			g_cameraShakePitch.Start(key.Angles.x, angles.x, seconds, p_realClock);
			g_cameraShakeHeading.Start(key.Angles.y, angles.y, seconds, p_realClock);
			g_cameraShakeRoll.Start(key.Angles.z, angles.z, seconds, p_realClock);
		}

		// ---------------------------------------------------------------
		// Per-frame update
		// ---------------------------------------------------------------

		/// <summary>Advances the sequence; returns whether offsets are currently applied.</summary>
		public static bool UpdateCameraShake(float p_realClock)
		{
			if (g_cameraShakeKey < 0 || g_cameraShakeKey >= g_cameraShakeKeyCount)
			{
				g_cameraShakeActive = false;
			}

			if (!g_cameraShakeActive)
			{
				PositionOffset = Vector3.zero;
				AngleOffset = Vector3.zero;
				return false;
			}

			// Key time adds clock differences and is compared with whole-tick durations, so
			// p_realClock is assumed to count in 1/181 seconds too.
			g_cameraShakeKeyTime += p_realClock - s_lastClock;
			s_lastClock = p_realClock;
			// Leftover time is dropped when moving to the next key, not carried over.
			if (g_cameraShakeKeyTime >= g_cameraShakeKeys[g_cameraShakeKey].m_duration)
			{
				g_cameraShakeKeyTime = 0.0f;
				g_cameraShakeKey++;
				if (g_cameraShakeKey < g_cameraShakeKeyCount)
				{
					// After the last key no new ramp starts; the offsets still update this frame,
					// and the next call stops the shake.
					StartCameraShakeKey(g_cameraShakeKey, p_realClock);
				}
			}

			PositionOffset = new Vector3(
				g_cameraShakeX.Update(p_realClock),
				g_cameraShakeY.Update(p_realClock),
				g_cameraShakeZ.Update(p_realClock));
			AngleOffset = new Vector3(
				g_cameraShakePitch.Update(p_realClock),
				g_cameraShakeHeading.Update(p_realClock),
				g_cameraShakeRoll.Update(p_realClock));
			return true;
		}

		// ---------------------------------------------------------------
		// Hit feedback
		// ---------------------------------------------------------------

		/// <summary>
		/// Divides by the approximate length; near zero it returns the vector unchanged.
		/// </summary>
		private static Vector3 NormalizeVectorGuarded(Vector3 p_v)
		{
			float magnitude = ApproxLen.ApproximateVectorLength(p_v);
			return magnitude > 1.0E-07f ? p_v / magnitude : p_v;
		}

		/// <summary>
		/// Three-keyframe player hit shake against the blow direction; ignored while a shake runs.
		/// A purely vertical blow gets a stronger pitch kick.
		/// </summary>
		public static void PlayPlayerHitFeedback(Vector3 p_blow, float p_realClock)
		{
			if (g_cameraShakeActive)
			{
				return;
			}

			Vector3 direction = NormalizeVectorGuarded(p_blow);
			// A blow with no horizontal part gets 30 times its vertical direction as the angle;
			// any other blow gets 5 times (y - z).
			float roll = direction.x == 0.0f && direction.z == 0.0f ? direction.y * 30.0f : (direction.y - direction.z) * 5.0f;
			Vector3 position = direction * -25.0f;
			Vector3 angle = new Vector3(roll, 0.0f, 0.0f);

			ClearCameraShakeKeys();
			AddCameraShakeKey(position, angle, 0.2);
			// The second key swings back to half the first offset the other way, and the third
			// settles at zero.
			AddCameraShakeKey(-position / 2.0f, -angle / 2.0f, 0.5);
			AddCameraShakeKey(Vector3.zero, Vector3.zero, 0.2);
			StartCameraShake(p_realClock);
		}
	}
}
