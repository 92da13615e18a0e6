/*
 * Tracks one resource for a simulated character, either a continuous pool bounded by
 * formula-driven minimum and maximum or a set of runes whose count is the current power.
 * Regeneration is applied lazily: every read or change first credits rate × elapsed time since the
 * last credit, and a single PowerBoundaryTask is kept on the simulator's schedule for the moment
 * the pool would hit a bound, so capped or depleted procs fire on time. Runes move between a ready
 * queue, at most three recharging slots and a depleted queue. An optional snapshot freezes the
 * value seen after the simulator's snapshot cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Report;

namespace CyvaRa.Wow.Simulator
{
    internal class PowerTracker
    {
        /// <summary>
        /// Each *Func field below is a formula handle passed to ExecuteDoubleFormula; -1 means no
        /// formula, which makes MaxPower and PowerRegen return 0 and disables regeneration.
        /// </summary>
        private PowerTypes _powerType;
        private double _powerCurrent;
        private double _powerMin;
        /// <summary>
        /// Simulator time of the last regen credit; CheckPowerRegen credits only the span after it
        /// and RegenRunes uses it to place rune-ready times inside that span.
        /// </summary>
        private int _lastPowerRegenMs;

        /// <summary>
        /// Built on the first Reset for runic power, keyed 1..MaxPower(); the rune count stays
        /// fixed for later resets even if the max formula changes.
        /// </summary>
        private Dictionary<int, Rune> _runes;
        private Queue<Rune> _runesReady;
        /// <summary>
        /// Spent runes waiting in FIFO order for a free recharging slot.
        /// </summary>
        private Queue<Rune> _runesDepleted;
        /// <summary>
        /// At most MAX_RUNES_RECHARGING runes cool down at once; _runesRechargingCount counts the
        /// occupied slots.
        /// </summary>
        private Rune[] _runesRecharging;
        private int _runesRechargingCount;
        /// <summary>
        /// Cooldown of one rune in ms; regen amounts are fractions of a rune, so an amount of 0.2
        /// cuts 2000 ms of cooldown.
        /// </summary>
        private const int RUNE_COOLDOWN_MS = 10000;
        private const int MAX_RUNES_RECHARGING = 3;

        private PowerBoundaryTask _powerBoundaryTask;

        // Proc lists retained across resets
        private Proc[] _procsPowerCapped;
        /// <summary>
        /// Null until a proc of that kind is added; TryProcs treats null as no procs.
        /// </summary>
        private Proc[] _procsPowerDepleted;
        /// <summary>
        /// Set by the first Reset so proc sorting happens once; procs added after that keep their
        /// appended position.
        /// </summary>
        private bool _init;

        private WowSimulator _sim;
        /// <summary>
        /// Power seen at the snapshot cutoff, adjusted only by predictable changes; null while no
        /// snapshot is active.
        /// </summary>
        private PowerSnapshot _snapshot;
        private bool _canSnapshot;
        /// <summary>
        /// Cached report row for regen totals, cleared on each Reset and fetched again on first
        /// use.
        /// </summary>
        private FightReportRow _regenRow;
        private SpellIdentifier _powerRegenIdentifier;

        private string _procLabel;
        private int _powerMinFunc = -1;
        private int _powerMaxFunc = -1;
        private int _powerStartFunc = -1;
        private int _powerRegenPerSecFunc = -1;

        public PowerTypes PowerType => _powerType;

        /// <summary>
        /// The boundary task is created here and reused for every rescheduling, so the tracker has
        /// at most one pending boundary event.
        /// </summary>
        public PowerTracker(WowSimulator sim, string procLabel, bool snapshot, SpellIdentifier _regenIdentifier,
            PowerTypes powerType, int powerMinFunc, int powerStartFunc, int powerMaxFunc, int powerRegenFunc)
        {
            _sim = sim;
            _powerBoundaryTask = new PowerBoundaryTask(sim, this);
            _procLabel = procLabel;
            _canSnapshot = snapshot;
            _powerRegenIdentifier = _regenIdentifier;
            _powerType = powerType;
            _powerMinFunc = powerMinFunc;
            _powerStartFunc = powerStartFunc;
            _powerMaxFunc = powerMaxFunc;
            _powerRegenPerSecFunc = powerRegenFunc;
        }

        /// <summary>
        /// depleted selects the list fired when power falls to the minimum; otherwise the proc
        /// joins the list fired when power reaches its cap.
        /// </summary>
        public void AddProc(Proc proc, bool depleted)
        {
            if (depleted)
            {
                AddProc(proc, ref _procsPowerDepleted);
            }
            else
            {
                AddProc(proc, ref _procsPowerCapped);
            }
        }

        /// <summary>
        /// Replaces the array with a copy one element longer, so the field passed by ref ends up
        /// pointing at the new array.
        /// </summary>
        private void AddProc(Proc proc, ref Proc[] array)
        {
            if (array == null)
            {
                array = new[] { proc };
            }
            else
            {
                var procs = array.ToList();
                procs.Add(proc);
                array = procs.ToArray();
            }
        }

        private void TryProcs(Proc[] procs)
        {
            if (procs == null)
            {
                return;
            }

            foreach (var proc in procs)
            {
                // Proc effects are tried with no source or target, tagged only with this tracker's
                // label.
                proc.TryEffects(null, null, _procLabel);
            }
        }

        /// <summary>
        /// Must run before each simulation pass: it restores start power, resets regen time to 0
        /// and reschedules the boundary event.
        /// </summary>
        public void Reset()
        {
            // Procs once sorted don't need to be sorted on reset
            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_procsPowerCapped);
                Proc.SortProcs(_procsPowerDepleted);
            }
            _snapshot = null;
            _regenRow = null;
            // Minimum and start values are evaluated once per reset; the maximum is evaluated
            // again on every use.
            _powerMin = _sim.ExecuteDoubleFormula(_powerMinFunc);
            _powerCurrent = _sim.ExecuteDoubleFormula(_powerStartFunc);
            _lastPowerRegenMs = 0;
            if (_powerType == PowerTypes.RunicPower)
            {
                if (_runes == null)
                {
                    // The rune count is MaxPower() at first reset, converted with rounding, so a
                    // max of 6 gives runes 1..6.
                    var max = Convert.ToInt32(MaxPower());
                    _runes = new Dictionary<int, Rune>(max);
                    for (var i = 1; i <= max; i++)
                    {
                        _runes[i] = new Rune { Id = i };
                    }
                    _runesReady = new Queue<Rune>(max);
                    _runesDepleted = new Queue<Rune>(max);
                    _runesRecharging = new Rune[MAX_RUNES_RECHARGING];
                }
                // Every rune starts ready with no cooldown, in id order, and nothing is recharging
                // or depleted.
                _runesReady.Clear();
                for (var i = 1; i <= _runes.Count; i++)
                {
                    _runes[i].CooldownRemainingMs = 0;
                    _runesReady.Enqueue(_runes[i]);
                }
                _runesDepleted.Clear();
                for (var i = 0; i < _runesRecharging.Length; i++)
                {
                    _runesRecharging[i] = null;
                }
                _runesRechargingCount = 0;
            }
            SchedulePowerBoundaryEvent(0);
        }

        /// <summary>
        /// Used by simulator when regen per sec value can be changed during the combat.
        /// Function will check if power boundary event timing should be updated
        /// accounting for most possible changes:
        /// - gain aura that scales power regeneration 1.05 times
        /// - self buff added to the character that adds additional power regen 
        /// - gear changes that cause item trigger the change in regen per sec
        /// </summary>
        public void UpdatePowerRegen()
        {
            // Power boundary event needs to be updated as regeneration has been scaled,
            // but not repredictable by the formula
            _sim.CancelTask(_powerBoundaryTask);
            // Passing 0 makes the scheduler read the current maximum from its formula.
            SchedulePowerBoundaryEvent(0);
        }

        /// <summary>
        /// Computes when power will next hit a bound at the current regen rate and schedules the
        /// boundary task for then, or cancels it when no bound lies ahead; max of 0 means read
        /// MaxPower().
        /// </summary>
        private void SchedulePowerBoundaryEvent(double max)
        {
            double regenPerSec = PowerRegen();
            if (regenPerSec == 0)
            {
                return;
            }
            if (max == 0)
            {
                max = MaxPower();
            }
            // Current power is clamped first because the max formula may have dropped since the
            // last change.
            _powerCurrent = Math.Min(_powerCurrent, max);
            int msToNextEvent = 0;
            if (regenPerSec < 0)
            {
                if (_powerCurrent > _powerMin)
                {
                    // Time to drain to the minimum, e.g. 50 power, min 0 and -10 per second give
                    // 5000 ms.
                    msToNextEvent = (int)Math.Ceiling((_powerCurrent - _powerMin) / -regenPerSec * 1000);
                }
            }
            else if (_powerType == PowerTypes.RunicPower)
            {
                // rune power capped will cause the power boundary event to fire
                // when a rune finishes cooldown and power becomes full
                if (_powerCurrent < _runes.Count)
                {
                    int msToCooldown = 0;
                    if (_runesDepleted.Count > 0)
                    {
                        // Cooldown in ms still to go, later turned into simulator time by the
                        // regen rate.
                        msToCooldown = _runesRecharging[_runesDepleted.Count - 1].CooldownRemainingMs + RUNE_COOLDOWN_MS;
                    }
                    else
                    {
                        msToCooldown = (_runesRechargingCount == 0) ? 0 : _runesRecharging[_runesRechargingCount - 1].CooldownRemainingMs;
                    }
                    // Regen is in runes per second, so ms of cooldown become real ms as cooldown /
                    // 10000 / rate × 1000; with 4000 ms left and rate 0.1 this gives 4000 ms.
                    msToNextEvent = (int)Math.Ceiling((double)msToCooldown / RUNE_COOLDOWN_MS / regenPerSec * 1000);
                }
            }
            else if (_powerCurrent < max)
            {
                // Time to fill to max, e.g. 40 of 100 at 20 per second gives 3000 ms.
                msToNextEvent = (int)Math.Ceiling((max - _powerCurrent) / regenPerSec * 1000);
            }
            // A zero wait means power already sits on the bound it moves toward, so no event is
            // kept.
            if (msToNextEvent > 0)
            {
                _sim.ScheduleTask(_powerBoundaryTask, _sim.CurrentTimeMs + msToNextEvent);
            }
            else
            {
                _sim.CancelTask(_powerBoundaryTask);
            }
        }

        /// <summary>
        /// Fires at a predicted bound; reading power there credits regen, and that credit runs the
        /// capped or depleted procs.
        /// </summary>
        private class PowerBoundaryTask : WowSimulatorTask
        {
            private PowerTracker _tracker;

            public PowerBoundaryTask(WowSimulator sim, PowerTracker tracker) : base(sim)
            {
                _tracker = tracker;
            }

            public override void OnExecute()
            {
                // power is requested in order for regen formula to be evaluated first
                _tracker.Power();
            }

            public override void Reset()
            {
            }
        }

        // Checks power regen.
        // Called at the beginning of function that use the power (Add power, get power, TimeToPower)
        // given the time elapsed tracks the change in power regenerated
        // or schedules the next power boundary event that regenerates the power
        private void CheckPowerRegen(bool scheduleEvent)
        {
            // Checking twice in the same ms does not make sense as time is not elapsed,
            // checking before construct or formula is complete is
            if (_powerRegenPerSecFunc == -1 || _sim.CurrentTimeMs == _lastPowerRegenMs)
            {
                return;
            }

            // The rate is read at credit time and applied to the whole span since the last credit.
            double regenPerSec = _sim.ExecuteDoubleFormula(_powerRegenPerSecFunc);
            if (regenPerSec == 0)
            {
                _sim.CancelTask(_powerBoundaryTask);
            }
            else
            {
                // real time regen when done after the fact, so should be recorded
                regenPerSec *= (double)(_sim.CurrentTimeMs - _lastPowerRegenMs) / 1000;
                // Regen is marked predictable so it still updates an active snapshot during
                // unpredictable events.
                AddPower(regenPerSec, isPredictable: true, fromRegen: true, scheduleEvent: scheduleEvent);
            }

            // Updated only after AddPower, since RegenRunes uses the old value to date rune-ready
            // events.
            _lastPowerRegenMs = _sim.CurrentTimeMs;
        }

        /// <summary>
        /// Public entry for gains and spends; returns the amount wasted, which is only tallied when
        /// reporting is enabled.
        /// </summary>
        public double AddPower(double amt)
        {
            // Rescheduling is left to the regen step only when no further AddPower call follows;
            // otherwise the call below reschedules once.
            CheckPowerRegen(amt == 0);
            if (amt == 0)
            {
                // nothing to do actually
                return 0;
            }
            return AddPower(amt, isPredictable: false, fromRegen: false, scheduleEvent: true);
        }

        /// <summary>
        /// Applies one change, clamps it, keeps the snapshot in step, records regen totals, fires
        /// procs on reaching a bound and optionally reschedules the boundary event.
        /// </summary>
        private double AddPower(double amt, bool isPredictable, bool fromRegen, bool scheduleEvent)
        {
            double max = MaxPower();
            _powerCurrent = Math.Min(_powerCurrent, max);
            // Taken before the change so a new snapshot holds the pre-change power.
            TakePowerSnapshot();
            double prevPower = _powerCurrent;
            bool procsCheckNeeded = false;
            double waste = 0;
            if (_powerType == PowerTypes.RunicPower)
            {
                waste = AddRune(amt, isPredictable, fromRegen);
                // For runes the capped list fires when the last rune becomes ready.
                procsCheckNeeded = _powerCurrent != prevPower && (_powerCurrent == _runes.Count);
            }
            else
            {
                _powerCurrent += amt;
                if (_powerCurrent > max)
                {
                    _powerCurrent = max;
                }
                else if (_powerCurrent < _powerMin)
                {
                    _powerCurrent = _powerMin;
                }
                // Procs fire only on the change that lands on a bound, not on repeated hits while
                // already there.
                procsCheckNeeded = _powerCurrent != prevPower && (_powerCurrent == _powerMin || _powerCurrent == max);
                // During unpredictable events only regen is allowed to move the snapshot.
                if (_snapshot != null && (isPredictable || !_sim.InUnpredictableEvent))
                {
                    _snapshot.Power = _snapshot.Power + (_powerCurrent - prevPower);
                }
                if (_sim.IsReportEnabled && fromRegen && amt > 0)
                {
                    var regenRow = RegenReportRow();
                    if (regenRow != null)
                    {
                        var actualGain = _powerCurrent - prevPower;
                        // Report totals are stored in thousandths of a power point.
                        regenRow.Total += Convert.ToInt64(actualGain * 1000);
                        waste = amt - actualGain;
                        if (actualGain < amt)
                        {
                            regenRow.NormalTotal += Convert.ToInt64(waste * 1000);
                        }
                    }
                }
            }
            if (procsCheckNeeded)
            {
                // A bound equal to _powerMin picks the depleted list; any other bound picks the
                // capped list.
                var procs = (_powerCurrent == _powerMin) ? _procsPowerDepleted : _procsPowerCapped;
                TryProcs(procs);
            }
            if (scheduleEvent)
            {
                SchedulePowerBoundaryEvent(max);
            }
            return waste;
        }

        /// <summary>
        /// Returns the snapshot value when one applies, otherwise current power after crediting
        /// regen.
        /// </summary>
        public double Power()
        {
            _powerCurrent = Math.Min(_powerCurrent, MaxPower());
            CheckPowerRegen(scheduleEvent: true);
            var snapshot = GetSnapshot();
            if (snapshot != null && snapshot.Power != null)
            {
                return snapshot.Power.Value;
            }
            return _powerCurrent;
        }

        // No MaxPower checks, used for logging
        internal double DebugPower()
        {
            return _powerCurrent;
        }

        /// <summary>
        /// Evaluated on every call, so the cap follows buffs and gear changes.
        /// </summary>
        public double MaxPower()
        {
            if (_powerMaxFunc != -1)
            {
                return _sim.ExecuteDoubleFormula(_powerMaxFunc);
            }
            return 0;
        }

        public double PowerRegen()
        {
            if (_powerRegenPerSecFunc != -1)
            {
                return _sim.ExecuteDoubleFormula(_powerRegenPerSecFunc);
            }
            return 0;
        }

        private class PowerSnapshot
        {
            public int TimeMs;
            public double? Power;
        }

        private class Rune
        {
            public int Id;
            public int CooldownRemainingMs;
        }

        /// <summary>
        /// Moves runes between ready, recharging and depleted for regen, gains and spends, keeps
        /// the snapshot in step and returns the wasted fraction of runes.
        /// </summary>
        private double AddRune(double amt, bool predictable, bool fromRegen)
        {
            double totalWaste = 0;

            var prevPower = _powerCurrent;
            if (fromRegen)
            {
                double totalGain = 0;
                RegenRunes(amt, out totalGain, out totalWaste);
                // Regen totals are reported in thousandths of a rune.
                if (_sim.IsReportEnabled && (totalGain > 0 || totalWaste > 0))
                {
                    var regenRow = RegenReportRow();
                    if (regenRow != null)
                    {
                        if (totalGain > 0)
                        {
                            regenRow.Total += Convert.ToInt64(totalGain * 1000);
                        }
                        if (totalWaste > 0)
                        {
                            regenRow.NormalTotal += Convert.ToInt64(totalWaste * 1000);
                        }
                    }
                }
            }
            else if (amt > 0)
            {
                // Convert.ToInt32 rounds to the nearest even integer, so 2.5 gains 2 runes.
                var runesToGain = Convert.ToInt32(amt);
                while (runesToGain > 0 && _runesDepleted.Count > 0)
                {
                    // gain instantly depleted runes
                    var rune = _runesDepleted.Dequeue();
                    _runesReady.Enqueue(rune);
                    rune.CooldownRemainingMs = 0;
                    _powerCurrent++;
                    runesToGain--;
                    if (_sim.IsLoggingEnabled)
                    {
                        _sim.LogInfoEvent("Rune Ready", $"Rune {rune.Id} is ready");
                    }
                }
                // Recharging runes are taken from the last occupied slot backward, so the slot
                // prefix stays contiguous.
                while (runesToGain > 0 && _runesRechargingCount > 0)
                {
                    // gain runes cooling down
                    _runesRechargingCount--;
                    var rune = _runesRecharging[_runesRechargingCount];
                    _runesRecharging[_runesRechargingCount] = null;
                    _runesReady.Enqueue(rune);
                    if (_sim.IsReportEnabled)
                    {
                        // Progress already made on this rune is discarded, e.g. 4000 ms left means
                        // 0.6 of a rune wasted.
                        totalWaste += (RUNE_COOLDOWN_MS - rune.CooldownRemainingMs) / (double)RUNE_COOLDOWN_MS;
                    }
                    rune.CooldownRemainingMs = 0;
                    _powerCurrent++;
                    runesToGain--;
                    if (_sim.IsLoggingEnabled)
                    {
                        _sim.LogInfoEvent("Rune Ready", $"Rune {rune.Id} is ready");
                    }
                }
                // Gains beyond every spent rune count fully as waste.
                if (_sim.IsReportEnabled && runesToGain > 0)
                {   
                    totalWaste += runesToGain;
                }
            }
            else if (amt < 0)
            {
                // Callers must not spend more runes than are ready, because Queue.Dequeue throws
                // on an empty queue.
                var runesToLose = Convert.ToInt32(-amt);
                for (var i = 0; i < runesToLose; i++)
                {
                    var rune = _runesReady.Dequeue();
                    rune.CooldownRemainingMs = RUNE_COOLDOWN_MS;
                    _powerCurrent--;
                    // A spent rune takes a free recharging slot if one exists; otherwise it waits
                    // in the depleted queue.
                    if (_runesRechargingCount < MAX_RUNES_RECHARGING)
                    {
                        _runesRecharging[_runesRechargingCount] = rune;
                        _runesRechargingCount++;
                        if (_sim.IsLoggingEnabled)
                        {
                            _sim.LogInfoEvent("Rune Recharge", $"Rune {rune.Id} started recharging");
                        }
                    }
                    else
                    {
                        _runesDepleted.Enqueue(rune);
                        if (_sim.IsLoggingEnabled)
                        {
                            _sim.LogInfoEvent("Rune Depleted", $"Rune {rune.Id} depleted");
                        }
                    }
                }

            }
            if (_snapshot != null && (predictable || !_sim.InUnpredictableEvent))
            {
                _snapshot.Power = _snapshot.Power + (_powerCurrent - prevPower);
            }
            return totalWaste;
        }

        /// <summary>
        /// Spreads a regen amount over recharging runes, readies those reaching zero, starts
        /// depleted runes in freed slots and reports gain as the total cooldown removed across all
        /// runes.
        /// </summary>
        private void RegenRunes(double amt, out double totalGain, out double totalWaste)
        {
            totalGain = 0;
            totalWaste = 0;
            // Amount in runes becomes ms of cooldown, e.g. 0.2 becomes 2000 ms.
            var cdReductionMs = Convert.ToInt32(amt * RUNE_COOLDOWN_MS);
            Dictionary<int, int> cooldowns = null;
            // Cooldowns before the tick let the gain be measured per rune afterwards.
            if (_sim.IsReportEnabled)
            {
                // we need to keep track of actual spend cooldown on each report for report
                cooldowns = new Dictionary<int, int>();
                foreach (var rune in _runes.Values)
                {
                    cooldowns[rune.Id] = rune.CooldownRemainingMs;
                }
            }
            bool runeGained;
            do
            {
                runeGained = false;
                // A pass ends at the first empty slot, and after a rune becomes ready the scan
                // restarts so a newly started rune also gets this tick's reduction.
                for (var i = 0; i < _runesRecharging.Length; i++)
                {
                    var rune = _runesRecharging[i];
                    if (rune == null)
                    {
                        break;
                    }
                    var runeCdMs = rune.CooldownRemainingMs;
                    rune.CooldownRemainingMs -= cdReductionMs;
                    if (rune.CooldownRemainingMs <= 0)
                    {
                        // calculate real time of the event for logging
                        var readyAtTimeMs = (rune.CooldownRemainingMs == 0) ?
                            _sim.CurrentTimeMs :
                            Convert.ToInt32(_lastPowerRegenMs + (double)(runeCdMs * (_sim.CurrentTimeMs - _lastPowerRegenMs) / cdReductionMs));
                        // Example: last credit 1000, now 3000, rate 0.1 gives 2000 ms of
                        // reduction; a rune with 500 ms left is ready at 1500 and its 1500 ms past
                        // zero is 0.15 of a rune.
                        var totalCdWaste = (_sim.CurrentTimeMs - readyAtTimeMs) / (double)RUNE_COOLDOWN_MS;
                        if (_sim.IsLoggingEnabled)
                        {
                            _sim.LogInfoEventAtTime(readyAtTimeMs, "Rune Ready", $"Rune {rune.Id} is ready");
                        }
                        // The freed slot is cleared before StartDepletedRune compacts slots and
                        // fills the next free one.
                        _runesRecharging[i] = null;
                        _runesReady.Enqueue(rune);
                        rune.CooldownRemainingMs = 0;
                        _runesRechargingCount--;
                        _powerCurrent++;
                        // A depleted rune starts with what this rune had left before the tick
                        // (runeCdMs) on top of a full cooldown; the next pass takes this tick's
                        // reduction off it too, so the time spent past zero counts toward its
                        // cooldown.
                        if (StartDepletedRune(readyAtTimeMs, runeCdMs) == false)
                        {
                            if (_sim.IsReportEnabled)
                            {
                                // With no depleted rune to carry the time past zero, that time is
                                // lost regen.
                                totalWaste += totalCdWaste;
                            }
                        }
                        runeGained = true;
                        break;
                    }
                }
            }
            while (runeGained);
            if (_sim.IsReportEnabled)
            {
                foreach (var rune in _runes.Values)
                {
                    // Continuing the example, the finished rune gives 0.05 and a depleted rune
                    // started at 10500 and cut to 8500 gives 0.15, totalling the 0.2 credited.
                    totalGain += (double)(cooldowns[rune.Id] - rune.CooldownRemainingMs) / RUNE_COOLDOWN_MS;
                }
            }
        }

        /// <summary>
        /// Returns true when a depleted rune began recharging, starting at offsetMs plus a full
        /// cooldown so the caller's pending reduction brings it to the right value.
        /// </summary>
        private bool StartDepletedRune(int startMs, int offsetMs)
        {
            // compact recharing runes to the beginning of the runes array
            if (_runesRechargingCount > 0)
            {
                // Shifts slots left until slot 0 is occupied.
                while (_runesRecharging[0] == null)
                {
                    for (var i = 0; i < _runesRecharging.Length - 1; i++)
                    {
                        _runesRecharging[i] = _runesRecharging[i + 1];
                        _runesRecharging[i + 1] = null;
                    }
                }
            }

            // start depleted runes recharge whenever possible
            if (_runesDepleted.Count > 0)
            {
                // The oldest depleted rune recharges first, placed after the occupied slots.
                var rune = _runesDepleted.Dequeue();
                _runesRecharging[_runesRechargingCount] = rune;
                _runesRechargingCount++;
                rune.CooldownRemainingMs = RUNE_COOLDOWN_MS + offsetMs;
                if (_sim.IsLoggingEnabled)
                {
                    _sim.LogInfoEventAtTime(startMs, "Rune Recharge", $"Rune {rune.Id} started recharging");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Estimates ms until the given number of runes is ready, using recharging runes only;
        /// runesPerSec of 0 means use the regen formula.
        /// </summary>
        public int TimeToRunesMs(double runes, double runesPerSec = 0)
        {
            if (_powerCurrent >= runes)
            {
                return 0;
            }
            if (runesPerSec == 0)
            {
                runesPerSec = PowerRegen();
            }
            // Real ms for one full rune cooldown, e.g. 10000 ms at 0.1 runes per second.
            var rechargeMs = 1000 / runesPerSec;
            double powerCurrent = _powerCurrent;
            int timeToRunes = 0;
            for (var i = 0; i < _runesRechargingCount; i++)
            {
                // Recharging slots tick down together, so the wait is the longest of the runes
                // needed.
                timeToRunes = Math.Max(timeToRunes, (int)Math.Ceiling(rechargeMs * _runesRecharging[i].CooldownRemainingMs / RUNE_COOLDOWN_MS));
                powerCurrent += 1;
                if (powerCurrent >= runes)
                {
                    break;
                }
            }
            // Depleted runes are not counted, so needing them returns the fight duration as a
            // never-within-the-fight answer.
            if (powerCurrent < runes)
            {
                // power entirely regenerated
                return _sim.DurationMs;
            }
            return timeToRunes;
        }

        // take snapshot at certain time to simplify concurrency calculations that are done before Power gets introduced into the healing formulas
        private void TakePowerSnapshot()
        {
            // Snapshots are off unless enabled when the tracker was constructed.
            if (!_canSnapshot)
            {
                return;
            }
            // A snapshot taken for an earlier cutoff is discarded.
            if (_snapshot != null && _snapshot.TimeMs != _sim.SnapshotCutoffMs)
            {
                _snapshot = null;
            }
            // No snapshot exists before the cutoff or when the cutoff is 0.
            if (_sim.SnapshotCutoffMs == 0 || _sim.CurrentTimeMs < _sim.SnapshotCutoffMs)
            {
                return;
            }
            // Created only once per cutoff; later changes adjust it through AddPower and AddRune.
            if (_snapshot == null)
            {
                _snapshot = new PowerSnapshot
                {
                    TimeMs = _sim.SnapshotCutoffMs,
                    Power = _powerCurrent
                };
            }
        }

        /// <summary>
        /// Snapshots are used only when the simulator enables them and the stored cutoff still
        /// matches.
        /// </summary>
        private PowerSnapshot GetSnapshot()
        {
            if (!_sim.UseSnapshots || _snapshot == null ||
                _snapshot.TimeMs != _sim.SnapshotCutoffMs)
            {
                return null;
            }
            return _snapshot;
        }

        /// <summary>
        /// Returns null when there is no regen formula or identifier, which skips regen reporting.
        /// </summary>
        private FightReportRow RegenReportRow()
        {
            if (_powerRegenPerSecFunc == -1 || _powerRegenIdentifier == null)
            {
                return null;
            }
            if (_regenRow == null)
            {
                _regenRow = _sim.Data.GetResourceRow(_powerRegenIdentifier.Id);
            }
            return _regenRow;
        }
    }
}
