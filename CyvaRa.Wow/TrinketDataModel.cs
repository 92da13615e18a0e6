/*
 * TrinketEstimate is a flat stat estimate for one item, while TrinketData stores estimates nested
 * by SubSpecs, then a string key, then an int key, down to per-stat values. IterateEstimates hands
 * each innermost stat map to a callback, and Clone deep-copies that nesting so the copy can be
 * edited on its own. TrinketInfo.ExclusiveTrinkets is one static map shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class TrinketEstimate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public ItemQualities Quality { get; set; }
        public Dictionary<WowStats, double> EstimatedAttributes { get; set; }
    }

    public class TrinketData
    {
        public TrinketData()
        {
            // Estimates starts empty, so iteration and cloning work on a fresh instance.
            Estimates = new Dictionary<SubSpecs, Dictionary<string, Dictionary<int, Dictionary<WowStats, double>>>>();
        }

		public int Id { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }

        public TrinketProcTypes ProcType { get; set; }
        public WowStats? RoleType { get; set; }

        public Dictionary<SubSpecs, Dictionary<string, Dictionary<int, Dictionary<WowStats, double>>>> Estimates { get; set; }

        public void IterateEstimates(Action<SubSpecs, string, int, Dictionary<WowStats, double>> action)
        {
            foreach (var subSpec in Estimates.Keys)
            {
                foreach (var timeOfDay in Estimates[subSpec].Keys)
                {
                    // The innermost keys are copied to a list first, so the callback may reassign
                    // entries at that level; the outer levels are enumerated directly, so the
                    // callback must not add or remove their keys.
                    foreach (var level in Estimates[subSpec][timeOfDay].Keys.ToList())
                    {
                        action(subSpec, timeOfDay, level, Estimates[subSpec][timeOfDay][level]);
                    }
                }
            }
        }

        public TrinketData Clone()
        {
            // MemberwiseClone copies the scalar properties but shares the Estimates reference,
            // which the next line replaces with new dictionaries at every level.
            var retValue = (TrinketData)this.MemberwiseClone();

            retValue.Estimates = new Dictionary<SubSpecs, Dictionary<string, Dictionary<int, Dictionary<WowStats, double>>>>();
            foreach (var subSpec in Estimates)
            {
                retValue.Estimates[subSpec.Key] = new Dictionary<string, Dictionary<int, Dictionary<WowStats, double>>>();
                foreach (var time in Estimates[subSpec.Key])
                {
                    retValue.Estimates[subSpec.Key][time.Key] = new Dictionary<int, Dictionary<WowStats, double>>();
                    foreach (var raceBattleLevel in Estimates[subSpec.Key][time.Key])
                    {
                        retValue.Estimates[subSpec.Key][time.Key][raceBattleLevel.Key] = new Dictionary<WowStats, double>();
                        foreach (var stat in Estimates[subSpec.Key][time.Key][raceBattleLevel.Key])
                        {
                            retValue.Estimates[subSpec.Key][time.Key][raceBattleLevel.Key][stat.Key] = stat.Value;
                        }
                    }
                }
            }

            return retValue;
        }
    }

    public static class TrinketInfo
    {
        /// <summary>
        /// The map starts empty and is one mutable instance for the whole process; readonly fixes
        /// only the reference, not the contents.
        /// </summary>
        public static readonly Dictionary<int, HashSet<int>> ExclusiveTrinkets = new Dictionary<int, HashSet<int>>();
    }
}
