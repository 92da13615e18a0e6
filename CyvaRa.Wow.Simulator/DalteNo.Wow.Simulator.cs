/*
 * Runs a discrete-event simulation. Tasks sit in a doubly linked list kept sorted by scheduled
 * time, then by priority. Run pops the head, moves the clock to that task's time and executes it.
 * It stops when the list empties, Terminate is called, or the next time passes the duration. Run
 * calls OnReset first, which clears the list, so any task scheduled before Run is dropped.
 */
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using CyvaRa;
using CyvaRa.OpenSource;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator;

namespace CyvaRa.Wow.Simulator
{
	public class SimulatorBase
	{
		private int _durationMs;
		private int _currentTimeMs;
		private bool _terminationRequested = false;
		public readonly IRandom Rng;

		protected SimulatorTask _firstTask;
		protected SimulatorTask _lastTask;
		protected bool _continuePastDuration;
		public bool IsReportEnabled;
		internal int RecursionCounter = 0;
		internal const int MAX_RECURSION = 100;

		public string CurrentActionLabel = null;

		public int DurationMs { get { return _durationMs; } set { _durationMs = value; } }
		public int CurrentTimeMs { get { return _currentTimeMs; } protected set { _currentTimeMs = value; } }

		public SimulatorBase(IRandom rng)
		{
			Rng = rng;
		}

		protected virtual void OnReset()
		{
			_currentTimeMs = 0;
			RecursionCounter = 0;
			_terminationRequested = false;
			ClearTasks();
		}

		private void ClearTasks()
		{
			while(_firstTask != null)
			{
				// Marking each task unscheduled stops a later CancelTask or ScheduleTask from
				// trying to unlink it from the discarded list.
				_firstTask.ScheduledTimeMs = SimulatorTask.NOT_SCHEDULED;
				var task = _firstTask.Next;
				_firstTask.Next = null;
				if(task != null)
					task.Previous = null;
				_firstTask = task;
			}
			_lastTask = null;
		}

		public virtual void Run()
		{
			OnReset();
			while(_firstTask != null && !_terminationRequested)
			{
				var task = _firstTask;
				_currentTimeMs = task.ScheduledTimeMs;
				// The late task stays at the head with its time set, and the clock is not yet
				// moved to the duration here.
				if(!_continuePastDuration && _currentTimeMs > _durationMs)
					break;
				_firstTask = task.Next;
				if(_firstTask != null)
					_firstTask.Previous = null;
				else
					_lastTask = null;
				task.Next = null;
				task.ScheduledTimeMs = SimulatorTask.NOT_SCHEDULED;
				// The counter is zeroed around every task, so CheckRecursion's limit applies to
				// one task's execution at a time.
				RecursionCounter = 0;
				task.Execute();
				RecursionCounter = 0;
			}
			// When running past the duration, the duration is stretched to the stop time, so the
			// time remaining reads zero rather than negative.
			if(_continuePastDuration && _terminationRequested && _currentTimeMs > _durationMs)
			{
				_durationMs = _currentTimeMs;
			}
			// On a normal finish the clock snaps to the duration, even if the last task ran
			// earlier. For example, a last task at 290000 ms with a duration of 300000 ms leaves
			// the clock at 300000.
			if(!_terminationRequested) _currentTimeMs = _durationMs;
			OnRunCompleted();
		}

		public void Terminate()
		{
			_terminationRequested = true;
		}

		protected virtual void OnRunCompleted()
		{
		}

		public void ScheduleTask(SimulatorTask task, int timeMs)
		{
			if(task.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED)
				CancelTask(task);
			task.ScheduledTimeMs = timeMs;
			// Near times are scanned from the head and later ones from the tail. Both paths
			// produce the same order; only the search direction differs.
			if(timeMs <= _currentTimeMs + 3000)//Heuristic
			{
				var prev = _firstTask;
				while(prev != null)
				{
					// Equal time with equal or lower priority passes over existing tasks, so
					// same-time tasks run lowest priority value first, ties in insertion order.
					if(prev.ScheduledTimeMs < task.ScheduledTimeMs || (prev.ScheduledTimeMs == task.ScheduledTimeMs && prev.Priority <= task.Priority))
						prev = prev.Next;
					else
					{
						task.Previous = prev.Previous;
						task.Next = prev;
						prev.Previous = task;
						if(task.Previous == null)
							_firstTask = task;
						else
							task.Previous.Next = task;
						return;
					}
				}
				task.Previous = _lastTask;
				if(_lastTask != null)
					_lastTask.Next = task;
				else
					_firstTask = task;
				_lastTask = task;
			}
			else
			{
				var next = _lastTask;
				while(next != null)
				{
					if(next.ScheduledTimeMs < task.ScheduledTimeMs || (next.ScheduledTimeMs == task.ScheduledTimeMs && next.Priority <= task.Priority))
					{
						task.Previous = next;
						task.Next = next.Next;
						next.Next = task;
						if(task.Next == null)
							_lastTask = task;
						else
							task.Next.Previous = task;
						return;
					}
					next = next.Previous;
				}
				task.Next = _firstTask;
				if(_firstTask != null)
					_firstTask.Previous = task;
				else
					_lastTask = task;
				_firstTask = task;
			}
		}

		public void RescheduleTask(SimulatorTask task, int timeMs)
		{
			CancelTask(task);
			ScheduleTask(task, timeMs);
		}

		public void CancelTask(SimulatorTask task)
		{
			if(task.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED)
			{
				if(task.Previous == null)
					_firstTask = task.Next;
				else
					task.Previous.Next = task.Next;
				if(task.Next == null)
					_lastTask = task.Previous;
				else
					task.Next.Previous = task.Previous;
				task.Previous = null;
				task.Next = null;
				task.ScheduledTimeMs = SimulatorTask.NOT_SCHEDULED;
			}
		}

		public double FightPercentRemaining()
		{
			// For example, a duration of 300000 ms at 75000 ms gives 0.75. A zero duration yields
			// NaN or infinity.
			return (double)(_durationMs - _currentTimeMs) / (double)_durationMs;
		}

		public double FightSecRemaining()
		{
			return (_durationMs - _currentTimeMs) / 1000.0;
		}

		public double FightDurationSec()
		{
			return _durationMs / 1000.0;
		}

		public void CheckRecursion(string label)
		{
			// This throws once the counter exceeds 100.
			if(RecursionCounter > MAX_RECURSION)
			{
				throw new ChillFormatException("High probability of an infinite loop while executing: " + (label ?? CurrentActionLabel));
			}
		}
	}
}
