/*
 * Models one NPC's presence across a simulated fight. The constructor turns the NPC's JSON
 * intervals into per-phase raw interval lists, expanding timed "factory" entries and filling the
 * gaps between them with a filler. Reset then lays those raw intervals out against the phase
 * lengths and the fight length. The result is flat parallel arrays in which each targetable window
 * is an even start entry followed by an odd end entry. OnExecute is scheduled at each boundary: it
 * flips IsPresent/IsDead, applies distance and flags, and reschedules itself for the next
 * boundary. On-demand NPCs skip the timeline and come and go through Spawn, Despawn and their
 * spawn duration. The same object also keeps the debuffs, dots, stat modifiers, the packed buff
 * key, pack membership, a health curve and drink breaks that the rest of the simulator reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    internal class NpcTask : WowSimulatorTask
    {
        /// <summary>
        /// Accumulates one phase's layout, and later the merged layout of all phases. Intervals,
        /// Distances, BigMelees, DieAtEnds, OocAtEnds and LogLabels (when logging) get two entries
        /// per targetable window, so their indices line up with _intervals.
        /// </summary>
        private class IntervalInfo
        {
            /// <summary>
            /// Start/end pairs in simulation ms for targetable windows: even index is a start, odd
            /// index is an end.
            /// </summary>
            public List<int> Intervals;
            /// <summary>
            /// Start/end pairs for untargetable intervals, kept separately so they never drive
            /// OnExecute.
            /// </summary>
            public List<int> UnIntervals;
            /// <summary>
            /// Start ms of every kept interval, targetable or not, in layout order; other NPCs
            /// anchor to these by index.
            /// </summary>
            public List<int> AnchorPoints;

            public List<double> Distances;
            public List<bool> BigMelees;
            public List<bool> DieAtEnds;
            public List<bool> OocAtEnds;
            /// <summary>
            /// Key is the drink start ms, value is its duration ms.
            /// </summary>
            public List<KeyValuePair<int, int>> Drinks;
            /// <summary>
            /// Per heal event type, start/end pairs of the targetable intervals tagged with that
            /// type.
            /// </summary>
            public Dictionary<SimHealEventTypes, List<int>> HealEventIntervals;

            public List<string> LogLabels;

            /// <summary>
            /// Sum of targetable window lengths after clipping to the phase end.
            /// </summary>
            public int TotalDurationMs;
        };

        public int Id;

        public int NpcId;

        public BossNpcJson Json;

        public BossPackJson PackJson;

        public bool IsPresent;

        public bool IsDead;

        public int StartTimeMs;

        /// <summary>
        /// Recomputed on every Reset, from the anchor NPC or from StartTimeSec. It is shifted by
        /// the phase start when the NPC belongs to one phase.
        /// </summary>
        private int _baseStartTimeMs;

        /// <summary>
        /// Time of the next scheduled boundary; -1 once the timeline is exhausted or for on-demand
        /// NPCs.
        /// </summary>
        public int NextIntervalMs;

        private List<BossPhaseJson> _phases;

        /// <summary>
        /// One list per entry of _phases, at the same index.
        /// </summary>
        private List<List<BossNpcIntervalJson>> _rawIntervals;

        /// <summary>
        /// Planned targetable ms for scheduled NPCs; for on-demand NPCs it is overwritten with the
        /// accumulated presence on each despawn.
        /// </summary>
        private int _totalDurationMs;

        /// <summary>
        /// Presence ms from completed windows (or spawns); the current open window is added in
        /// TotalMsPresent.
        /// </summary>
        private int _durationMs;

        /// <summary>
        /// Index into _intervals of the next boundary to run. When it is odd, the NPC is inside a
        /// window and the next boundary ends it.
        /// </summary>
        private int _intervalPos;

        private int[] _intervals;

        private string[] _intervalLabels;

        private int[] _unIntervals;

        private int _drinkPos;

        private int[] _drink;

        private int[] _drinkDurations;

        public double DistanceYd { get; private set; }

        /// <summary>
        /// Parallel to _intervals: the start entry is the distance at appearance, the end entry the
        /// distance after leaving; 0 means keep the current distance.
        /// </summary>
        private double[] _distances;

        /// <summary>
        /// Copied from IntervalInfo.AnchorPoints and read by GetAnchorStartMs of NPCs anchored to
        /// this one.
        /// </summary>
        private int[] _anchorPoints;

        private bool[] _bigMelees;

        private bool[] _dieAtEnds;

        private bool[] _oocAtEnds;

        /// <summary>
        /// Heal event pairs after touching or overlapping consecutive pairs are merged in Reset.
        /// </summary>
        private Dictionary<SimHealEventTypes, int[]> _healEventIntervals;

        /// <summary>
        /// Makes the tank-only BossTask.StartNpc call happen once per run.
        /// </summary>
        private bool _started;

        private double _groupingDistanceYd;

        public string PackName;

        /// <summary>
        /// Other NPCs sharing this NPC's pack; distance changes propagate through this set.
        /// </summary>
        private HashSet<NpcTask> _packNpcs;

        public double GroupingDistanceYd { get { return _groupingDistanceYd; } }

        public int TotalDurationMs { get { return _totalDurationMs; } }

        /// <summary>
        /// Damage per second of planned targetable time. With TotalDurationMs at 0 the double
        /// division gives infinity, or NaN if Damage is also 0.
        /// </summary>
        public double Dps { get { return Damage / (TotalDurationMs / 1000.0); } }

        public bool OnDemand { get; private set; }

        /// <summary>
        /// A dead NPC is never valid. A scheduled NPC is valid while not dead even between windows,
        /// while an on-demand NPC must also be present.
        /// </summary>
        public bool IsValid()
        {
            return !IsDead && (!OnDemand || IsPresent);
        }

        private readonly bool _isTank;

        private readonly bool _isRanged;

        /// <summary>
        /// Per stat, a map from buff id to value; allocated only for tanks, so IncrementExtra and
        /// AddMult with a nonzero buffId require a tank.
        /// </summary>
        private Dictionary<WowStats, Dictionary<int, double>> _tankAdditional;

        private Dictionary<WowStats, Dictionary<int, double>> _tankMultipliers;

        /// <summary>
        /// Flat additions per stat; StatExtra returns 0 for a stat with no entry.
        /// </summary>
        private Dictionary<WowStats, double> _additional = new Dictionary<WowStats, double>();

        /// <summary>
        /// Compounded multipliers per stat; a missing or 0 entry reads as 1 in StatMultiplier.
        /// </summary>
        private Dictionary<WowStats, double> _multipliers = new Dictionary<WowStats, double>();

        /// <summary>
        /// Bit field in which each tracked debuff or dot stores its stack count at its CacheBit,
        /// cleared through CacheBitMask.
        /// </summary>
        public ulong BuffKey;

        /// <summary>
        /// BuffKey as seen through snapshot values at the current snapshot cutoff.
        /// </summary>
        private ulong _snapshotBuffKey;

        /// <summary>
        /// The SnapshotCutoffMs that _snapshotBuffKey belongs to; int.MinValue after Reset means no
        /// snapshot yet.
        /// </summary>
        private int _snapshotMs;

        /// <summary>
        /// Keyed by the combined unique id and source id built in AddDebuff and GetDebuff.
        /// </summary>
        private readonly Dictionary<ulong, Effects.BuffEffect> _debuffs = new Dictionary<ulong, Effects.BuffEffect>();

        /// <summary>
        /// Dot name to source id to effect, so the same dot from different sources is kept apart.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, Effects.DotEffect>> _dots = new Dictionary<string, Dictionary<int, Effects.DotEffect>>();

        public HashSet<Effects.IgnoreDamageEffect> IgnoreDamageEffects = new HashSet<Effects.IgnoreDamageEffect>();

        public double Damage;

        internal NpcTask PreviousNpc;

        internal NpcTask NextNpc;

        internal bool InNpcList;

        internal bool InExecuteRange;

        internal double ExecuteRangePercent;

        /// <summary>
        /// Map from time-based health fraction to reported health fraction; read only on the first
        /// ResetHealthTracking.
        /// </summary>
        public Dictionary<double, double> HealthModifiers;

        /// <summary>
        /// Breakpoints in descending order of key, bracketed by (1,1) and (0,0).
        /// </summary>
        private List<double[]> _healthPoints;

        private bool _healthPointsInit;

        private int _healthPointPos;

        /// <summary>
        /// Simulation ms at which the current on-demand spawn began.
        /// </summary>
        private int _spawnedMs;

        /// <summary>
        /// Length of the current on-demand spawn; the despawn is scheduled this long after
        /// spawning.
        /// </summary>
        private int _spawnDurationMs;

        /// <summary>
        /// Grown by AddProc and sorted once on the first Reset.
        /// </summary>
        private Proc[] _diedProcs;

        private bool _init;

        public double CustomValue;

        public HashSet<SpellAction> ChannelingSpells;

        /// <summary>
        /// Drink runs through this task so each drink can be scheduled at its own time.
        /// </summary>
        private readonly ScheduleActionTask _drinkTask;

        public bool IsRaging;

        /// <summary>
        /// Raised by one for each present scheduled non-boss NPC when another such NPC dies under
        /// Bolstering; cleared on death and on Reset.
        /// </summary>
        public int BolsterCount;

        private readonly bool _isBolstering;

        public bool DisableMiss;

        /// <summary>
        /// Copies JSON settings, reads tank/ranged from the character and builds the raw per-phase
        /// intervals. The timeline arrays exist only after Reset.
        /// </summary>
        public NpcTask(WowSimulator sim, int id, BossJson boss, BossNpcJson json, BossPackJson packJson, WowSimulatorParameters parameters)
            : base(sim)
        {
            Id = id;
            NpcId = json.Id;
            Json = json;
            PackJson = packJson;

            // On-demand NPCs never take part in Bolstering.
            _isBolstering = !Json.OnDemand && parameters.HasMythicPlusAffix(MythicPlusAffixes.Bolstering);

            // Truncates to whole ms, e.g. 2.5 s becomes 2500.
            _baseStartTimeMs = (int)(Json.StartTimeSec * 1000);
            StartTimeMs = _baseStartTimeMs;

            // Without a pack the grouping distance is 0.
            _groupingDistanceYd = PackJson?.GroupingDistanceYd ?? 0;

            OnDemand = Json.OnDemand;

            DisableMiss = Json.DisableMiss;

            if (packJson != null) { PackName = packJson.Name; }

            _isTank = _sim.Character.SubSpec.IsTank();
            _isRanged = !_sim.Character.SubSpec.IsMelee();

            // Only tanks track per-buff stat changes; the inner maps are created in Reset from the
            // player's tank stats.
            if (_isTank)
            {
                _tankAdditional = new Dictionary<WowStats, Dictionary<int, double>>();
                _tankMultipliers = new Dictionary<WowStats, Dictionary<int, double>>();
            }

            _drinkTask = new ScheduleActionTask(Drink, sim);

            InitializeRawIntervals(boss);
        }

        /// <summary>
        /// On-demand NPCs ignore boss phases. If there are no phases, one full-length phase named
        /// "PhaseOne" with TotalPercent 1 is synthesized and intervals are not filtered by phase
        /// name.
        /// </summary>
        private void InitializeRawIntervals(BossJson boss)
        {
            bool hasPhases = true;
            _phases = OnDemand ? null : boss.Phases;
            // The null-conditional comparison is false when _phases is null, so a null list falls
            // into the synthesized phase.
            if (_phases?.Count > 0)
            {
                _phases = boss.Phases;
            }
            else
            {
                hasPhases = false;
                _phases = new List<BossPhaseJson>
                {
                    new BossPhaseJson { Name = "PhaseOne", TotalPercent = 1 }
                };
            }

            _rawIntervals = new List<List<BossNpcIntervalJson>>();
            // Keeps _rawIntervals index-aligned with _phases.
            for (int i = 0; i < _phases.Count; i++)
            {
                InitializePhaseRawIntervals(_phases[i], hasPhases);
            }
        }

        /// <summary>
        /// Collects this NPC's intervals for one phase. If none has Times, they are stored as-is.
        /// Otherwise every time in Times becomes its own interval, and the gaps around them are
        /// filled with clones of the filler interval.
        /// </summary>
        private void InitializePhaseRawIntervals(BossPhaseJson phase, bool hasPhases)
        {
            // Without real phases every interval is kept, whatever its Phase value.
            List<BossNpcIntervalJson> rawIntervals = Json.Intervals.Where(x => !hasPhases || (hasPhases && x.Phase == phase.Name)).ToList();
            // Any on an empty list is false, so a phase with no intervals stores an empty list.
            if (!rawIntervals.Any(x => x.Times?.Count > 0))
            {
                _rawIntervals.Add(rawIntervals);
                return;
            }

            List<BossNpcIntervalJson> factory = new List<BossNpcIntervalJson>();
            // Index 0 exists because at least one interval has Times. All the gap arithmetic below
            // uses this one unit.
            NpcIntervalTypes type = rawIntervals[0].Type;
            foreach (BossNpcIntervalJson r in rawIntervals)
            {
                if (r.Type != type)
                {
                    throw new ChillFormatException("If an NPC has a factory interval, they must all be the same Type.");
                }

                // Each time gives a separate copy whose Times holds only that time. Non-filler
                // intervals without Times are rejected, while fillers are allowed and used below.
                if (r.Times?.Count > 0)
                {
                    foreach (int t in r.Times)
                    {
                        BossNpcIntervalJson factoryInterval = JsonUtility.Clone(r);
                        factoryInterval.Times = new List<int> { t };
                        factory.Add(factoryInterval);
                    }
                }
                else if (!r.IsFiller)
                {
                    throw new ChillFormatException("If an NPC has a factory interval, it cannot have any 'normal' intervals.");
                }
            }

            // Sorted by time so neighbouring entries can be checked for overlap and gaps computed
            // in order.
            factory.Sort((a,b) => a.Times[0].CompareTo(b.Times[0]));
            for (int i = 0; i < factory.Count - 1; i++)
            {
                // Times are compared in the interval's own units: seconds for Sec, percent points
                // for TotalPercent, where Value is a fraction. For example, TotalPercent entries
                // at 20 and 25 with Value 0.1 give 20 + 10 > 25 and throw.
                int factoryMs = Convert.ToInt32(factory[i].Value * (type == NpcIntervalTypes.TotalPercent ? 100 : 1));
                if (factory[i].Times[0] + factoryMs > factory[i + 1].Times[0])
                {
                    throw new ChillFormatException("Two factory-generated intervals overlap. Can't do that.");
                }
            }

            // First throws InvalidOperationException when no filler exists, so factory mode needs
            // one.
            BossNpcIntervalJson filler = rawIntervals.First(x => x.IsFiller);
            // Walks the gaps from last to first so Insert at i does not shift the factory entries
            // still to be read. Gap i runs from the end of factory[i-1] (or 0) to the start of
            // factory[i] (or the end value). For example, Sec entries at 10 and 30 of 5 s with
            // FillerMaxValue 60 yield filler 10, entry, filler 15, entry, filler 25.
            for (int i = factory.Count; i >= 0; i--)
            {
                double start;
                if (i == 0)
                {
                    start = 0;
                }
                else
                {
                    start = factory[i - 1].Times[0] + factory[i-1].Value * (type == NpcIntervalTypes.TotalPercent ? 100 : 1);
                }

                double end;
                if (i == factory.Count)
                {
                    // The closing gap ends at FillerMaxValue for Sec and at 100 for any other
                    // type.
                    end = type == NpcIntervalTypes.Sec ? filler.FillerMaxValue : 100;
                }
                else
                {
                    end = factory[i].Times[0];
                }

                // Adjacent factory entries leave no gap, and no filler is inserted there.
                if (end - start > 0)
                {
                    BossNpcIntervalJson interval = JsonUtility.Clone(filler);
                    // The clone is marked non-filler so it is laid out like any ordinary interval.
                    // TotalPercent lengths are turned back from percent points into a fraction.
                    interval.IsFiller = false;
                    interval.Value = end - start;

                    if (type == NpcIntervalTypes.TotalPercent) { interval.Value /= 100; }

                    factory.Insert(i, interval);
                }
            }

            _rawIntervals.Add(factory);
        }

        /// <summary>
        /// Only NpcDied procs can be attached; they fire from TryProcs when the NPC dies.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            if (type == ProcTriggerTypes.NpcDied)
            {
                AddProc(proc, ref _diedProcs);
            }
            else
            {
                throw new ChillFormatException("The specified proc trigger type is not implemented for spell buff effects: " + type);
            }
        }

        /// <summary>
        /// Grows the array by copying and replaces the caller's reference through ref.
        /// </summary>
        private void AddProc(Proc proc, ref Proc[] array)
        {
            if (array == null)
            {
                array = new Proc[] { proc };
            }
            else
            {
                List<Proc> list = array.ToList();
                list.Add(proc);
                array = list.ToArray();
            }
        }

        public void SetPackNpcs(IEnumerable<NpcTask> packNpcs)
        {
            _packNpcs = new HashSet<NpcTask>(packNpcs);
        }

        /// <summary>
        /// Returns int.MinValue when the index is past this NPC's anchor points; Reset maps that to
        /// a start after the fight's end. It reads _anchorPoints, so this NPC must already have
        /// been laid out by a Reset.
        /// </summary>
        private int GetAnchorStartMs(int anchorIndex)
        {
            if (anchorIndex >= _anchorPoints.Length) { return int.MinValue; }

            return _anchorPoints[anchorIndex];
        }

        /// <summary>
        /// Clears per-run state, and for scheduled NPCs rebuilds the whole timeline. Random draws
        /// in ResetPhaseIntervals are repeated on each call, so each run can get a different
        /// layout. Layout also appends AoE and movement checkpoints to the simulator's lists.
        /// </summary>
        public override void Reset()
        {
            // The died procs are sorted only once, on the first Reset.
            if (!_init) { _init = true; Proc.SortProcs(_diedProcs); }

            Damage = 0;

            _intervalPos = 0;
            _drinkPos = 0;
            _durationMs = 0;
            IsPresent = false;
            IsDead = false;
            _started = false;
            IsRaging = false;
            BolsterCount = 0;

            // A fresh set is allocated per run rather than cleared.
            ChannelingSpells = new HashSet<SpellAction>();

            _additional.Clear();
            _multipliers.Clear();
            // Each tank stat gets fresh buff-id maps. Entries for stats not in TankStats are left
            // in _tankAdditional, while _tankMultipliers is emptied first.
            if (_isTank)
            {
                _tankMultipliers.Clear();
                foreach (WowStats stat in _sim.Player.TankStats)
                {
                    _tankAdditional[stat] = new Dictionary<int, double>();
                    _tankMultipliers[stat] = new Dictionary<int, double>();
                }
            }
            // Effects are reset in place but stay registered in _debuffs and _dots.
            foreach (Effects.BuffEffect effect in _debuffs.Values) { effect.Reset(); }
            foreach (Dictionary<int, Effects.DotEffect> effects in _dots.Values)
            {
                foreach (Effects.DotEffect effect in effects.Values) { effect.Reset(); }
            }

            BuffKey = 0;
            _snapshotBuffKey = 0;
            // int.MinValue never equals a cutoff, so GetSnapshotBuffKey returns the live BuffKey
            // until an update happens at a cutoff.
            _snapshotMs = int.MinValue;
            InExecuteRange = false;

            IgnoreDamageEffects.Clear();

            // On-demand NPCs have no timeline: NextIntervalMs stays -1 until Spawn, and they leave
            // any pack joined in the previous run.
            if (OnDemand)
            {
                RemoveFromPack();
                StartTimeMs = _baseStartTimeMs;
                NextIntervalMs = -1;
                DistanceYd = 0;
                _spawnedMs = 0;
                _spawnDurationMs = 0;
            }
            else
            {
                if (Json.AnchorTo != null)
                {
                    List<NpcTask> anchoredTo;
                    if (!_sim.NpcTasks.TryGetValue(Json.AnchorTo, out anchoredTo))
                    {
                        throw new ChillFormatException("NPC " + Json.Name + " is anchored to an NPC that cannot be found: " + Json.AnchorTo);
                    }

                    // Uses the first NPC registered under the AnchorTo name. A missing anchor
                    // index pushes the start past the fight's end so the NPC never appears.
                    _baseStartTimeMs = anchoredTo[0].GetAnchorStartMs(Json.AnchorInterval);
                    if (_baseStartTimeMs == int.MinValue)
                    {
                        _baseStartTimeMs = _sim.DurationMs + 1;
                    }
                }
                else
                {
                    _baseStartTimeMs = (int)(Json.StartTimeSec * 1000);
                }

                IntervalInfo info = new IntervalInfo();

                // Fixed-length phases are summed first, and DynamicPercent phases share what
                // remains. For example, a 300000 ms fight with one 60 s phase leaves 240000, so
                // DynamicPercent 0.5 gives 120000.
                int phaseTotalMs = 0;
                foreach (BossPhaseJson phase in _phases)
                {
                    if (phase.TotalDurationSec > 0) { phaseTotalMs += Convert.ToInt32(phase.TotalDurationSec * 1000); }
                }
                int dynamicTotalMs = Math.Max(_sim.DurationMs - phaseTotalMs, 0);

                int totalMs = 0;

                double startDistanceYd = 0;
                if (PackJson != null)
                {
                    // Pack distances take precedence over the NPC's own, and ranged characters use
                    // the ranged distance only when it is positive.
                    startDistanceYd = _isRanged && PackJson.RangedStartDistanceYd > 0 ? PackJson.RangedStartDistanceYd : PackJson.StartDistanceYd;
                }
                else
                {
                    startDistanceYd = (_isRanged && Json.RangedStartDistanceYd > 0) ? Json.RangedStartDistanceYd : Json.StartDistanceYd;
                }

                // totalMs is the simulation time at which the current phase starts.
                for (int phaseIndex = 0; phaseIndex < _phases.Count; phaseIndex++)
                {
                    BossPhaseJson phase = _phases[phaseIndex];

                    int phaseDurationMs = 0;
                    // Priority of phase length: a fixed TotalDurationSec, then DynamicPercent of
                    // the remainder, then TotalPercent of the whole fight.
                    if (phase.TotalDurationSec > 0)
                    {
                        phaseDurationMs = Convert.ToInt32(phase.TotalDurationSec * 1000);
                    }
                    else if (phase.DynamicPercent > 0)
                    {
                        phaseDurationMs = Convert.ToInt32(phase.DynamicPercent * dynamicTotalMs);
                    }
                    else
                    {
                        phaseDurationMs = Convert.ToInt32((phase.TotalPercent) * _sim.DurationMs);
                    }

                    // Clips the phase so the phases together never exceed the fight length.
                    if (totalMs + phaseDurationMs > _sim.DurationMs) { phaseDurationMs = _sim.DurationMs - totalMs; }

                    // An NPC without a Phase takes part in every phase; otherwise only in its
                    // named phase.
                    if (String.IsNullOrEmpty(Json.Phase) || Json.Phase == phase.Name)
                    {
                        int targetableDurationMs = 0;
                        // Targetable time is a share of the whole fight for NPCs without a Phase
                        // and of the phase length for phase-bound ones. For example, TotalPercent
                        // 0.5 of 300000 gives 150000. It becomes ResetPhaseIntervals' totalMs.
                        int duration = String.IsNullOrEmpty(Json.Phase) ? _sim.DurationMs : phaseDurationMs;
                        if (Json.TotalDurationSec > 0)
                        {
                            targetableDurationMs = Convert.ToInt32(Json.TotalDurationSec * 1000);
                        }
                        else
                        {
                            targetableDurationMs = Convert.ToInt32(Json.TotalPercent * duration);
                        }

                        // Phase-bound, unanchored NPCs count StartTimeSec from the phase start.
                        // For example, 5 s in a phase starting at 60000 gives 65000.
                        if (Json.Phase == phase.Name && Json.AnchorTo == null) { _baseStartTimeMs += totalMs; }

                        if (_rawIntervals[phaseIndex].Count > 0)
                        {
                            // Phases that end before the NPC's start contribute nothing.
                            if (_baseStartTimeMs < totalMs + phaseDurationMs)
                            {
                                IntervalInfo newInfo = ResetPhaseIntervals(_rawIntervals[phaseIndex], phase, totalMs, phaseDurationMs, targetableDurationMs, startDistanceYd);

                                if (info.Intervals == null)
                                {
                                    info = newInfo;
                                }
                                else
                                {
                                    /* If the last added interval ends at or after the new one's start, merge them. */
                                    if (info.Intervals.Count > 0 && newInfo.Intervals.Count > 0 && info.Intervals[info.Intervals.Count - 1] >= newInfo.Intervals[0])
                                    {
                                        // Example: previous windows [0,60000] and new
                                        // [60000,90000] become [0,90000]. The previous last pair
                                        // is dropped and the new pair's start takes over the
                                        // earlier start.
                                        newInfo.Intervals[0] = info.Intervals[info.Intervals.Count - 2];
                                        info.Intervals.RemoveAt(info.Intervals.Count - 1);
                                        info.Intervals.RemoveAt(info.Intervals.Count - 1);

                                        // A flag set on the dropped pair carries over to both
                                        // entries of the new first pair, keeping each pair's two
                                        // entries equal.
                                        if (info.BigMelees[info.BigMelees.Count - 2] || info.BigMelees[info.BigMelees.Count - 1])
                                        {
                                            newInfo.BigMelees[0] = newInfo.BigMelees[1] = true;
                                        }
                                        info.BigMelees.RemoveAt(info.BigMelees.Count - 1);
                                        info.BigMelees.RemoveAt(info.BigMelees.Count - 1);

                                        if (info.DieAtEnds[info.DieAtEnds.Count - 2] || info.DieAtEnds[info.DieAtEnds.Count - 1])
                                        {
                                            newInfo.DieAtEnds[0] = newInfo.DieAtEnds[1] = true;
                                        }
                                        info.DieAtEnds.RemoveAt(info.DieAtEnds.Count - 1);
                                        info.DieAtEnds.RemoveAt(info.DieAtEnds.Count - 1);

                                        if (info.OocAtEnds[info.OocAtEnds.Count - 2] || info.OocAtEnds[info.OocAtEnds.Count - 1])
                                        {
                                            newInfo.OocAtEnds[0] = newInfo.OocAtEnds[1] = true;
                                        }
                                        info.OocAtEnds.RemoveAt(info.OocAtEnds.Count - 1);
                                        info.OocAtEnds.RemoveAt(info.OocAtEnds.Count - 1);

                                        // The merged window keeps the earlier window's start
                                        // distance.
                                        newInfo.Distances[0] = info.Distances[info.Distances.Count - 2];
                                        info.Distances.RemoveAt(info.Distances.Count - 1);
                                        info.Distances.RemoveAt(info.Distances.Count - 1);

                                        // AnchorPoints have one entry per interval, not per pair,
                                        // so only the last is dropped and its value replaces the
                                        // new first anchor.
                                        newInfo.AnchorPoints[0] = info.AnchorPoints[info.AnchorPoints.Count - 1];
                                        info.AnchorPoints.RemoveAt(info.AnchorPoints.Count - 1);

                                        if (_sim.IsLoggingEnabled)
                                        {
                                            newInfo.LogLabels[0] = info.LogLabels[info.LogLabels.Count - 2];
                                            info.LogLabels.RemoveAt(info.LogLabels.Count - 1);
                                            info.LogLabels.RemoveAt(info.LogLabels.Count - 1);
                                        }
                                    }
                                    else if (info.UnIntervals.Count > 0 && newInfo.UnIntervals.Count > 0 && info.UnIntervals[info.UnIntervals.Count - 1] >= newInfo.UnIntervals[0])
                                    {
                                        newInfo.UnIntervals[0] = info.UnIntervals[info.UnIntervals.Count - 2];
                                        info.UnIntervals.RemoveAt(info.UnIntervals.Count - 1);
                                        info.UnIntervals.RemoveAt(info.UnIntervals.Count - 1);
                                    }

                                    info.TotalDurationMs += newInfo.TotalDurationMs;
                                    info.Intervals.AddRange(newInfo.Intervals);
                                    info.UnIntervals.AddRange(newInfo.UnIntervals);
                                    info.Distances.AddRange(newInfo.Distances);
                                    info.BigMelees.AddRange(newInfo.BigMelees);
                                    info.DieAtEnds.AddRange(newInfo.DieAtEnds);
                                    info.OocAtEnds.AddRange(newInfo.OocAtEnds);
                                    info.LogLabels.AddRange(newInfo.LogLabels);
                                    info.AnchorPoints.AddRange(newInfo.AnchorPoints);
                                    info.Drinks.AddRange(newInfo.Drinks);
                                    // A heal type seen for the first time takes over the new list
                                    // object; otherwise the pairs are appended in phase order.
                                    foreach (var kvp in newInfo.HealEventIntervals)
                                    {
                                        List<int> intervalList;
                                        if (!info.HealEventIntervals.TryGetValue(kvp.Key, out intervalList))
                                        {
                                            info.HealEventIntervals[kvp.Key] = kvp.Value;
                                        }
                                        else
                                        {
                                            intervalList.AddRange(kvp.Value);
                                        }
                                    }
                                }

                                // The next phase starts from the last recorded end distance.
                                if (info.Distances.Count > 0)
                                {
                                    startDistanceYd = info.Distances[info.Distances.Count - 1];
                                }
                            }
                        }
                    }

                    totalMs += phaseDurationMs;

                    // Later phases are skipped once the fight length is reached.
                    if (totalMs >= _sim.DurationMs)
                    {
                        break;
                    }
                }

                // With no laid-out intervals, a zero-length window at the base start gives the
                // arrays a valid pair. TotalDurationMs stays 0, so the NPC is scheduled past the
                // end.
                if (info.Intervals == null)
                {
                    info = new IntervalInfo
                    {
                        AnchorPoints = new List<int>() { _baseStartTimeMs },

                        BigMelees = new List<bool> { false, false },
                        DieAtEnds = new List<bool> { false, false },
                        OocAtEnds = new List<bool> { false, false },
                        Drinks = new List<KeyValuePair<int, int>>(),
                        HealEventIntervals = new Dictionary<SimHealEventTypes, List<int>>(),

                        Intervals = new List<int> { _baseStartTimeMs, _baseStartTimeMs },
                        LogLabels = !_sim.IsLoggingEnabled ? new List<string>() : new List<string> { "", "" },
                        Distances = new List<double> { 0, 0 },
                        UnIntervals = new List<int>(),
                    };
                }

                _totalDurationMs = info.TotalDurationMs;
                _intervals = info.Intervals.ToArray();
                _unIntervals = info.UnIntervals.ToArray();
                _anchorPoints = info.AnchorPoints.ToArray();
                _distances = info.Distances.ToArray();
                _bigMelees = info.BigMelees.ToArray();
                _dieAtEnds = info.DieAtEnds.ToArray();
                _oocAtEnds = info.OocAtEnds.ToArray();
                // Drinks are split into parallel arrays of start times and durations, indexed by
                // _drinkPos.
                _drink = info.Drinks.Select(x => x.Key).ToArray();
                _drinkDurations = info.Drinks.Select(x => x.Value).ToArray();
                _healEventIntervals = new Dictionary<SimHealEventTypes, int[]>();
                foreach (var kvp in info.HealEventIntervals)
                {
                    List<int> intervals = kvp.Value;
                    // Walks the pairs from the end. When a pair starts at or before the previous
                    // pair's end, that end is replaced by this pair's end and the pair is removed.
                    // For example, [0,10,10,20] becomes [0,20].
                    for (int i = intervals.Count - 1; i >= 2; i -= 2)
                    {
                        if (intervals[i - 1] <= intervals[i - 2])
                        {
                            intervals[i - 2] = intervals[i];
                            intervals.RemoveAt(i);
                            intervals.RemoveAt(i - 1);
                        }
                    }

                    _healEventIntervals[kvp.Key] = intervals.ToArray();
                }
                // Labels exist only with logging on; OnExecute reads _intervalLabels only in that
                // case.
                if (_sim.IsLoggingEnabled)
                {
                    _intervalLabels = info.LogLabels.ToArray();
                }

                // Falls back to the pack or NPC start distance when no window was laid out.
                DistanceYd = _distances.Length > 0 ? _distances[0] : startDistanceYd;

                if (_totalDurationMs == 0)
                {
                    /* Will never execute during a simulation. */
                    StartTimeMs = _sim.DurationMs + 1;
                    NextIntervalMs = StartTimeMs;
                }
                else
                {
                    // The first boundary is the first window's start, reached with _intervalPos at
                    // 0 so OnExecute takes its appearance branch.
                    StartTimeMs = _intervals[0];
                    NextIntervalMs = StartTimeMs;
                }
            }

            ResetHealthTracking();
        }

        /// <summary>
        /// totalMs is the NPC's targetable budget for the phase, not the phase length. The method
        /// first resolves random lengths and chance bits per interval, then computes the budgets
        /// for percent types, then lays the intervals end to end from the later of phase start and
        /// NPC start. Intervals are clipped and stopped at the phase end.
        /// </summary>
        private IntervalInfo ResetPhaseIntervals(List<BossNpcIntervalJson> rawIntervals, BossPhaseJson phase, int phaseStartMs, int phaseDurationMs, int totalMs, double phaseStartDistance)
        {
            List<BossNpcIntervalJson> intervals = new List<BossNpcIntervalJson>();
            List<double> secDurations = new List<double>();
            List<bool> meleeTargetableBits = new List<bool>();
            List<bool> rangedTargetableBits = new List<bool>();
            List<bool> movingBits = new List<bool>();
            List<bool> movementBits2 = new List<bool>();
            List<bool> movementBitsRanged2 = new List<bool>();

            // A randomized length pushes its difference onto the next Sec interval. For example,
            // Value 10 drawn as 12 leaves -2, so a following 5 s interval becomes 3 s and the
            // total is kept. The last interval's randomness is not offset.
            double carriedOverSec = 0;
            for (int i = 0; i < rawIntervals.Count; i++)
            {
                BossNpcIntervalJson interval = rawIntervals[i];
                // Disabled intervals are dropped from the layout; a disabled interval's value is
                // added to the interval before it.
                if (!interval.Disabled)
                {
                    intervals.Add(interval);

                    double intervalValue = interval.Value;

                    if (i < rawIntervals.Count - 1 && rawIntervals[i + 1].Disabled)
                    {
                        if (interval.Type != NpcIntervalTypes.Sec) { throw new ChillFormatException("A disabled NPC interval must be preceded by an interval of type Sec."); }
                        // Example: Sec 10 followed by a disabled 5 becomes one 15 s interval.
                        intervalValue += rawIntervals[i + 1].Value;
                    }

                    // When ValueRange is positive, the length is drawn through _sim.RandomInRange;
                    // otherwise the configured value is used.
                    double secValue = interval.ValueRange > 0 ? _sim.RandomInRange(intervalValue, interval.ValueRange) : intervalValue;

                    // The carried debt is added after this copy is taken, so the next debt depends
                    // only on this interval's own draw.
                    double realSecValue = secValue;

                    if (carriedOverSec != 0)
                    {
                        secValue += carriedOverSec;
                        carriedOverSec = 0;
                    }

                    if (interval.ValueRange > 0 && i < rawIntervals.Count - 1)
                    {
                        carriedOverSec = 0;
                        double debt = interval.Value - realSecValue;

                        if (i < rawIntervals.Count - 1 && rawIntervals[i + 1].Type == NpcIntervalTypes.Sec)
                        {
                            carriedOverSec = debt;
                        }

                        if (carriedOverSec == 0)
                        {
                            throw new ChillFormatException("A randomized interval must be followed by another interval of type Sec.");
                        }
                    }

                    // One bit per kept interval is drawn here, so the budget pass and the layout
                    // pass see the same outcome. A positive chance rolls the RNG; otherwise the
                    // fixed flag is used, and the second-distance bits default to false.
                    secDurations.Add(secValue);
                    meleeTargetableBits.Add(interval.MeleeTargetableChance > 0 ? _sim.Rng.NextDouble() < interval.MeleeTargetableChance : interval.MeleeTargetable);
                    rangedTargetableBits.Add(interval.RangedTargetableChance > 0 ? _sim.Rng.NextDouble() < interval.RangedTargetableChance : interval.RangedTargetable);
                    movingBits.Add(interval.MovingChance > 0 ? _sim.Rng.NextDouble() < interval.MovingChance : interval.Moving);
                    movementBits2.Add(interval.Distance2Chance > 0 ? _sim.Rng.NextDouble() < interval.Distance2Chance : false);
                    movementBitsRanged2.Add(interval.RangedDistance2Chance > 0 ? _sim.Rng.NextDouble() < interval.RangedDistance2Chance : false);
                }
            }

            // Fixed Sec time inside the phase, used to size the TotalPercent budget.
            double fixedSecMs = 0;
            for (int i = 0; i < intervals.Count; i++)
            {
                if (intervals[i].Type == NpcIntervalTypes.Sec) { fixedSecMs += secDurations[i] * 1000; }
            }

            // The phase budget minus all fixed Sec time. TotalPercent intervals are fractions of
            // this remainder.
            double percentBudgetMs = totalMs - fixedSecMs;
            // Untargetable time counts Sec and TotalPercent intervals only; an untargetable
            // TargetablePercent interval throws.
            double untargetableMs = 0;
            for (int i = 0; i < intervals.Count; i++)
            {
                BossNpcIntervalJson interval = intervals[i];
                if (!interval.IsTargetable(_sim.Character.SubSpec, meleeTargetableBits[i], rangedTargetableBits[i]))
                {
                    if (interval.Type == NpcIntervalTypes.Sec)
                    {
                        untargetableMs += secDurations[i] * 1000;
                    }
                    else if (interval.Type == NpcIntervalTypes.TotalPercent)
                    {
                        untargetableMs += secDurations[i] * percentBudgetMs;
                    }
                    else
                    {
                        throw new ChillFormatException("An untargetable interval cannot be of type: " + interval.Type);
                    }
                }
            }
            // TargetablePercent intervals share what is left after untargetable time. For example,
            // totalMs 100000 with 10000 untargetable gives 90000, so 0.5 means 45000 ms.
            double targetableMs = totalMs - untargetableMs;

            int actualTotalMs = 0;
            List<int> intervalMs = new List<int>();
            List<int> unIntervalMs = new List<int>();
            List<int> anchorMs = new List<int>();
            List<double> distanceYd = new List<double>();

            List<bool> bigMeleeBits = new List<bool>();
            List<bool> dieAtEndBits = new List<bool>();
            List<bool> oocAtEndBits = new List<bool>();
            List<KeyValuePair<int, int>> drinks = new List<KeyValuePair<int, int>>();
            Dictionary<SimHealEventTypes, List<int>> healEventIntervals = new Dictionary<SimHealEventTypes, List<int>>();

            List<string> logLabels = new List<string>();
            // Intervals start at the later of phase start and NPC start, so a late NPC is laid out
            // from its own start.
            int currentMs = Math.Max(phaseStartMs, _baseStartTimeMs);

            double phaseDistanceYd = phaseStartDistance;

            string priorLogLabel = null;
            for (int i = 0; i < intervals.Count; i++)
            {
                BossNpcIntervalJson interval = intervals[i];

                // One anchor per kept interval, including untargetable ones, taken before the
                // interval's time is added.
                anchorMs.Add(currentMs);

                int intervalDurationMs = 0;
                switch (interval.Type)
                {
                    case NpcIntervalTypes.Sec:
                        // The casts truncate, so fractional ms are lost and the summed lengths can
                        // fall slightly short of the budget.
                        intervalDurationMs = (int)(secDurations[i] * 1000);
                        break;
                    case NpcIntervalTypes.TotalPercent:
                        intervalDurationMs = (int)(secDurations[i] * percentBudgetMs);
                        break;
                    case NpcIntervalTypes.TargetablePercent:
                        intervalDurationMs = (int)(secDurations[i] * targetableMs);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                int localDistanceYd;
                int localDistanceYd2;

                // Ranged characters use the second ranged distances when their bit is set,
                // otherwise ranged distances when positive, else the general ones. Melee uses the
                // second set only when its bit is set.
                if (_isRanged)
                {
                    if (movementBitsRanged2[i])
                    {
                        localDistanceYd = interval.RangedStartDistanceYd2;
                        localDistanceYd2 = interval.RangedEndDistanceYd2;
                    }
                    else
                    {
                        localDistanceYd = interval.RangedStartDistanceYd > 0 ? interval.RangedStartDistanceYd : interval.StartDistanceYd;
                        localDistanceYd2 = interval.RangedEndDistanceYd > 0 ? interval.RangedEndDistanceYd : interval.EndDistanceYd;
                    }
                }
                else
                {
                    localDistanceYd = movementBits2[i] ? interval.StartDistanceYd2 : interval.StartDistanceYd;
                    localDistanceYd2 = movementBits2[i] ? interval.EndDistanceYd2 : interval.EndDistanceYd;
                }

                if (interval.Drink)
                {
                    // The drink is recorded with its unclipped length before the phase-end clip
                    // below, for targetable and untargetable intervals alike.
                    drinks.Add(new KeyValuePair<int, int>(currentMs, intervalDurationMs));
                }

                // Clips the interval so it ends at the phase end.
                if (currentMs + intervalDurationMs > phaseStartMs + phaseDurationMs) { intervalDurationMs = phaseStartMs + phaseDurationMs - currentMs; }

                if (interval.IsTargetable(_sim.Character.SubSpec, meleeTargetableBits[i], rangedTargetableBits[i]))
                {
                    actualTotalMs += intervalDurationMs;

                    // Every targetable interval adds its own pair under its heal event type; these
                    // are merged later in Reset.
                    healEventIntervals.GetOrAdd(interval.HealEvent).AddRange(new int[] { currentMs, currentMs + intervalDurationMs });

                    bool extended = false;
                    // A targetable interval that begins exactly where the previous window ended,
                    // with no new start distance or the same one, lengthens that window. Its flags
                    // and labels are not recorded, so the earlier interval's values apply. For
                    // example, two adjacent 30 s windows at distance 0 become one 60 s pair.
                    if (i > 0 && intervalMs.Count > 0 && currentMs == intervalMs[intervalMs.Count - 1])
                    {
                        if (localDistanceYd == 0 || phaseDistanceYd == localDistanceYd)
                        {
                            intervalMs[intervalMs.Count - 1] = currentMs + intervalDurationMs;
                            extended = true;
                        }
                    }

                    if (!extended)
                    {
                        intervalMs.Add(currentMs);
                        intervalMs.Add(currentMs + intervalDurationMs);

                        // A start distance of 0 falls back to the running distance; the end
                        // distance is stored as-is, and OnExecute applies only positive ones.
                        distanceYd.Add(localDistanceYd == 0 ? phaseDistanceYd : localDistanceYd);
                        distanceYd.Add(localDistanceYd2);

                        bigMeleeBits.Add(interval.BigMelee);
                        bigMeleeBits.Add(interval.BigMelee);

                        // Tank scripts reject DieAtEnd on any window that adds a new pair.
                        if (interval.DieAtEnd && _isTank)
                        {
                            throw new ChillInvalidOperationException("This boss script uses the 'Die at End' option on an NPC interval. This is not supported for tank boss scripts.");
                        }

                        dieAtEndBits.Add(interval.DieAtEnd);
                        dieAtEndBits.Add(interval.DieAtEnd);

                        oocAtEndBits.Add(interval.ExitCombatAtEnd);
                        oocAtEndBits.Add(interval.ExitCombatAtEnd);

                        if (_sim.IsLoggingEnabled)
                        {
                            // A missing start label falls back to the previous interval's end
                            // label.
                            logLabels.Add(interval.LogStartLabel ?? priorLogLabel);
                            logLabels.Add(interval.LogEndLabel);
                        }
                    }
                }
                else
                {
                    unIntervalMs.Add(currentMs);
                    unIntervalMs.Add(currentMs + intervalDurationMs);

                    // An untargetable interval's start label overwrites the last window's end
                    // label, so the exit log names what follows.
                    if (interval.LogStartLabel != null && logLabels.Count > 0)
                    {
                        logLabels[logLabels.Count - 1] = interval.LogStartLabel;
                    }
                }

                // AoE checkpoints are registered at the interval start whether or not it is
                // targetable.
                if (interval.AoeCheckpointCount > 0)
                {
                    _sim.AoeCheckpoints.Add(new WowSimulator.AoeCheckpoint()
                    {
                        TimeMs = currentMs,
                        Radius = interval.AoeCheckpointRadius,
                        Count = interval.AoeCheckpointCount
                    });
                }

                // A movement checkpoint covers the clipped interval length.
                if (movingBits[i])
                {
                    _sim.MovementCheckpoints.Add(new WowSimulator.AoeCheckpoint()
                    {
                        TimeMs = currentMs,
                        DurationMs = intervalDurationMs,
                        StartLabel = interval.LogStartLabel,
                        EndLabel = interval.LogEndLabel,
                    });
                }

                if (_sim.IsLoggingEnabled) { priorLogLabel = interval.LogEndLabel; }

                // The running distance becomes this interval's end distance, even when that is 0.
                phaseDistanceYd = localDistanceYd2;

                currentMs += intervalDurationMs;
                if (currentMs >= phaseStartMs + phaseDurationMs) { break; }
            }

            // The final window's end label becomes the last processed interval's end label, even
            // when that interval was untargetable.
            if (_sim.IsLoggingEnabled && priorLogLabel != null && logLabels.Count > 0)
            {
                logLabels[logLabels.Count - 1] = priorLogLabel;
            }

            return new IntervalInfo
            {
                Intervals = intervalMs,
                UnIntervals = unIntervalMs,
                AnchorPoints = anchorMs,
                Distances = distanceYd,
                BigMelees = bigMeleeBits,
                DieAtEnds = dieAtEndBits,
                OocAtEnds = oocAtEndBits,
                Drinks = drinks,
                HealEventIntervals = healEventIntervals,
                LogLabels = logLabels,
                TotalDurationMs = actualTotalMs,
            };
        }

        /// <summary>
        /// The breakpoints are built once from HealthModifiers, so later changes to it are not
        /// seen. For example, {0.5: 0.3} gives (1,1), (0.5,0.3), (0,0).
        /// </summary>
        private void ResetHealthTracking()
        {
            if (!_healthPointsInit)
            {
                if (HealthModifiers != null)
                {
                    _healthPoints = new List<double[]>();

                    _healthPoints.Add(new double[] { 1, 1 });
                    foreach (KeyValuePair<double, double> points in HealthModifiers.If().OrderByDescending(x => x.Key))
                    {
                        _healthPoints.Add(new double[] { points.Key, points.Value });
                    }
                    _healthPoints.Add(new double[] { 0, 0 });
                }

                _healthPointsInit = true;
            }

            // The position is reset each run because HealthRemaining only moves it forward.
            _healthPointPos = 0;
        }

        /// <summary>
        /// Runs at each scheduled boundary, or at spawn and despawn for on-demand NPCs. It toggles
        /// presence, handles death, and keeps the report's unit counters in step.
        /// </summary>
        public override void OnExecute()
        {
            // RangeCheckKey is increased on every execution of this task.
            _sim.RangeCheckKey++;

            if (OnDemand)
            {
                if (!IsPresent)
                {
                    IsPresent = true;
                    IsDead = false;

                    if (_packNpcs != null)
                    {
                        foreach (NpcTask pack in _packNpcs)
                        {
                            if (pack.IsPresent)
                            {
                                // A spawning NPC takes the nearest present pack member's distance,
                                // or that member's distance when its own is 0.
                                DistanceYd = DistanceYd == 0 ? pack.DistanceYd : Math.Min(DistanceYd, pack.DistanceYd);
                            }
                        }
                    }

                    if (_sim.IsLoggingEnabled) { _sim.LogInfoEvent("+NPC", String.Format("{0} {1}, {2}yd away", Json.Title, Id, DistanceYd.ToString("F0"))); }

                    _spawnedMs = _sim.CurrentTimeMs;
                    // Schedules the next execution, which takes the despawn branch, for after the
                    // spawn duration.
                    _sim.ScheduleTask(this, _sim.CurrentTimeMs + _spawnDurationMs);
                }
                else
                {
                    // Despawn path: cancels channels aimed at this NPC and marks it dead.
                    if (ChannelingSpells.Count > 0) { foreach (SpellAction spell in ChannelingSpells) { spell.Cancel(); } }
                    IsDead = true;

                    NpcTask previousNpc = _sim.CurrentNpcTask;
                    // This NPC is made the target while died procs fire and its effects are
                    // removed, then the previous target is restored, or cleared if it was this
                    // NPC.
                    _sim.SetTarget(this);

                    TryProcs(_diedProcs);
                    // Copies are iterated so the loops are unaffected if removal changes these
                    // collections.
                    foreach (Effects.BuffEffect effect in _debuffs.Values.ToList()) { effect.Remove(false); }
                    foreach (Dictionary<int, Effects.DotEffect> effects in _dots.Values.ToList())
                    {
                        foreach (Effects.DotEffect effect in effects.Values.ToList()) { effect.Remove(false); }
                    }

                    if (previousNpc == this)
                    {
                        _sim.ClearTarget();
                    }
                    else
                    {
                        _sim.SetTarget(previousNpc);
                    }

                    IsPresent = false;
                    DistanceYd = 0;

                    // Presence time is accumulated and becomes TotalDurationMs, so Dps uses the
                    // time actually spawned.
                    _durationMs += _sim.CurrentTimeMs - _spawnedMs;
                    _totalDurationMs = _durationMs;

                    if (_sim.IsLoggingEnabled) { _sim.LogInfoEvent("-NPC", String.Format("{0} {1}", Json.Title, Id)); }

                    _spawnedMs = 0;
                    _spawnDurationMs = 0;

                    RemoveFromPack();
                }
            }
            else
            {
                // startTime is the boundary now being processed; an odd position means a window is
                // ending.
                int startTime = _intervals[_intervalPos];
                if (_intervalPos % 2 == 1)
                {
                    if (ChannelingSpells.Count > 0) { foreach (SpellAction spell in ChannelingSpells) { spell.Cancel(); } }
                    bool dies = false;

                    // A boundary before the last one applies its end distance when positive and
                    // kills the NPC only if flagged; the final boundary always kills it.
                    if (_intervalPos + 1 < _intervals.Length)
                    {
                        if (_distances[_intervalPos] > 0) { DistanceYd = _distances[_intervalPos]; }
                        if (_dieAtEnds[_intervalPos]) { dies = true; }
                    }
                    else
                    {
                        dies = true;
                    }

                    if (dies)
                    {
                        IsDead = true;
                        BolsterCount = 0;

                        // Under Bolstering, the death of a non-boss NPC raises BolsterCount on
                        // every other present scheduled non-boss NPC.
                        if (_isBolstering && this != _sim.BossNpcTask)
                        {
                            foreach (NpcTask other in _sim.AllNpcs)
                            {
                                if (other.IsPresent && !other.OnDemand && other != this && other != _sim.BossNpcTask)
                                {
                                    other.BolsterCount++;
                                }
                            }
                        }

                        NpcTask previousNpc = _sim.CurrentNpcTask;
                        _sim.SetTarget(this);

                        TryProcs(_diedProcs);
                        foreach (Effects.BuffEffect effect in _debuffs.Values.ToList()) { effect.Remove(false); }
                        foreach (Dictionary<int, Effects.DotEffect> effects in _dots.Values.ToList())
                        {
                            foreach (Effects.DotEffect effect in effects.Values.ToList()) { effect.Remove(false); }
                        }

                        _sim.SetTarget(previousNpc);
                    }

                    // The target is cleared if it still points to this now absent NPC.
                    if (_sim.CurrentNpcTask == this)
                    {
                        _sim.ClearTarget();
                    }

                    // The decrement pairs with the increment at the window's start; both entries
                    // of a pair carry the same BigMelee value.
                    if (_sim.BossTask != null && _bigMelees[_intervalPos])
                    {
                        _sim.BossTask.InBigMelee--;
                    }

                    IsPresent = false;
                    // Adds the scheduled window length (end minus start), not the time elapsed
                    // since execution.
                    _durationMs += startTime - _intervals[_intervalPos - 1];

                    if (_sim.IsLoggingEnabled) { _sim.LogInfoEvent("-NPC", String.Format("{0} {1} {2}", Json.Title, Id, _intervalLabels[_intervalPos])); }

                    // Leaving a window flagged for it sets the simulation out of combat once.
                    if (_oocAtEnds[_intervalPos] && !_sim.IsOutOfCombat)
                    {
                        _sim.IsOutOfCombat = true;
                        if (_sim.IsLoggingEnabled) { _sim.LogInfoEvent("-Combat", "Exit combat"); }
                    }
                }
                else
                {
                    /* State = present */
                    IsPresent = true;
                    IsDead = false;

                    if (_sim.BossTask != null && _bigMelees[_intervalPos])
                    {
                        _sim.BossTask.InBigMelee++;
                    }

                    if (_packNpcs != null)
                    {
                        // In a pack the NPC appears at the farthest of the grouping distance and
                        // each present member's distance; otherwise at its recorded start distance
                        // when positive.
                        DistanceYd = _groupingDistanceYd;
                        foreach (NpcTask other in _packNpcs)
                        {
                            if (other.IsPresent)
                            {
                                DistanceYd = Math.Max(DistanceYd, other.DistanceYd);
                            }
                        }
                    }
                    else if (_distances[_intervalPos] > 0) { DistanceYd = _distances[_intervalPos]; }

                    if (_sim.IsLoggingEnabled) { _sim.LogInfoEvent("+NPC", String.Format("{0} {1}, {2}yd away {3}", Json.Title, Id, DistanceYd.ToString("F0"), _intervalLabels[_intervalPos])); }

                    // Tanks hand the NPC to BossTask once per run, on its first appearance.
                    if (!_started && _isTank)
                    {
                        _started = true;
                        _sim.BossTask.StartNpc(this);
                    }
                }

                // Moves to the next boundary and reschedules; after the last one NextIntervalMs
                // becomes -1 and nothing is scheduled.
                _intervalPos++;

                if (_intervalPos < _intervals.Length)
                {
                    NextIntervalMs = _intervals[_intervalPos];
                    _sim.ScheduleTask(this, NextIntervalMs);
                }
                else
                {
                    NextIntervalMs = -1;
                }
            }

            // NPCs sharing the first unit id of their NpcId share one counter. Time starts when it
            // goes from 0 to 1 and is recorded when it returns to 0. For example, windows 10–40 s
            // and 20–60 s record 50 s.
            if (_sim.IsReportEnabled)
            {
                if (IsPresent)
                {
                    int tracking = _sim.NpcToFirstUnitId[NpcId];
                    WowSimulator.UnitInfo info = _sim.UnitTracker[tracking];
                    if (info.Count == 0)
                    {
                        info.StartMs = _sim.CurrentTimeMs;
                    }
                    info.Count++;
                }
                else
                {
                    int tracking = _sim.NpcToFirstUnitId[NpcId];
                    WowSimulator.UnitInfo info = _sim.UnitTracker[tracking];
                    info.Count--;
                    if (info.Count == 0)
                    {
                        _sim.Data.UnitDurationMs.IncrementItem(tracking, (long)(_sim.CurrentTimeMs - info.StartMs.Value));
                        info.StartMs = null;
                    }
                }
            }
        }

        /// <summary>
        /// No-op for scheduled or already present NPCs. The NPC joins other's pack, or leaves its
        /// pack when other is null. The duration is stored first because the spawn branch schedules
        /// the despawn from it.
        /// </summary>
        public void Spawn(int durationMs, NpcTask other)
        {
            if (IsPresent || !OnDemand) { return; }
            _spawnDurationMs = durationMs;

            if (other != null) { AddToPack(other); }
            else { RemoveFromPack(); }

            Execute();
        }

        public void Despawn()
        {
            if (!IsPresent || !OnDemand) { return; }
            // Cancels the pending timed despawn so it cannot run again after this manual one.
            _sim.CancelTask(this);
            Execute();
        }

        /// <summary>
        /// Only the first drink is scheduled here; each Drink schedules the next.
        /// </summary>
        public void ScheduleDrinks()
        {
            if (_drink == null || _drink.Length == 0) { return; }
            _sim.ScheduleTask(_drinkTask, _drink[0]);
        }

        /// <summary>
        /// Restores the player's health and mana, syncs self allies and fully heals others. It then
        /// freezes the action list, and for tanks the boss task, for the drink's length.
        /// </summary>
        public void Drink()
        {
            // Stays -1 in the log line when the player does not use mana.
            double prevMana = -1;
            _sim.Player.AddHealth(_sim.Player.MaxHealth() - _sim.Player.Health());

            if (_sim.Player.PowerType == PowerTypes.Mana)
            {
                prevMana = _sim.Player.Power();
                _sim.Player.AddPower(_sim.Player.MaxPower() - prevMana);
            }

            foreach (AllyTask ally in _sim.AllAllies)
            {
                if (ally.Type == AllyTypes.Self)
                {
                    ally.SyncWithPlayer();
                }
                else
                {
                    ally.Heal(ally.MaxHealth());
                }
            }

            int drinkMs = _drinkDurations[_drinkPos];

            _sim.MainActionListTask.Freeze(drinkMs);
            if (_isTank) { _sim.BossTask.Freeze(drinkMs); }

            _drinkPos++;
            if (_drinkPos < _drink.Length)
            {
                _sim.ScheduleTask(_drinkTask, _drink[_drinkPos]);
            }

            if (_sim.IsLoggingEnabled) { _sim.LogInfoEvent("+DRINK", $"Drinking for {(drinkMs / 1000.0).ToString("F1")} sec, {prevMana} mana before drink"); }
        }

        /// <summary>
        /// Skipped when the distance is unchanged. Otherwise this NPC moves, and present pack
        /// members move to this distance or the grouping distance, whichever is larger.
        /// </summary>
        public void SetDistance(double yd)
        {
            if (DistanceYd == yd) { return; }

            DistanceYd = yd;
            _sim.MoveNpc(this);

            if (_packNpcs != null)
            {
                foreach (NpcTask pack in _packNpcs)
                {
                    if (pack.IsPresent)
                    {
                        pack.DistanceYd = Math.Max(_groupingDistanceYd, DistanceYd);
                        _sim.MoveNpc(pack);
                    }
                }
            }
        }

        public void AddToPack(NpcTask other)
        {
            // When other has no pack, a new two-member pack with a GUID name and grouping distance
            // 0 is created.
            if (other._packNpcs == null)
            {
                other._groupingDistanceYd = 0;
                _groupingDistanceYd = 0;
                other.PackName = Guid.NewGuid().ToString();
                PackName = other.PackName;

                other._packNpcs = new HashSet<NpcTask> { this };
                _packNpcs = new HashSet<NpcTask> { other };
            }
            else
            {
                _groupingDistanceYd = other._groupingDistanceYd;
                PackName = other.PackName;

                // Joining an existing pack: this NPC copies other's members plus other and adds
                // itself to each member's set, so every set lists everyone but its owner.
                _packNpcs = new HashSet<NpcTask>(other._packNpcs) { other };
                foreach (NpcTask task in other._packNpcs)
                {
                    task._packNpcs.Add(this);
                }
                other._packNpcs.Add(this);
            }
        }

        public void RemoveFromPack()
        {
            // Nothing to undo when the NPC is in no pack.
            if (PackName == null && _packNpcs == null) { return; }

            if (_packNpcs != null)
            {
                foreach (NpcTask other in _packNpcs)
                {
                    other._packNpcs.Remove(this);
                }
            }

            _packNpcs = null;

            _groupingDistanceYd = 0;
            PackName = null;
        }

        /// <summary>
        /// Health is modelled as the share of planned targetable time not yet spent present. For
        /// example, 25000 of 100000 ms gives 0.75. With breakpoints (1,1), (0.5,0.3), (0,0), that
        /// maps to 1 + 0.5 × (0.3 − 1) = 0.65.
        /// </summary>
        public double HealthRemaining()
        {
            if (OnDemand) { return 1.0; }

            double healthRemaining = ((double)(_totalDurationMs - TotalMsPresent())) / ((double)_totalDurationMs);
            if (healthRemaining < 0) { healthRemaining = 0; }
            if (healthRemaining > 1) { healthRemaining = 1; }

            if (_healthPoints == null) { return healthRemaining; }

            double[] keyPoint = _healthPoints[_healthPointPos];
            if (healthRemaining == keyPoint[0]) { return keyPoint[1]; }

            double[] nextKeyPoint = _healthPoints[_healthPointPos + 1];
            // The breakpoint position advances at most one step per call. For example, at 0.4 it
            // moves to (0.5,0.3) and interpolates toward (0,0), giving 0.3 + 0.2 × (−0.3) = 0.24.
            if (healthRemaining <= nextKeyPoint[0])
            {
                keyPoint = nextKeyPoint;
                _healthPointPos++;

                if (_healthPointPos < _healthPoints.Count - 1)
                {
                    nextKeyPoint = _healthPoints[_healthPointPos + 1];
                }
            }

            if (healthRemaining == keyPoint[0]) { return keyPoint[1]; }

            healthRemaining = (keyPoint[0] - healthRemaining) / (keyPoint[0] - nextKeyPoint[0]);
            return keyPoint[1] + (healthRemaining * (nextKeyPoint[1] - keyPoint[1]));
        }

        /// <summary>
        /// Completed window time plus the elapsed part of the open window; the open window's start
        /// is at _intervalPos - 1.
        /// </summary>
        public int TotalMsPresent()
        {
            int result = _durationMs;
            if (IsPresent && _intervalPos % 2 == 1)
            {
                result += _sim.CurrentTimeMs - _intervals[_intervalPos - 1];
            }

            return result;
        }

        public double SecRemainingInInterval()
        {
            if (!IsPresent) { return 0; }
            // On-demand NPCs count down to their spawn deadline; scheduled ones count down to the
            // next boundary, which is the current window's end.
            if (OnDemand) { return (_spawnedMs + _spawnDurationMs - _sim.CurrentTimeMs) / 1000.0; }

            return (_intervals[_intervalPos] - _sim.CurrentTimeMs) / 1000.0;
        }

        public double SecRemainingUntilDeath()
        {
            if (IsDead) { return 0; }
            // A window flagged to die ends the NPC's life with the window; otherwise death comes
            // at the timeline's last boundary, floored at 0.
            if (OnDemand || _dieAtEnds[_intervalPos]) { return SecRemainingInInterval(); }

            return Math.Max((_intervals[_intervals.Length - 1] - _sim.CurrentTimeMs) / 1000.0, 0);
        }

        public int[] GetUntargetableIntervals()
        {
            return _unIntervals;
        }

        public int[] GetIntervalsOfHealEventType(SimHealEventTypes healType)
        {
            int[] intervals;
            // Types with no intervals get an empty array rather than null.
            if (!_healEventIntervals.TryGetValue(healType, out intervals))
            {
                return new int[0];
            }

            return intervals;
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", Json.Title, Id);
        }

        public double StatExtra(WowStats stat)
        {
            double val;
            _additional.TryGetValue(stat, out val);
            return val;
        }

        /// <summary>
        /// A missing or 0 multiplier reads as 1, so callers can multiply without checking.
        /// </summary>
        public double StatMultiplier(WowStats stat)
        {
            double val;
            _multipliers.TryGetValue(stat, out val);

            if (val != 0) { return val; }

            return 1;
        }

        /// <summary>
        /// Tank bookkeeping with a nonzero buffId: a negative value removes the buff's entry, any
        /// other value records it.
        /// </summary>
        public void IncrementExtra(WowStats stat, double val, int buffId = 0)
        {
            _additional.IncrementItem(stat, val);
            if (buffId != 0)
            {
                if (val < 0)
                {
                    _tankAdditional[stat].Remove(buffId);
                }
                else
                {
                    _tankAdditional[stat][buffId] = val;
                }
            }
        }

        public void AddMult(WowStats stat, double val, int buffId = 0)
        {
            // Multipliers compound: two +10% give 1.1 × 1.1 = 1.21, and RemoveMult divides each
            // back out.
            _multipliers[stat] = StatMultiplier(stat) * (1 + val);

            if (buffId != 0) { _tankMultipliers[stat][buffId] = val; }
        }

        public void RemoveMult(WowStats stat, double val, int buffId = 0)
        {
            _multipliers[stat] = StatMultiplier(stat) / (1 + val);

            if (buffId != 0) { _tankMultipliers[stat].Remove(buffId); }
        }

        public Dictionary<int, double> GetTankExtraBuff(WowStats stat)
        {
            return _tankAdditional[stat];
        }

        public Dictionary<int, double> GetTankMultBuff(WowStats stat)
        {
            return _tankMultipliers[stat];
        }

        public void AddDebuff(Effects.BuffEffect effect)
        {
            // The unique id sits in the low bits and the source id is shifted left by 30, so one
            // key covers both.
            ulong key = (uint)effect.UniqueId | (((ulong)(uint)effect.SourceId) << 30);
            _debuffs[key] = effect;
        }

        /// <summary>
        /// Effects with CacheBit -1 are not packed into the key. At a new snapshot cutoff the
        /// snapshot is first copied from BuffKey. Then the effect's field is rewritten from values
        /// read with UseSnapshots forced on, and the flag is restored. For example, CacheBit 4 with
        /// 3 stacks writes 3 &lt;&lt; 4.
        /// </summary>
        public void UpdateDebuff(Effects.BuffEffect effect)
        {
            if (effect.CacheBit != -1)
            {
                if (_sim.SnapshotCutoffMs > 0)
                {
                    if (_snapshotMs != _sim.SnapshotCutoffMs)
                    {
                        _snapshotBuffKey = BuffKey;
                        _snapshotMs = _sim.SnapshotCutoffMs;
                    }

                    bool useSnapshots = _sim.UseSnapshots;
                    _sim.UseSnapshots = true;

                    _snapshotBuffKey &= ~effect.CacheBitMask;
                    if (effect.GetIsActive())
                    {
                        _snapshotBuffKey |= (ulong)effect.GetStacks() << effect.CacheBit;
                    }

                    _sim.UseSnapshots = useSnapshots;
                }

                BuffKey &= ~effect.CacheBitMask;
                if (effect.IsActive)
                {
                    BuffKey |= (ulong)effect.Stack << effect.CacheBit;
                }

                // Without a cutoff the snapshot key mirrors the live key.
                if (_sim.SnapshotCutoffMs <= 0) { _snapshotBuffKey = BuffKey; }
            }
        }

        public ulong GetSnapshotBuffKey()
        {
            // The live key is returned unless a snapshot was taken at the current cutoff.
            if (_sim.SnapshotCutoffMs <= 0 || _snapshotMs != _sim.SnapshotCutoffMs) { return BuffKey; }
            return _snapshotBuffKey;
        }

        public Effects.BuffEffect GetDebuff(int sourceId, int uniqueId)
        {
            var key = (uint)uniqueId | (((ulong)(uint)sourceId) << 30);
            Effects.BuffEffect effect;
            _debuffs.TryGetValue(key, out effect);
            return effect;
        }

        public IEnumerable<Effects.BuffEffect> GetDebuffs()
        {
            return _debuffs.Values;
        }

        public void AddDot(int sourceId, Effects.DotEffect effect)
        {
            _dots.GetOrAdd(effect.Name)[sourceId] = effect;
        }

        /// <summary>
        /// Same packing as UpdateDebuff, applied to a dot's stack field.
        /// </summary>
        public void UpdateDot(Effects.DotEffect effect)
        {
            if (effect.CacheBit != -1)
            {
                if (_sim.SnapshotCutoffMs > 0)
                {
                    if (_snapshotMs != _sim.SnapshotCutoffMs)
                    {
                        _snapshotBuffKey = BuffKey;
                        _snapshotMs = _sim.SnapshotCutoffMs;
                    }

                    bool useSnapshots = _sim.UseSnapshots;
                    _sim.UseSnapshots = true;

                    _snapshotBuffKey &= ~effect.CacheBitMask;
                    if (effect.GetIsActive())
                    {
                        _snapshotBuffKey |= (ulong)effect.GetStacks() << effect.CacheBit;
                    }

                    _sim.UseSnapshots = useSnapshots;
                }

                BuffKey &= ~effect.CacheBitMask;
                if (effect.IsActive)
                {
                    BuffKey |= (ulong)effect.Stack << effect.CacheBit;
                }

                if (_sim.SnapshotCutoffMs <= 0) { _snapshotBuffKey = BuffKey; }
            }
        }

        /// <summary>
        /// Matches an active dot from any source, preferring the current source; DotStack and the
        /// other name-based lookups use only the current source.
        /// </summary>
        public bool HasDot(string name)
        {
            return GetBestMatchingDot(name) != null;
        }

        public int DotStack(string name)
        {
            Effects.DotEffect effect = GetDot(name);
            if (effect == null) { return 0; }

            return effect.GetStacks();
        }

        public double DotRemainingSec(string name)
        {
            Effects.DotEffect effect = GetDot(name);
            if (effect == null) { return 0; }

            return effect.GetTimeRemainingSec();
        }

        public bool CanRefreshDot(string name)
        {
            Effects.DotEffect effect = GetDot(name);
            if (effect == null) { return true; }

            return effect.CanRefresh();
        }

        public Effects.DotEffect GetDot(int sourceId, string name)
        {
            Dictionary<int, Effects.DotEffect> effects;
            if (_dots.TryGetValue(name, out effects))
            {
                Effects.DotEffect effect;
                effects.TryGetValue(sourceId, out effect);
                return effect;
            }

            return null;
        }

        private Effects.DotEffect GetDot(string name)
        {
            // Falls back to the player's id when no source task is current.
            int sourceId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;
            return GetDot(sourceId, name);
        }

        public IEnumerable<Effects.DotEffect> GetDots()
        {
            foreach (Dictionary<int, Effects.DotEffect> dots in _dots.Values)
            {
                foreach (Effects.DotEffect effect in dots.Values) { yield return effect; }
            }
        }

        /// <summary>
        /// Checks the current source's dot first, then any active dot with that name.
        /// </summary>
        private Effects.DotEffect GetBestMatchingDot(string name)
        {
            Dictionary<int, Effects.DotEffect> effects;
            if (_dots.TryGetValue(name, out effects))
            {
                int sourceId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;

                Effects.DotEffect effect;
                if (effects.TryGetValue(sourceId, out effect) && effect.GetIsActive())
                {
                    return effect;
                }

                foreach (Effects.DotEffect possible in effects.Values)
                {
                    if (possible.GetIsActive()) { return possible; }
                }
            }

            return null;
        }

        /// <summary>
        /// Fires each proc in sorted order with no spell or target arguments, passing the NPC's
        /// title.
        /// </summary>
        private void TryProcs(Proc[] procs)
        {
            if (procs == null) { return; }
            for (int i = 0; i < procs.Length; i++) { procs[i].TryEffects(null, null, Json.Title); }
        }
    }
}
