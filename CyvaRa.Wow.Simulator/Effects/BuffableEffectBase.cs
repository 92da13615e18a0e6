/*
 * Holds per-unit stat modifiers for spell effects: flat additions and multipliers, both keyed by
 * unit id and then by stat. Queries combine the entries for the player with those for whichever
 * source, NPC and ally tasks the simulator currently has set. Reset clears everything, so all
 * stats return to 0 extra and a multiplier of 1.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal abstract class BuffableEffectBase : SpellEffectBase
    {
        /// <summary>
        /// Maps a unit id to flat per-stat additions, which StatExtra sums.
        /// </summary>
        private Dictionary<int, Dictionary<WowStats, double>> _additional = new Dictionary<int, Dictionary<WowStats, double>>();

        /// <summary>
        /// Maps a unit id to compounded per-stat multipliers. A missing entry counts as 1.
        /// </summary>
        private Dictionary<int, Dictionary<WowStats, double>> _multipliers = new Dictionary<int, Dictionary<WowStats, double>>();

        public BuffableEffectBase(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
        }

        protected override void OnInitialize()
        {
        }

        protected override void OnReset()
        {
            // Clearing whole unit maps is enough, because lookups treat missing entries as
            // neutral.
            _additional.Clear();
            _multipliers.Clear();
        }

        /// <summary>
        /// Adds together the entries for the player and for each current task that is set. A unit
        /// with no entry adds 0. Example: player 5 and NPC 3 give 8.
        /// </summary>
        public double StatExtra(WowStats stat)
        {
            double val = 0;

            if (_additional.TryGetValue(_sim.Player.Id, out var dict) && dict.TryGetValue(stat, out var rate))
            {
                val += rate;
            }

            if (_sim.CurrentSourceTask != null && _additional.TryGetValue(_sim.CurrentSourceTask.Id, out dict) && dict.TryGetValue(stat, out rate))
            {
                val += rate;
            }

            if (_sim.CurrentNpcTask != null && _additional.TryGetValue(_sim.CurrentNpcTask.Id, out dict) && dict.TryGetValue(stat, out rate))
            {
                val += rate;
            }

            if (_sim.CurrentAllyTask != null)
            {
                // Self allies are stored under the negated id, so their key never matches a unit
                // whose positive id is the same.
                var id = (_sim.CurrentAllyTask.Type == AllyTypes.Self) ? -_sim.CurrentAllyTask.Id : _sim.CurrentAllyTask.Id;

                if (_additional.TryGetValue(id, out dict) && dict.TryGetValue(stat, out rate))
                {
                    val += rate;
                }
            }

            return val;
        }

        /// <summary>
        /// Multiplies together the same four lookups that StatExtra sums. Example: player 1.1 and
        /// NPC 1.2 give 1.32.
        /// </summary>
        public double StatMultiplier(WowStats stat)
        {
            double val = 1;

            if (_multipliers.TryGetValue(_sim.Player.Id, out var dict) && dict.TryGetValue(stat, out var rate))
            {
                val *= rate;
            }

            if (_sim.CurrentSourceTask != null && _multipliers.TryGetValue(_sim.CurrentSourceTask.Id, out dict) && dict.TryGetValue(stat, out rate))
            {
                val *= rate;
            }

            if (_sim.CurrentNpcTask != null && _multipliers.TryGetValue(_sim.CurrentNpcTask.Id, out dict) && dict.TryGetValue(stat, out rate))
            {
                val *= rate;
            }

            if (_sim.CurrentAllyTask != null)
            {
                var id = (_sim.CurrentAllyTask.Type == AllyTypes.Self) ? -_sim.CurrentAllyTask.Id : _sim.CurrentAllyTask.Id;

                if (_multipliers.TryGetValue(id, out dict) && dict.TryGetValue(stat, out rate))
                {
                    val *= rate;
                }
            }

            return val;
        }

        /// <summary>
        /// Considers only the current NPC task's multiplier, not the player, source or ally
        /// entries.
        /// </summary>
        public double TargetStatMultiplier(WowStats stat)
        {
            double val = 1;

            if (_sim.CurrentNpcTask != null && _multipliers.TryGetValue(_sim.CurrentNpcTask.Id, out var dict) && dict.TryGetValue(stat, out var rate))
            {
                val *= rate;
            }

            return val;
        }

        public void IncrementExtra(WowStats stat, double val, int unitId)
        {
            var dict = _additional.GetOrAdd(unitId);
            dict.IncrementItem(stat, val);
        }

        /// <summary>
        /// The multiplier compounds. Two adds of 0.1 give 1 × 1.1 × 1.1 = 1.21, not 1.2.
        /// </summary>
        public void AddMult(WowStats stat, double val, int unitId)
        {
            var dict = _multipliers.GetOrAdd(unitId);

            if (!dict.TryGetValue(stat, out var rate))
            {
                rate = 1;
            }

            dict[stat] = rate * (1 + val);
        }

        /// <summary>
        /// Dividing by (1 + val) undoes a matching AddMult, up to floating rounding: 1.21 / 1.1 =
        /// 1.1. Removing with no entry present starts from 1 and yields 1 / (1 + val).
        /// </summary>
        public void RemoveMult(WowStats stat, double val, int unitId)
        {
            var dict = _multipliers.GetOrAdd(unitId);

            if (!dict.TryGetValue(stat, out var rate))
            {
                rate = 1;
            }

            dict[stat] = rate / (1 + val);
        }
    }
}
