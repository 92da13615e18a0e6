/*
 * Holds the outcome of a simulation: units, spells, report rows, the event log, headline rates
 * with margins of error and standard deviations, fight timing, stat dictionaries and per-label
 * metric lists. Clone yields a copy whose stat dictionaries and most metric lists can be changed
 * without touching the source, while rows, log and other collections stay shared. AiHealerMetric
 * supports summing several results with Add and then dividing by their count with Average.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Report;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimResult
    {
        public Dictionary<int, UnitIdentifier> Units { get; set; }

        public Dictionary<int, SpellIdentifier> Spells { get; set; }

        public List<FightReportRow> Rows { get; set; }

        public List<Log.Events.BaseEvent> Log { get; set; }

        public Dictionary<int, string> LogInfo { get; set; }

        public Dictionary<int, int> PermanentBuffs { get; set; }

        public double Dps { get; set; }
        public double MarginOfError { get; set; }
        public double StdDev { get; set; }
        public double DpsMax { get; set; }
        public double Hps { get; set; }
        public double HpsMarginOfError { get; set; }
        public double HpsStdDev { get; set; }
        public double Nps { get; set; }
        public double NpsMarginOfError { get; set; }
        public double NpsStdDev { get; set; }
        public double Tmi { get; set; }
        public double TmiMarginOfError { get; set; }
        public double TmiStdDev { get; set; }
        public double RawNps { get; set; }
        public double RawNpsError { get; set; }
        public double RawNpsStdDev { get; set; }
        public double DeathChance { get; set; }
        public double Hrps { get; set; }

        public double AllyDeaths { get; set; }

        public long TimeMs { get; set; }
        public long CompileTimeMs { get; set; }
        public int Iterations { get; set; }

        public double FightLengthSec { get; set; }

        public bool BloodlustEarly { get; set; }

        public bool BloodlustLate { get; set; }

        public Dictionary<WowStats, double> GearStatOverrides { get; set; }
        public Dictionary<WowStats, double> GearStats { get; set; }
        public Dictionary<WowStats, double> PlayerStats { get; set; }

        public List<ActionListMetric> ActionListMetrics { get; set; }
        public List<TargetPriorityMetric> TargetPriorityMetrics { get; set; }

        public List<MetricTracker> LearnedValueMetrics { get; set; }

        public List<AiHealerMetric> AiHealerMetrics { get; set; }

        public List<AllyDeathMetric> AllyDeathMetrics { get; set; }

        /// <summary>
        /// Shallow clone
        /// </summary>
        /// <returns></returns>
        public SimResult Clone()
        {
            // MemberwiseClone copies the numbers and shares every reference; the steps below then
            // give the clone its own stat dictionaries.
            var clone = (SimResult)this.MemberwiseClone();
            if (GearStatOverrides != null)
            {
                clone.GearStatOverrides = new Dictionary<WowStats, double>(GearStatOverrides);
            }

            if (PlayerStats != null)
            {
                clone.PlayerStats = new Dictionary<WowStats, double>(PlayerStats);
            }

            if (GearStats != null)
            {
                clone.GearStats = new Dictionary<WowStats, double>(GearStats);
            }

            // ToList builds new lists holding the same metric objects, so editing a metric's
            // fields shows in both results; null lists stay null, and TargetPriorityMetrics
            // remains the shared list.
            clone.ActionListMetrics = ActionListMetrics?.ToList();
            clone.LearnedValueMetrics = LearnedValueMetrics?.ToList();
            clone.AiHealerMetrics = AiHealerMetrics?.ToList();
            clone.AllyDeathMetrics = AllyDeathMetrics?.ToList();

            return clone;
        }

        public class ActionListMetric
        {
            public double Count { get; set; }
            public double Checks { get; set; }
            public string Label { get; set; }

        }

        public class TargetPriorityMetric
        {
            public double Count { get; set; }
            public string Label { get; set; }

        }

        public class AllyDeathMetric
        {
            public string Label { get; set; }
            public double Count { get; set; }
        }


        public class AiHealerMetric
        {
            public string Label { get; set; }
            public double Casts { get; set; }
            public double Total { get; set; }
            public double Overheal { get; set; }
            public double DirectCasts { get; set; }
            public double DirectTotal { get; set; }
            public double DirectOverheal { get; set; }
            public double BackgroundCasts { get; set; }
            public double BackgroundTotal { get; set; }
            public double BackgroundOverheal { get; set; }

            /// <summary>
            /// A memberwise copy is a full copy here because every field is a double.
            /// </summary>
            public AiHealerMetric Clone()
            {
                return (AiHealerMetric)MemberwiseClone();
            }

            /// <summary>
            /// Adds all nine totals field by field; other must not be null.
            /// </summary>
            public void Add(AiHealerMetric other)
            {
                Casts += other.Casts;
                Total += other.Total;
                Overheal += other.Overheal;
                DirectCasts += other.DirectCasts;
                DirectTotal += other.DirectTotal;
                DirectOverheal += other.DirectOverheal;
                BackgroundCasts += other.BackgroundCasts;
                BackgroundTotal += other.BackgroundTotal;
                BackgroundOverheal += other.BackgroundOverheal;
            }

            /// <summary>
            /// Divides each field by n; e.g. Casts of 10 and 14 summed by Add give 24, and
            /// Average(2) gives 12. The fields are doubles, so an n of 0 yields infinity or NaN
            /// rather than an exception.
            /// </summary>
            public void Average(int n)
            {
                Casts /= n;
                Total /= n;
                Overheal /= n;
                DirectCasts /= n;
                DirectTotal /= n;
                DirectOverheal /= n;
                BackgroundCasts /= n;
                BackgroundTotal /= n;
                BackgroundOverheal /= n;
            }
        }
    }
}
