/*
 * Builds a lightweight index entry from a GearingStrategySlim or GearingStrategySimple by copying
 * identity, ownership, spec and difficulty, plus the version, boss and rotation keys with their
 * titles and the sim report id. Both constructors copy the same set of fields by plain assignment.
 * Neither constructor sets IsAdaptive, AdaptiveOrder or RelevantBosses, so after conversion these
 * hold false, 0 and null until a caller assigns them.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow
{
    public class GearingStrategyIndex
    {
        public int StrategyVersion { get; set; }
        public string Username { get; set; }
        public int CodeVersion { get; set; }
        public string Id { get; set; }
        public bool IsAdaptive { get; set; }
        public int AdaptiveOrder { get; set; }
        public List<string> RelevantBosses { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public SubSpecs SubSpec { get; set; }
        public bool IsCustom { get; set; }
        public bool IsImaginary { get; set; }
        public string Version { get; set; }
        public string Boss { get; set; }
        public string Rotation { get; set; }
        public Difficulties Difficulty { get; set; }
        public string VersionTitle { get; set; }
        public string RotationTitle { get; set; }
        public string BossTitle { get; set; }
        public string SimReportId { get; set; }

        /// <summary>
        /// Leaves every property at its default: null strings and list, zero numbers, false flags
        /// and default enum members.
        /// </summary>
        public GearingStrategyIndex() { }

        /// <summary>
        /// No weight, cap or ml data is carried over; only descriptive and identifying fields reach
        /// the index entry.
        /// </summary>
        public GearingStrategyIndex(GearingStrategySlim strat)
        {
            StrategyVersion = strat.StrategyVersion;
            Username = strat.Username;
            CodeVersion = strat.CodeVersion;
            Id = strat.Id;
            Name = strat.Name;
            Description = strat.Description;
            SubSpec = strat.SubSpec;
            IsCustom = strat.IsCustom;
            IsImaginary = strat.IsImaginary;
            Version = strat.Version;
            Boss = strat.Boss;
            Rotation = strat.Rotation;
            Difficulty = strat.Difficulty;
            VersionTitle = strat.VersionTitle;
            BossTitle = strat.BossTitle;
            RotationTitle = strat.RotationTitle;
            SimReportId = strat.SimReportId;
        }

        /// <summary>
        /// Same mapping as the Slim overload. A field added to one should be added to the other, or
        /// index entries built from the two source types will differ.
        /// </summary>
        public GearingStrategyIndex(GearingStrategySimple strat)
        {
            StrategyVersion = strat.StrategyVersion;
            Username = strat.Username;
            CodeVersion = strat.CodeVersion;
            Id = strat.Id;
            Name = strat.Name;
            Description = strat.Description;
            SubSpec = strat.SubSpec;
            IsCustom = strat.IsCustom;
            IsImaginary = strat.IsImaginary;
            Version = strat.Version;
            Boss = strat.Boss;
            Rotation = strat.Rotation;
            Difficulty = strat.Difficulty;
            VersionTitle = strat.VersionTitle;
            BossTitle = strat.BossTitle;
            RotationTitle = strat.RotationTitle;
            SimReportId = strat.SimReportId;
        }
    }
}
