/*
 * Moves the player toward the current target, switches scripted movement phases on and off, and
 * answers distance-sorted questions about allies and NPCs. Allies and NPCs sit in doubly linked
 * lists that MoveAlly and MoveNpc keep in ascending DistanceYd order, and the radius and range
 * queries walk those lists from the head. Query results are cached and thrown away when
 * RangeCheckKey or AllyRangeCheckKey changes, so any code that moves units has to bump those keys,
 * as MoveTask does. The movement, AoE, phase and no-target checkpoint lists are scanned forward
 * from stored cursor positions that this code only ever increments, so the scans expect
 * CurrentTimeMs not to go backward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    partial class WowSimulator : SimulatorBase
    {
        /// <summary>
        /// Returns -1 when there is no target and 0 when the target is already within
        /// AttackRangeYd. Otherwise it fires the move-start procs, schedules _moveTask to close the
        /// gap up to attack range, and returns the travel time in ms. The move-stop procs fire
        /// later, in MoveTask.OnExecute, when the scheduled move completes.
        /// </summary>
        public int MoveToCurrentTarget(double yds, int travelTimeMs)
        {
            if (CurrentNpcTask == null) return -1;
            if (CurrentNpcTask.DistanceYd <= AttackRangeYd) return 0;

            if (_moveStartProcs != null) for (int i = 0; i < _moveStartProcs.Length; i++) _moveStartProcs[i].TryEffects(null, null, null);

            // The gap is measured to the edge of attack range, not to the target itself: a
            // distance of 30 yds with a 5 yd range leaves 25 yds to cover.
            var distRem = CurrentNpcTask.DistanceYd - AttackRangeYd;
            if (yds > 0)
            {
                // A step shorter than the gap moves the full yds and uses the whole travelTimeMs;
                // the caller has to call again to keep closing in.
                if (yds < distRem)
                {
                    _moveTask.DistanceYd = yds;
                    ScheduleTask(_moveTask, CurrentTimeMs + travelTimeMs);
                    return travelTimeMs;
                }
                else
                {
                    // The step would overshoot, so only the remaining gap is covered and the time
                    // is scaled to match: travelTimeMs 2000, yds 10, distRem 4 gives 2000 * 4 / 10
                    // = 800 ms. The int cast truncates the result.
                    var usedTimeMs = (int)(travelTimeMs * distRem / yds);
                    _moveTask.DistanceYd = distRem;
                    ScheduleTask(_moveTask, CurrentTimeMs + usedTimeMs);
                    return usedTimeMs;
                }
            }
            else
            {
                // With no step size, the speed formula gives yards per second: 25 yds at speed 7
                // gives 25 / 7 * 1000 = 3571 ms after truncation.
                var speed = ExecuteDoubleFormula(_funcMovementSpeed);
                var movetimeMs = (int)(distRem / speed * 1000);
                _moveTask.DistanceYd = distRem;
                ScheduleTask(_moveTask, CurrentTimeMs + movetimeMs);
                return movetimeMs;
            }
        }

        public class UnitInfo
        {
            public int? StartMs = null;
            public int Count = 0;
        }

        /// <summary>
        /// Logs the start label of the checkpoint under the cursor, falling back to the default
        /// text when there is no such checkpoint or its StartLabel is null, and then fires the
        /// move-start procs. It leaves _inMovePhase alone; OnMovingChange tracks the phase.
        /// </summary>
        public void StartMoving()
        {
            if (IsLoggingEnabled)
            {
                var msg = "Started moving.";
                // The bounds check is needed because SecondsUntilMove can advance
                // _moveCheckpointPos past the last checkpoint.
                if (_moveCheckpointPos >= 0 && _moveCheckpointPos < MovementCheckpoints.Count)
                {
                    msg = MovementCheckpoints[_moveCheckpointPos].StartLabel ?? "Started moving.";
                }
                LogInfoEvent("+Move", msg);
            }
            if (_moveStartProcs == null) return;
            for (int i = 0; i < _moveStartProcs.Length; i++) _moveStartProcs[i].TryEffects(null, null, null);
        }

        /// <summary>
        /// Mirrors StartMoving with the EndLabel and the stop procs. No stop event is logged at
        /// time 0, which matters because the first OnMovingChange call begins with a stop.
        /// </summary>
        public void StopMoving()
        {
            if (IsLoggingEnabled && CurrentTimeMs > 0)
            {
                string msg = "Stopped moving.";
                if (_moveCheckpointPos >= 0 && _moveCheckpointPos < MovementCheckpoints.Count)
                {
                    msg = MovementCheckpoints[_moveCheckpointPos].EndLabel ?? "Stopped moving.";
                }
            LogInfoEvent("-Move", msg);
            }
            if (_moveStopProcs == null) return;
            for (int i = 0; i < _moveStopProcs.Length; i++) _moveStopProcs[i].TryEffects(null, null, null);
        }

        /// <summary>
        /// Creates the action task on first use. It sets _inMovePhase to true and schedules the
        /// task at time 0, so the first OnMovingChange calls StopMoving, which fires the stop
        /// procs, then flips the phase to not moving before looking at the checkpoints.
        /// </summary>
        public void ScheduleMovementProcs()
        {
            if (_moveProcTask == null) _moveProcTask = new ScheduleActionTask(OnMovingChange, this);
            _inMovePhase = true;
            ScheduleTask(_moveProcTask, 0);
        }

        /// <summary>
        /// Flips the phase, then reconciles it with the checkpoint timeline. If a window is active
        /// now but the flip just stopped movement, movement starts again; if the next window is
        /// still in the future but the flip just started movement, it stops again. The task is then
        /// rescheduled for the window's end when moving, or for its start when not moving.
        /// </summary>
        private void OnMovingChange()
        {
            if (_inMovePhase) StopMoving();
            else StartMoving();

            _inMovePhase = !_inMovePhase;
            var timeUntilMove = SecondsUntilMove();
            // 6000 is the sentinel SecondsUntilMove returns when no window is left; the task is
            // then not rescheduled, so the current phase stays as it is.
            if (timeUntilMove == 6000) return;
            if (timeUntilMove == 0 && !_inMovePhase)
            {
                StartMoving();
                _inMovePhase = true;
            }
            else if (timeUntilMove > 0 && _inMovePhase)
            {
                StopMoving();
                _inMovePhase = false;
            }

            // SecondsUntilMove has already moved the cursor past finished windows, so it now
            // points at the current or next window. Because that method treats a window's end as
            // still inside the window, the stop is scheduled one ms later: a window at 10000 ms
            // lasting 3000 ms is ended at 13001.
            var nextMove = MovementCheckpoints[_moveCheckpointPos];
            if (_inMovePhase)
            {
                ScheduleTask(_moveProcTask, nextMove.TimeMs + nextMove.DurationMs + 1);
            }
            else
            {
                ScheduleTask(_moveProcTask, nextMove.TimeMs);
            }
        }

        /// <summary>
        /// With centerOnSelf, returns the allies within radiusYd of the player. Otherwise it
        /// returns the allies within radiusYd of CurrentAllyTask, with that ally first. Results are
        /// cached per radius and center until AllyRangeCheckKey changes, and the caller gets a copy
        /// of the cached list.
        /// </summary>
        public List<AllyTask> GetAlliesInRadius(double radiusYd, bool centerOnSelf = false)
        {
            if (_allyRadiusCheckKey != AllyRangeCheckKey)
            {
                _alliesInRadius = new Dictionary<int, List<AllyTask>>();
                _allyRadiusCheckKey = AllyRangeCheckKey;
            }
            // The key combines the radius in tenths of a yard with the center times 100000. For
            // example, 8 yds around the ally with Id 4 gives 80 + 100000 * 5 = 500080.
            int key = Convert.ToInt32(radiusYd * 10) + 100000 * (centerOnSelf ? 1 : (CurrentAllyTask?.Id ?? 0) + 1);
            List<AllyTask> allies;
            if (!_alliesInRadius.TryGetValue(key, out allies))
            {
                allies = _alliesInRadius[key] = new List<AllyTask>();

                if (centerOnSelf)
                {
                    // Stopping at the first ally beyond the radius is only correct while MoveAlly
                    // keeps the list in ascending distance order.
                    for (var ally = _firstAlly; ally != null; ally = ally.NextAlly)
                    {
                        if (ally.DistanceYd > radiusYd) break;
                        allies.Add(ally);
                    }
                }
                else
                {
                    // With no current ally, the cached list stays empty.
                    if (CurrentAllyTask != null)
                    {
                        allies.Add(CurrentAllyTask);
                        AllyTask a1 = CurrentAllyTask.PreviousAlly;
                        AllyTask a2 = CurrentAllyTask.NextAlly;
                        double dist1 = double.MaxValue;
                        double dist2 = double.MaxValue;
                        // Walks outward in both directions from the center: a1 goes toward closer
                        // allies and a2 toward farther ones. double.MaxValue marks a side whose
                        // distance has not been computed yet. Whichever candidate is nearer and
                        // within the radius is added first, so the result grows roughly in order
                        // of distance from the center. A side is dropped for good once its
                        // neighbour falls outside the radius, and the loop ends when both sides
                        // are dropped.
                        while (a1 != null || a2 != null)
                        {
                            if (a1 != null && dist1 == double.MaxValue)
                            {
                                // An ally of the same Type as the center is measured by its own
                                // GroupingDistanceYd. Any other ally is measured by the difference
                                // between its distance from the player and the center's distance.
                                // For example, at 12 yds against a center at 9 yds the distance is
                                // 3.
                                dist1 = a1.Type == CurrentAllyTask.Type ? a1.GroupingDistanceYd : Math.Abs(CurrentAllyTask.DistanceYd - a1.DistanceYd);
                            }
                            if (a2 != null && dist2 == double.MaxValue)
                            {
                                dist2 = a2.Type == CurrentAllyTask.Type ? a2.GroupingDistanceYd : Math.Abs(CurrentAllyTask.DistanceYd - a2.DistanceYd);
                            }
                            if (a1 != null)
                            {
                                if (dist1 > radiusYd)
                                {
                                    dist1 = double.MaxValue;
                                    a1 = null;
                                }
                                else if (dist1 <= dist2)
                                {
                                    allies.Add(a1);
                                    dist1 = double.MaxValue;
                                    a1 = a1.PreviousAlly;
                                    // After taking a1, both sides are compared again before a2 is
                                    // considered, so a run of closer allies can be added in a row.
                                    continue;
                                }
                            }
                            if (a2 != null)
                            {
                                if (dist2 > radiusYd)
                                {
                                    dist2 = double.MaxValue;
                                    a2 = null;
                                }
                                else if (dist2 <= dist1)
                                {
                                    allies.Add(a2);
                                    dist2 = double.MaxValue;
                                    a2 = a2.NextAlly;
                                }
                            }
                        }
                    }
                }
            }
            

            // A copy is returned, so callers can change their list without touching the cached
            // one.
            return allies.ToList();
        }

        /// <summary>
        /// Returns the current target followed by every present NPC within radiusYd. The list is
        /// cached per radius (in tenths of a yard) until RangeCheckKey changes. The cached list
        /// itself is returned, so callers must not modify it.
        /// </summary>
        public List<NpcTask> GetTargetsInRadius(double radiusYd)
        {
            if (_radiusCheckKey != RangeCheckKey)
            {
                _targetsInRadius = new Dictionary<int, List<NpcTask>>();
                _radiusCheckKey = RangeCheckKey;
            }
            int key = Convert.ToInt32(radiusYd * 10);
            List<NpcTask> targets;
            if (!_targetsInRadius.TryGetValue(key, out targets))
            {
                targets = _targetsInRadius[key] = new List<NpcTask>();
                // If there is no target, or the target is outside attack range, an empty list is
                // cached, so radius counts stay 0 until the target is in range.
                if (CurrentNpcTask == null || CurrentNpcTask.DistanceYd > AttackRangeYd) return targets;

                targets.Add(CurrentNpcTask);
                for (var npc = _firstNpc; npc != null; npc = npc.NextNpc)
                {
                    if (npc != CurrentNpcTask && npc.IsPresent)
                    {
                        // NPCs in the current target's pack are tested by GroupingDistanceYd, and
                        // all other NPCs by distance from the player. Because of this mix, the
                        // whole list is walked instead of stopping early.
                        if (npc.PackName != null && npc.PackName == CurrentNpcTask.PackName)
                        {
                            if (npc.GroupingDistanceYd <= radiusYd) targets.Add(npc);
                        }
                        else
                        {
                            if (npc.DistanceYd <= radiusYd) targets.Add(npc);
                        }
                    }
                }
            }
            return targets;
        }

        /// <summary>
        /// Returns the current target first, even if it is not present, followed by every other
        /// present NPC. The list is cached until RangeCheckKey changes, and callers share it.
        /// </summary>
        public List<NpcTask> GetTargetsAvailable()
        {
            if (_availableCheckKey == RangeCheckKey) return _availableTargets;
            _availableCheckKey = RangeCheckKey;

            var npcs = new List<NpcTask>();
            if (CurrentNpcTask != null) npcs.Add(CurrentNpcTask);
            var npc2 = _firstNpc;
            while (npc2 != null)
            {
                if (npc2 == CurrentNpcTask)
                {
                    npc2 = npc2.NextNpc;
                    continue;
                }
                if (npc2.IsPresent) npcs.Add(npc2);
                npc2 = npc2.NextNpc;
            }

            _availableTargets = npcs;
            return npcs;
        }

        /// <summary>
        /// Returns the present NPCs within AttackRangeYd, with the current target first when it
        /// qualifies. The list is cached until RangeCheckKey changes, and callers share it.
        /// </summary>
        public List<NpcTask> GetTargetsInRange()
        {
            if (_rangeCheckKey == RangeCheckKey) return _targetsInRange;
            _rangeCheckKey = RangeCheckKey;

            var npcs = new List<NpcTask>();
            if (CurrentNpcTask != null && CurrentNpcTask.IsPresent && CurrentNpcTask.DistanceYd <= AttackRangeYd)
            {
                npcs.Add(CurrentNpcTask);
            }
            var npc = _firstNpc;
            while (npc != null)
            {
                if (npc == CurrentNpcTask)
                {
                    npc = npc.NextNpc;
                    continue;
                }
                if (npc.IsPresent && npc.DistanceYd <= AttackRangeYd) npcs.Add(npc);
                npc = npc.NextNpc;
            }

            _targetsInRange = npcs;
            return npcs;
        }

        public bool CanAoe(int count, double radiusYd)
        {
            // Any wait under 600 s counts as possible; the 6000 "never" sentinel is always false.
            return SecondsUntilAoe(count, radiusYd) < 600;
        }

        /// <summary>
        /// Returns 0 if enough targets are within the radius now. Otherwise it returns the seconds
        /// until the first upcoming checkpoint that has at least count targets within no more than
        /// radiusYd, or 6000 if there is none. For example, a matching checkpoint at 45000 ms with
        /// the time at 30000 ms gives 15.
        /// </summary>
        public double SecondsUntilAoe(int count, double radiusYd)
        {
            if (GetTargetsInRadius(radiusYd).Count >= count) return 0;
            if (AoeCheckpoints.Count == 0 || _aoeCheckpointPos >= AoeCheckpoints.Count) return 6000;
            for (int i = _aoeCheckpointPos; i < AoeCheckpoints.Count; i++)
            {
                var c = AoeCheckpoints[i];
                // Checkpoints already in the past advance the stored cursor, so later calls skip
                // them for good. A checkpoint at exactly the current time is kept.
                if (c.TimeMs < CurrentTimeMs) _aoeCheckpointPos++;
                else if (c.Count >= count && c.Radius <= radiusYd) return (c.TimeMs - CurrentTimeMs) / (double)1000;
            }
            return 6000;
        }

        public bool IsMoving()
        {
            // Moving means either inside a scripted movement window or while _moveTask is still
            // scheduled to bring the player to the target.
            return _inMovePhase || _moveTask.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED;
        }

        /// <summary>
        /// Returns 0 inside a window, the seconds until the next window starts, or 6000 when none
        /// is left. The window's end is inclusive: for a window from 10000 ms to 13000 ms, the time
        /// 13000 still returns 0, and the time 8000 returns 2.
        /// </summary>
        public double SecondsUntilMove()
        {
            for (int i = _moveCheckpointPos; i < MovementCheckpoints.Count; i++)
            {
                var c = MovementCheckpoints[i];
                if (c.TimeMs + c.DurationMs < CurrentTimeMs) _moveCheckpointPos++;
                else
                {
                    if (c.TimeMs <= CurrentTimeMs) return 0;
                    return (c.TimeMs - CurrentTimeMs) / (double)1000;
                }
            }
            return 6000;
        }

        /// <summary>
        /// Returns the time left in the current window or the full length of the next one. For a
        /// window at 10000 ms lasting 3000 ms, the time 12000 gives 1.0 and the time 8000 gives
        /// 3.0. It returns 0 when no window is left.
        /// </summary>
        public double NextMovementDurationSec()
        {
            for (int i = _moveCheckpointPos; i < MovementCheckpoints.Count; i++)
            {
                var c = MovementCheckpoints[i];
                if (c.TimeMs + c.DurationMs < CurrentTimeMs) _moveCheckpointPos++;
                else
                {
                    if (c.TimeMs <= CurrentTimeMs) return (c.TimeMs + c.DurationMs - CurrentTimeMs) / (double)1000;
                    return c.DurationMs / (double)1000;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the name of the phase whose window contains the current time, or null between
        /// phases and after the last one. Unlike the movement windows, the end is exclusive, so at
        /// exactly TimeMs + DurationMs the phase is already over.
        /// </summary>
        public string CurrentPhase()
        {
            for (int i = _phaseCheckpointPos; i < PhaseCheckpoints.Count; i++)
            {
                var c = PhaseCheckpoints[i];
                if (c.TimeMs + c.DurationMs <= CurrentTimeMs) _phaseCheckpointPos++;
                else
                {
                    if (c.TimeMs <= CurrentTimeMs) return c.Name;
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Works like SecondsUntilMove, but over the no-target windows and with their own cursor.
        /// </summary>
        public double SecondsUntilNoTarget()
        {
            for (int i = _noTargetCheckpointPos; i < NoTargetCheckpoints.Count; i++)
            {
                var c = NoTargetCheckpoints[i];
                if (c.TimeMs + c.DurationMs < CurrentTimeMs) _noTargetCheckpointPos++;
                else
                {
                    if (c.TimeMs <= CurrentTimeMs) return 0;
                    return (c.TimeMs - CurrentTimeMs) / (double)1000;
                }
            }
            return 6000;
        }

        /// <summary>
        /// Works like NextMovementDurationSec, but over the no-target windows.
        /// </summary>
        public double NextNoTargetDurationSec()
        {
            for (int i = _noTargetCheckpointPos; i < NoTargetCheckpoints.Count; i++)
            {
                var c = NoTargetCheckpoints[i];
                if (c.TimeMs + c.DurationMs < CurrentTimeMs) _noTargetCheckpointPos++;
                else
                {
                    if (c.TimeMs <= CurrentTimeMs) return (c.TimeMs + c.DurationMs - CurrentTimeMs) / (double)1000;
                    return c.DurationMs / (double)1000;
                }
            }
            return 0;
        }

        /// <summary>
        /// SecondsUntilAoe reads TimeMs, Count and Radius; the other fields are not used in this
        /// code.
        /// </summary>
        internal class AoeCheckpoint
        {
            public string Name;
            public int TimeMs;
            public double Radius;
            public int Count;
            public int DurationMs;
            public string StartLabel;
            public string EndLabel;
        }

        /// <summary>
        /// Scheduled by MoveToCurrentTarget with the yards to cover. When it runs, it fires the
        /// stop procs, shortens whichever NPC is current at that moment by DistanceYd (never below
        /// 0), and bumps RangeCheckKey so the target caches rebuild. Reset keeps nothing to clear,
        /// because DistanceYd is set again before every scheduling.
        /// </summary>
        private class MoveTask : WowSimulatorTask
        {
            public double DistanceYd = 0;

            public MoveTask(WowSimulator sim) : base(sim) { }
            public override void OnExecute()
            {
                if (_sim._moveStopProcs != null) for (int i = 0; i < _sim._moveStopProcs.Length; i++) _sim._moveStopProcs[i].TryEffects(null, null, null);
                if (_sim.CurrentNpcTask != null) _sim.CurrentNpcTask.SetDistance(Math.Max(0, _sim.CurrentNpcTask.DistanceYd - DistanceYd));
                _sim.RangeCheckKey++;
            }

            public override void Reset()
            {
                return;
            }
        }

        /// <summary>
        /// Unlinks the ally if it is already listed, then reinserts it by DistanceYd. The list
        /// stays sorted only if this is called after every change to an ally's distance.
        /// </summary>
        internal void MoveAlly(AllyTask task)
        {
            if (task.InAllyList)
            {
                if (task.PreviousAlly != null) task.PreviousAlly.NextAlly = task.NextAlly;
                else _firstAlly = task.NextAlly;
                if (task.NextAlly != null) task.NextAlly.PreviousAlly = task.PreviousAlly;
                else _lastAlly = task.PreviousAlly;
                task.PreviousAlly = null;
                task.NextAlly = null;
                task.InAllyList = false;
            }

            task.InAllyList = true;
            // The 20 yd split only decides which end the scan starts from. Both scans place the
            // ally after any allies at an equal distance, so the order comes out the same either
            // way.
            if (task.DistanceYd <= 20)
            {
                for (var npc = _firstAlly; npc != null; npc = npc.NextAlly)
                {
                    if (npc.DistanceYd > task.DistanceYd)
                    {
                        task.PreviousAlly = npc.PreviousAlly;
                        task.NextAlly = npc;
                        npc.PreviousAlly = task;
                        if (task.PreviousAlly == null) _firstAlly = task;
                        else task.PreviousAlly.NextAlly = task;
                        return;
                    }
                }
                task.PreviousAlly = _lastAlly;
                if (_lastAlly != null) _lastAlly.NextAlly = task;
                else _firstAlly = task;
                _lastAlly = task;
            }
            else
            {
                for (var npc = _lastAlly; npc != null; npc = npc.PreviousAlly)
                {
                    if (npc.DistanceYd <= task.DistanceYd)
                    {
                        task.PreviousAlly = npc;
                        task.NextAlly = npc.NextAlly;
                        npc.NextAlly = task;
                        if (task.NextAlly == null) _lastAlly = task;
                        else task.NextAlly.PreviousAlly = task;
                        return;
                    }
                }
                task.NextAlly = _firstAlly;
                if (_firstAlly != null) _firstAlly.PreviousAlly = task;
                else _lastAlly = task;
                _firstAlly = task;
            }
        }

        /// <summary>
        /// Same unlink-and-reinsert as MoveAlly, but for NPCs, splitting the scan direction at
        /// AttackRangeYd. GetTargetsInRange and the radius queries depend on the order it keeps.
        /// </summary>
        internal void MoveNpc(NpcTask task)
        {
            if (task.InNpcList)
            {
                if (task.PreviousNpc != null) task.PreviousNpc.NextNpc = task.NextNpc;
                else _firstNpc = task.NextNpc;
                if (task.NextNpc != null) task.NextNpc.PreviousNpc = task.PreviousNpc;
                else _lastNpc= task.PreviousNpc;
                task.PreviousNpc = null;
                task.NextNpc = null;
                task.InNpcList = false;
            }

            task.InNpcList = true;
            if (task.DistanceYd <= AttackRangeYd)
            {
                for (var npc = _firstNpc; npc != null; npc = npc.NextNpc)
                {
                    if (npc.DistanceYd > task.DistanceYd)
                    {
                        task.PreviousNpc = npc.PreviousNpc;
                        task.NextNpc = npc;
                        npc.PreviousNpc = task;
                        if (task.PreviousNpc == null) _firstNpc = task;
                        else task.PreviousNpc.NextNpc = task;
                        return;
                    }
                }
                task.PreviousNpc = _lastNpc;
                if (_lastNpc != null) _lastNpc.NextNpc = task;
                else _firstNpc = task;
                _lastNpc = task;
            }
            else
            {
                for (var npc = _lastNpc; npc != null; npc = npc.PreviousNpc)
                {
                    if (npc.DistanceYd <= task.DistanceYd)
                    {
                        task.PreviousNpc = npc;
                        task.NextNpc = npc.NextNpc;
                        npc.NextNpc = task;
                        if (task.NextNpc == null) _lastNpc = task;
                        else task.NextNpc.PreviousNpc = task;
                        return;
                    }
                }
                task.NextNpc = _firstNpc;
                if (_firstNpc != null) _firstNpc.PreviousNpc = task;
                else _lastNpc = task;
                _firstNpc = task;
            }
        }

        /// <summary>
        /// An iterator, so nothing runs until it is enumerated. First it yields the targets in the
        /// radius that lack any listed buff or dot, in the order GetTargetsInRadius gives. Then it
        /// yields the fully covered targets, soonest-expiring first, with ties broken by distance.
        /// It overwrites CustomValue on the covered NPCs.
        /// </summary>
        public IEnumerable<NpcTask> BuffThenClosestNpcIterate(List<string> buffs, List<string> dots, double radiusYd)
        {
            var missing = new List<NpcTask>();
            var applied = new List<NpcTask>();
            int required = (buffs?.Count ?? 0) + (dots?.Count ?? 0);
            foreach (var npc in GetTargetsInRadius(radiusYd))
            {
                int found = 0;
                if (buffs != null)
                {
                    foreach (var buff in buffs)
                    {
                        bool active = false;
                        List<BuffEffect> effects;
                        // A buff name maps to several effects, and any one of them active on the
                        // NPC counts. A name with no entry in _buffEffects is never found, so
                        // every target ends up in the missing list.
                        if (_buffEffects.TryGetValue(buff, out effects))
                        {
                            foreach (var effect in effects)
                            {
                                if (effect.GetNpcActiveDebuff(npc) != null)
                                {
                                    active = true;
                                    found++;
                                    break;
                                }
                            }
                            if (active) continue;
                        }
                    }
                }
                if (dots != null)
                {
                    foreach (var dot in dots)
                    {
                        if (npc.HasDot(dot)) found++;
                    }
                }
                // A target counts as covered only if every buff group and every dot is found on
                // it. Each buff is counted at most once, because the effect loop breaks after the
                // first active effect.
                if (found == required) applied.Add(npc);
                else missing.Add(npc);
            }

            foreach (var npc in missing) yield return npc;

            foreach (var npc in applied)
            {
                // CustomValue becomes the shortest remaining time among all active buff effects
                // and dots: a debuff with 4.2 s left and a dot with 7 s left give 4.2.
                npc.CustomValue = double.MaxValue;
                if (buffs != null)
                {
                    foreach (var buff in buffs)
                    {
                        List<BuffEffect> effects;
                        if (_buffEffects.TryGetValue(buff, out effects))
                        {
                            foreach (var effect in effects)
                            {
                                var debuff = effect.GetNpcActiveDebuff(npc);
                                if (debuff != null) npc.CustomValue = Math.Min(npc.CustomValue, debuff.GetTimeRemainingSec());
                            }
                        }
                    }
                }
                if (dots != null)
                {
                    foreach (var dotName in dots)
                    {
                        // Dots are looked up under the current source task's Id, or the player's
                        // Id when there is no source task.
                        var dot = npc.GetDot(CurrentSourceTask?.Id ?? Player.Id, dotName);
                        if (dot != null) npc.CustomValue = Math.Min(npc.CustomValue, dot.GetTimeRemainingSec());
                    }
                }
            }
            applied.Sort(CompareByCustomValueThenDistance);

            foreach (var npc in applied) yield return npc;
        }

        /// <summary>
        /// Sorts ascending by CustomValue. Ties use GroupingDistanceYd for NPCs in the current
        /// target's pack and DistanceYd for the rest, which reads CurrentNpcTask.PackName.
        /// </summary>
        private int CompareByCustomValueThenDistance(NpcTask a, NpcTask b)
        {
            int result = a.CustomValue.CompareTo(b.CustomValue);
            if (result == 0)
            {
                double distA = a.PackName != null && a.PackName == CurrentNpcTask.PackName ? a.GroupingDistanceYd : a.DistanceYd;
                double distB = b.PackName != null && b.PackName == CurrentNpcTask.PackName ? b.GroupingDistanceYd : b.DistanceYd;
                result = distA.CompareTo(distB);
            }
            return result;
        }

        private class CacheEntry<T>
        {
            public int Id;
            public Func<WowSimulator, T> Func;
            public ulong Mask;
            public CacheEntryTypes Type;
            public T Const;
            public bool ConstSet;
            public Dictionary<ulong, T> Cache = new Dictionary<ulong, T>();
            public HashSet<WowStats> DependsOnStats;

            /// <summary>
            /// The clone copies the configuration and makes a separate copy of DependsOnStats. It
            /// gets a fresh, empty Cache and keeps the default Id.
            /// </summary>
            public CacheEntry<T> Clone()
            {
                var entry = new CacheEntry<T>()
                {
                    Func = Func,
                    Mask = Mask,
                    Type = Type,
                    Const = Const,
                    ConstSet = ConstSet
                };
                if (DependsOnStats != null)
                {
                    entry.DependsOnStats = new HashSet<WowStats>(DependsOnStats);
                }
                return entry;
            }
        }

        private class PendingCacheEntry
        {
            public int Id;
            public object Func;
            public string Type;
            public List<KeyValuePair<string, List<System.Linq.Expressions.Expression>>> Calls;
            public string SpellName;
            public string Formula;
            public bool IsPowerRegen;
            public bool IsAlternatePowerRegen;
            public SpellAction CooldownSpell;
            public BuffEffect StatBuff;
        }

        /// <summary>
        /// Wraps a MetricTracker. On the first read of the average, min or max, the tracker is
        /// seeded from the DefaultFunc formula if nothing has been recorded yet. Clear empties the
        /// tracker and allows seeding again; Reset only replaces the StartValue dictionaries.
        /// </summary>
        public class LearnedValue
        {
            private WowSimulator _sim;
            public string Name;
            public LearnedValueTypes Type;
            public MetricTracker Tracker = new MetricTracker();
            public Dictionary<int, double> StartValue = new Dictionary<int, double>();
            public Dictionary<int, double> StartValue2 = new Dictionary<int, double>();
            public int DefaultFunc = -1;
            public int ConditionFunc = -1;
            public bool SwitchOffOnEnd = false;

            private bool _defaultSet = false;

            public LearnedValue(WowSimulator sim)
            {
                _sim = sim;
            }

            public void Clear()
            {
                _defaultSet = false;
                Tracker.Reset();
                Reset();
            }

            public void Reset()
            {
                StartValue = new Dictionary<int, double>();
                StartValue2 = new Dictionary<int, double>();
            }

            private void SetDefault()
            {
                // The flag is set before the early return, so seeding is tried only once per
                // Clear, even when there is no default or values already exist.
                _defaultSet = true;
                if (DefaultFunc == -1 || Tracker.Count > 0) return;

                Tracker.Avg = _sim.ExecuteDoubleFormula(DefaultFunc);
                Tracker.Min = Tracker.Avg;
                Tracker.Max = Tracker.Avg;
            }

            public double GetAverage()
            {
                if (!_defaultSet) SetDefault();
                return Tracker.Avg;
            }

            public double GetMin()
            {
                if (!_defaultSet) SetDefault();
                // A min still at double.MaxValue, or a max still at double.MinValue, is treated as
                // no recorded value and reported as 0.
                if (Tracker.Min == double.MaxValue) return 0;
                return Tracker.Min;
            }

            public double GetMax()
            {
                if (!_defaultSet) SetDefault();
                if (Tracker.Max == double.MinValue) return 0;
                return Tracker.Max;
            }
        }
    }
}
