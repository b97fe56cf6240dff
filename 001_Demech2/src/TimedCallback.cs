using System.Collections.Generic;

namespace Demech2
{
	/// <summary>
	/// A callback run by TimedCallbackList on the game clock.
	/// </summary>
	public abstract class TimedCallback
	{
		public int m_period;
		public int m_nextTime;
		public int m_lastTime;

		/// <summary>
		/// p_event: 0 when added, 1 when due, 2 when all tasks are removed,
		/// -1 when all tasks are signalled.
		/// Returning false on 0 or 1 removes the task from the list.
		/// </summary>
		public abstract bool Run(int p_event, string p_data, int p_clock, int p_period);
	}

	/// <summary>
	/// List of timed callbacks driven by Clock.g_currentClock.
	/// </summary>
	public sealed class TimedCallbackList
	{
		private readonly List<TimedCallback> tasks = new List<TimedCallback>();

		/// <summary>Adds a callback at the front, runs it once with event 0 and drops it if it returns false.</summary>
		public TimedCallback CreateDetachedTask(TimedCallback p_task, int p_period, string p_data)
		{
			p_task.m_period = p_period;
			p_task.m_lastTime = Clock.g_currentClock;
			p_task.m_nextTime = p_task.m_lastTime;
			// Inserting at the front means a task added while RunTimedCallbacks is looping moves
			// later entries back, and the current one can run again in the same pass.
			tasks.Insert(0, p_task);

			// The task is already in the list while event 0 runs, and is taken out if it returns
			// false.
			if (!p_task.Run(0, p_data, Clock.g_currentClock, p_period))
			{
				tasks.Remove(p_task);
				return null;
			}

			return p_task;
		}

		/// <summary>Runs every callback whose time has come.</summary>
		public void RunTimedCallbacks()
		{
			int clock = Clock.g_currentClock;
			for (int i = 0; i < tasks.Count; i++)
			{
				TimedCallback task = tasks[i];
				if (task.m_nextTime <= clock)
				{
					// The next time comes from the current clock, not from the old due time, so
					// late runs do not bunch up to catch up.
					task.m_nextTime = task.m_period + clock;
					if (!task.Run(1, null, clock, task.m_period))
					{
						int index = tasks.IndexOf(task);
						if (index >= 0)
						{
							tasks.RemoveAt(index);
							// Steps back so the entry shifted into slot i is not skipped.
							if (index <= i)
								i--;
						}
					}
					else
					{
						task.m_lastTime = clock;
					}
				}
			}
		}

		/// <summary>Clears the list.</summary>
		public void Clear()
		{
			tasks.Clear();
		}

		/// <summary>Signals every callback with event 2, then removes them all.</summary>
		public void RemoveAllTasks()
		{
			for (int i = 0; i < tasks.Count; i++)
			{
				// Return values are ignored here; every task is removed regardless.
				tasks[i].Run(2, null, Clock.g_currentClock, tasks[i].m_period);
			}

			tasks.Clear();
		}

		/// <summary>Signals every callback with event -1.</summary>
		public void SignalAllTasks()
		{
			for (int i = 0; i < tasks.Count; i++)
			{
				tasks[i].Run(-1, null, Clock.g_currentClock, tasks[i].m_period);
			}
		}
	}
}
