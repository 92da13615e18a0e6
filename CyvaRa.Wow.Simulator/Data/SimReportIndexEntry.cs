using System;
using System.Security.Cryptography;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// This is cached on the client listing all reports for a user so the client can list the reports in the report browser
    /// </summary>
    public class SimReportIndexEntry
    {
        // Primary key (row)
        public string Id { get; set; }

        // Partition key (partition)
        public string Username { get; set; }
        public DateTime Date { get; set; }
        public string Description { get; set; }

        public WowRegions Region { get; set; }
        public string Realm { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string RotationName { get; set; }
        public RotationLevels RotationLevel { get; set; }
        public string BossName { get; set; }
        public SubSpecs SubSpec { get; set; }
        public string VersionTitle { get; set; }
        public string RotationTitle { get; set; }
        public string BossTitle { get; set; }
        public SimSequenceTypes BatchType { get; set; }
        public bool IsBatch { get; set; }

        public bool IsFavorite { get; set; }

        public double Dps { get; set; }
        public double Hps { get; set; }
        public double Nps { get; set; }
        public double DeathChance { get; set; }
        public double Hrps { get; set; }
        public double RawNps { get; set; }
        public double AllyDeaths { get; set; }

        /// <summary>
        /// The view models use this to store state for their default view in the report browser when this report is clicked on
        /// </summary>
        public SimReportView DefaultView { get; set; }

        public SimReportIndexEntry()
        {

        }

        /// <summary>
        /// Flattens a report into the fields the report browser lists; RunSetup, Setup, Parameters
        /// and an active profile must all exist.
        /// </summary>
        public SimReportIndexEntry(SimReport report)
        {
            Id = report.Id;
            Username = report.Username;
            Date = report.Date;
            Description = report.Description;
            Region = report.RunSetup.Setup.Parameters.Region;
            Realm = report.RunSetup.Setup.Parameters.Realm;
            Name = report.RunSetup.Setup.Parameters.Name;
            SubSpec = report.RunSetup.Setup.ProfileCollection.ActiveProfile().Character.SubSpec;
            Version = report.RunSetup.Setup.Parameters.Version;
            RotationName = report.RunSetup.Setup.Parameters.Rotation;
            RotationLevel = report.RunSetup.Setup.Parameters.RotationLevel;
            BossName = report.RunSetup.Setup.Parameters.Boss;
            IsBatch = report.RunSetup.Setup.BatchParameters != null;
            BatchType = report.RunSetup.Setup.Parameters.SequenceType;
            // Batch reports hold several results, so single-run metrics are copied only for
            // non-batch reports that have a result.
            if (!IsBatch && report.Result != null)
            {
                Dps = report.Result.Dps;
                Hps = report.Result.Hps;
                Nps = report.Result.Nps;
                Hrps = report.Result.Hrps;
                DeathChance = report.Result.DeathChance;
                RawNps = report.Result.RawNps;
                AllyDeaths = report.Result.AllyDeaths;
            }

            if (IsBatch && report.RunSetup.Setup.BatchParameters.Versions != null)
            {
                VersionTitle = "multiple";
            }
            else if (report.RunSetup.Versions != null)
            {
                // Throws if the version named in the parameters is not in the setup's versions.
                VersionTitle = report.RunSetup.Versions[report.RunSetup.Setup.Parameters.Version].Name;
            }

            if (IsBatch && report.RunSetup.Setup.BatchParameters.Rotations != null)
            {
                RotationTitle = "multiple";
            }
            else if (report.RunSetup.Rotations != null)
            {
                // Throws if RotationName is missing from the rotations dictionary, and likewise
                // for the boss below.
                RotationTitle = report.RunSetup.Rotations[RotationName].Title;
            }

            if (IsBatch && report.RunSetup.Setup.BatchParameters.Bosses != null)
            {
                BossTitle = "multiple";
            }
            else if (report.RunSetup.Bosses != null)
            {
                BossTitle = report.RunSetup.Bosses[BossName].Title;
            }
        }

        /// <summary>
        /// Lower-casing makes the partition key case-insensitive, so "Bob" and "bob" share a
        /// partition.
        /// </summary>
        public static string Partition(string username)
        {
            return TrUtil.EscapeIfNecessary(username.ToLower());
        }

        /// <summary>
        /// Table storage sorts rows by key as strings, so the difference is padded to 19 digits to
        /// keep string order equal to numeric order; e.g. a date 100 ticks before MaxValue gives
        /// "0000000000000000100_id", which sorts ahead of older reports.
        /// </summary>
        public static string Row(string id, DateTime date)
        {
            // Name this in a way that will be sorted by date desc (which is best for table storage). Maximum ticks for a date minus the ticks for this date. Ticks are bigger for newer times, so this produces a number that increasingly gets small as it gets send, which is what we want for sorting.
            return (DateTime.MaxValue.Ticks - date.Ticks).ToString("D19") + "_" + id;
        }

        /// <summary>
        /// Favorites are keyed by id alone, without the date prefix.
        /// </summary>
        public static string FavoriteRow(string id)
        {
            return id;
        }
    }
}
