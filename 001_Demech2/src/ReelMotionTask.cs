/*
 * Drives one object through an animation reel frame by frame. It shares state with a MotionPlayer
 * through that player's m_animFlags, m_animRate and motion-state fields. Run sends event 0 to
 * Create, which parses the task data and finds the reel and object. It sends event 1 to Step,
 * which checks the player's flags each tick and calls Advance. Advance spreads each frame's amount
 * over its time as a move or a rotation, then reads frame events to switch motion states, loop or
 * stop.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Demech2
{
	// Plays one animation reel on a Unity object.
	public sealed class ReelMotionTask : TimedCallback
	{
		public static int g_reelMotionError;

		private readonly MotionPlayer lastPlayer;
		private readonly Func<int, Transform> findObject;
		private Reel m_reel, m_initial;
		private Transform m_object;
		private MotionPlayer m_player;
		private int m_rate;
		private int m_timer;
		private int m_amount;
		private int m_lastClock;
		private int m_enabled;
		private int m_frame;
		private uint m_flags;

		public ReelMotionTask(MotionPlayer p_lastPlayer, Func<int, Transform> p_findObject)
		{
			lastPlayer = p_lastPlayer;
			findObject = p_findObject;
		}

		public Transform Object { get { return m_object; } }

		public override bool Run(int p_event, string p_data, int p_clock, int p_period)
		{
			switch (p_event)
			{
				case 0:
					return Create(p_data, p_clock);
				case 1:
					return Step(p_clock);
				default:
					return true;
			}
		}

		private bool Create(string p_data, int p_clock)
		{
			if (lastPlayer == null)
			{
				g_reelMotionError = 1;
				return false;
			}
			m_object = null;
			m_reel = null;
			m_enabled = 0;
			m_rate = 0;
			m_flags = 0u;
			m_player = lastPlayer;

			// The data has the form "id;rate,flags,animFile". "12;8,200,3" gives object 12, rate
			// 8, player control (flags over 127) and reel 3 plus AnimBase. Without a ';' only the
			// object is looked up, and Step later stops with error 4.
			string id = p_data;
			int sep = p_data.IndexOf(';');
			if (sep >= 0)
			{
				id = p_data.Substring(0, sep);
				int rate = 0, flags = 0, animFile = 0;
				ScanInts(p_data.Substring(sep + 1), ref rate, ref flags, ref animFile);
				animFile += Host.Anim.AnimBase;
				if (animFile > Host.Anim.MaxAnimNumber) Host.Anim.MaxAnimNumber = animFile;
				if (flags != 0)
				{
					m_enabled = 1;
					if (flags > 127) m_flags |= 1u;
				}
				else
				{
					m_enabled = 0;
					g_reelMotionError = 2;
				}
				m_rate = rate;
				m_reel = Host.Anim.GetReel(animFile);
				// m_initial is a separate fetch of the same reel, so a player restart (bit 16) can
				// begin again from it.
				m_initial = Host.Anim.GetReel(animFile);
				m_frame = -1;
				m_timer = m_amount = 0;
				m_lastClock = p_clock;
				m_player.m_animRate = rate;
				m_player.m_motionState = -1;
			}
			m_object = findObject(Atoi(id));
			if (m_object == null) g_reelMotionError = 3;
			return true;
		}

		private bool Step(int p_clock)
		{
			if (m_object == null) return false;
			if (m_player == null)
			{
				g_reelMotionError = 5;
				return false;
			}
			if (m_enabled == 0)
			{
				g_reelMotionError = 4;
				return false;
			}
			int elapsed = p_clock - m_lastClock;
			m_lastClock = p_clock;
			// Player bit 16 asks for a restart from the initial reel, and bit 1 means the reel is
			// running. Otherwise, when this task controls the player, a pending motion state
			// starts the reel.
			if ((m_player.m_animFlags & 16u) != 0)
			{
				m_reel = m_initial;
				m_frame = -1;
				m_timer = m_amount = 0;
				m_lastClock = p_clock;
				if ((m_flags & 1u) != 0)
				{
					m_player.m_animRate = m_rate;
					// ~17u clears both the restart bit 16 and the running bit 1.
					m_player.m_animFlags &= ~17u;
					m_player.m_motionState = -1;
				}
			}
			else if ((m_player.m_animFlags & 1u) != 0)
			{
				if (m_rate == 0) { g_reelMotionError = 6; return false; }
				if (m_player.m_animRate == 0) { g_reelMotionError = 7; return false; }
				if (m_reel == null) {
					Debug.LogError("ReelMotionTask: " + m_object.name + " has no animation");
					return false;
				}
				Advance(elapsed);
			}
			else if ((m_flags & 1u) != 0)
			{
				if (m_player.m_nextMotionState != -1 || m_player.m_motionState != -1)
				{
					m_player.m_animFlags |= 1u;
					m_player.m_animRate = ObjectAnim.ScaleBySpeedLevel(m_player.m_speedLevel, m_rate);
				}
			}
			return true;
		}

		private void Advance(int elapsed)
		{
			bool motionStart = false;
			int parm = 0;
			int clampedAmount;
			// Spreads the pending amount over the remaining frame time. An amount of 90, timer of
			// 30 and elapsed time of 10 apply 30. An elapsed time of 40 would give 120, which is
			// clamped back to 90.
			if (m_timer <= 0) clampedAmount = m_amount;
			else clampedAmount = m_amount * elapsed / m_timer;
			if (m_amount < 0 ? m_amount > clampedAmount : m_amount < clampedAmount) clampedAmount = m_amount;
			// Kinds 0–2 move along X, Y and Z, and Kinds 3–5 rotate about them. Any other Kind
			// passes zeros.
			if (m_reel.Kind >= 3)
			{
				int rx = 0, ry = 0, rz = 0;
				switch (m_reel.Kind) { case 3: rx = clampedAmount; break; case 4: ry = clampedAmount; break; case 5: rz = clampedAmount; break; }
				Host.Anim.RotateObj(m_object, rx, ry, rz);
			}
			else
			{
				int mx = 0, my = 0, mz = 0;
				switch (m_reel.Kind) { case 0: mx = clampedAmount; break; case 1: my = clampedAmount; break; case 2: mz = clampedAmount; break; }
				Host.Anim.MoveObj(m_object, mx, my, mz);
			}
			m_amount -= clampedAmount;
			m_timer -= elapsed;
			// The first call after a reset only enters frame 0, then falls through to read that
			// frame's events at once.
			if (m_frame == -1) { m_frame = 0; m_timer = 0; m_player.m_motionState = 0; }
			if (m_timer > 0) return;

			Reel current = m_reel;
			int frame = m_frame;
			m_frame++;
			m_timer += m_player.m_animRate;
			// Time owed from a long tick carries into the next frame, but it is capped at one
			// frame's rate.
			if (-m_player.m_animRate > m_timer) m_timer = -m_player.m_animRate;
			uint flags = current.EventFlags(frame);
			if ((flags & 64u) != 0)
			{
				parm = current.EventValue(frame, 1);
				motionStart = m_player.m_nextMotionState == parm;
			}
			if ((flags & 128u) != 0)
			{
				parm = current.EventValue(frame, 1);
				if (m_player.m_nextMotionState != -1 && m_player.m_motionState != m_player.m_nextMotionState)
					motionStart = true;
			}
			if ((flags & 256u) != 0)
			{
				parm = current.EventValue(frame, 2);
				if (m_player.m_nextMotionState == -1) motionStart = true;
			}
			if (motionStart)
			{
				motionStart = false;
				// A motion change searches from this frame for a frame flagged 1 whose value 0
				// names the target state. It searches forward if the target state is higher and
				// backward otherwise. It then scans forward to a frame flagged 512 whose value 3
				// matches the current state, and resumes just after that frame. Running off either
				// end cancels the jump.
				int step = m_player.m_motionState < parm ? 1 : -1;
				bool done = false;
				int targetFrame = frame;
				while (!done)
				{
					targetFrame += step;
					if (targetFrame >= current.FrameCount) targetFrame = -1;
					if (targetFrame == -1) done = true;
					else if ((current.EventFlags(targetFrame) & 1u) != 0 && current.EventValue(targetFrame, 0) == parm)
						done = true;
				}
				if (targetFrame != -1)
				{
					done = false;
					while (!done)
					{
						if (targetFrame >= current.FrameCount) { targetFrame = -1; done = true; }
						else {
							if ((current.EventFlags(targetFrame) & 512u) != 0
								&& m_player.m_motionState == current.EventValue(targetFrame, 3))
								done = true;
							targetFrame++;
						}
					}
				}
				if (targetFrame != -1) { m_frame = targetFrame; motionStart = true; }
			}
			if (!motionStart && (flags & 12u) != 0)
			{
				// Flag 8 loops back unconditionally. Flag 4 loops only if one of up to four
				// values, ending at -1, equals the next motion state. The loop resumes at the
				// nearest earlier frame flagged 2.
				bool loopMotion = true;
				if ((flags & 4u) != 0)
				{
					loopMotion = false;
					for (int i = 0; i < 4; i++)
					{
						if (current.EventValue(frame, i) == -1) break;
						loopMotion = current.EventValue(frame, i) == (sbyte)m_player.m_nextMotionState;
						if (loopMotion) break;
					}
				}
				if (loopMotion)
				{
					int i = frame - 1;
					while ((current.EventFlags(i) & 2u) == 0 && i >= 0) i--;
					m_frame = i;
				}
			}
			// Flag 1024, or running past the last frame, stops the reel with frame -1, so a later
			// Advance starts again at frame 0.
			if ((!motionStart && (flags & 1024u) != 0) || m_frame >= current.FrameCount)
			{
				m_timer = 0;
				m_frame = -1;
			}
			if (m_frame != -1) m_amount += current.Amount(m_frame);
			if ((m_flags & 1u) != 0)
			{
				if (motionStart) m_player.m_motionState = parm;
				m_player.m_animFlags &= ~2u;
				m_player.m_animFlags &= ~8u;
				if (m_frame != -1)
				{
					m_player.m_animRate = ObjectAnim.ScaleBySpeedLevel(m_player.m_speedLevel, m_rate);
					if ((current.EventFlags(m_frame) & 16u) != 0)
						m_player.m_animFlags |= 2u;
					if ((current.EventFlags(m_frame) & 2048u) != 0)
						m_player.m_animFlags |= 8u;
				}
				else if (m_player.m_nextMotionState == -1)
				{
					// When the reel has stopped and no motion is queued, the player is marked
					// idle, so Step no longer advances it.
					m_player.m_animFlags &= ~1u;
					m_player.m_motionState = -1;
				}
			}
		}

		private static void ScanInts(string p_text, ref int a, ref int b, ref int c)
		{
			string[] parts = p_text.Split(',');
			// Parsing stops at the first field without digits, so "8,x,3" leaves flags and
			// animFile at 0.
			if (parts.Length < 1 || !TryLeadingInt(parts[0], out a)) return;
			if (parts.Length < 2 || !TryLeadingInt(parts[1], out b)) return;
			if (parts.Length >= 3) TryLeadingInt(parts[2], out c);
		}

		private static int Atoi(string p_text)
		{
			int value; TryLeadingInt(p_text, out value); return value;
		}

		/// <summary>
		/// Skips leading whitespace, accepts one sign, then reads digits and ignores trailing text:
		/// " -12abc" gives -12. No digits gives false and 0. A digit run beyond int range makes
		/// int.Parse throw OverflowException.
		/// </summary>
		private static bool TryLeadingInt(string p_text, out int value)
		{
			value = 0;
			int i = 0;
			while (i < p_text.Length && char.IsWhiteSpace(p_text[i])) i++;
			int start = i;
			if (i < p_text.Length && (p_text[i] == '-' || p_text[i] == '+')) i++;
			int digits = i;
			while (i < p_text.Length && p_text[i] >= '0' && p_text[i] <= '9') i++;
			if (i == digits) return false;
			value = int.Parse(p_text.Substring(start, i - start), CultureInfo.InvariantCulture);
			return true;
		}
	}
}
