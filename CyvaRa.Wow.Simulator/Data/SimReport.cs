/*
 * Describes one simulation run as stored: its setup, current status, result, batch progress, error
 * details, tank settings and routing flags. The setup constructor starts a report in the Created
 * state with a fresh id and date, taking owner and description from the setup. CreateInitialAsync
 * either reloads an existing report for a strategy update or builds a new run setup and adjusts
 * its rotations and bosses as asked. On both paths it then applies the title and flags and saves
 * the report before returning it. SetUsername keeps the owner in step on the report, its setup and
 * its parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimReport
    {
        // Primary key
        public string Id { get; set; }
        // Partition key
        public string Username { get; set; }
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public SimRunSetup RunSetup { get; set; }
        public SimResult Result { get; set; }
        public DateTime BatchStartTime { get; set; }
        public long BatchTimeMs { get; set; }
        public int[] BatchChunks { get; set; }
        public int BatchRuns { get; set; }
        public int BatchRunsCompleted { get; set; }
        public bool IsCsv { get; set; }

        public SimRunStatuses Status { get; set; }
        public SimRunErrorTypes ErrorType { get; set; }

        public string ErrorId { get; set; }
        public string ErrorMessage { get; set; }

        public GearingStrategySlim StrategyNew { get; set; }

        public bool IsGearStrat2 { get; set; } = false;
        public bool IsGlobalNetwork { get; set; } = false;
        public bool IsNotIndexed { get; set; } = false;
        public string DalekId { get; set; }
        public int TankMinItemLevel { get; set; }
        public int TankMaxItemLevel { get; set; }
        public double TankNpcDamageMultiplier { get; set; }

        public int TankCenterItemLevel { get; set; } = 0;

        public SimReport()
        {
        }

        public SimReport(SimRunSetup runSetup)
        {
            Id = TrUtil.NewGuid();
            Username = runSetup.Setup.Username;
            Date = DateTime.UtcNow;
            RunSetup = runSetup;
            Status = SimRunStatuses.Created;

            Description = runSetup.Setup.Name;

            // A run counts as CSV when the parameters ask for any sequence type other than None or
            // the setup carries batch parameters; a plain single run has neither.
            IsCsv = runSetup.Setup.Parameters.SequenceType != SimSequenceTypes.None || runSetup.Setup.BatchParameters != null;
        }

        /// <summary>
        /// Status becomes Error and all three details are overwritten even with null, so earlier
        /// error details are not kept.
        /// </summary>
        public void SetErrorState(SimRunErrorTypes errorType, string errorId, string errorMessage)
        {
            Status = SimRunStatuses.Error;
            ErrorType = errorType;
            ErrorId = errorId;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Writes the name to up to three places, skipping the setup and parameter copies when they
        /// are null.
        /// </summary>
        public void SetUsername(string username)
        {
            Username = username;
            if (RunSetup?.Setup != null)
            {
                RunSetup.Setup.Username = username;
                if (RunSetup.Setup.Parameters != null)
                {
                    RunSetup.Setup.Parameters.Username = username;
                }
            }
        }

        public static async Task<SimReport> CreateInitialAsync(SimSetup setup, ISimDataRepository dataRepo, ISimMetadataRepository metaRepo, WowSettings settings, SimRunStatuses initialStatus = SimRunStatuses.Created, string reportTitle = null, bool fakeMove=false, bool fixedLength=false, bool useGloNet=false, string dalekId=null, bool noIndex = false)
        {
            SimReport report;
            // With an update id, the stored report is reused: its status is reset and its strategy
            // parameters replaced, but its run setup is not rebuilt and the character copy below
            // is skipped.
            if (setup.BatchParameters?.StratParameters?.UpdateReportId != null)
            {
                report = await dataRepo.GetReportAsync(setup.BatchParameters.StratParameters.UpdateReportId);
                if (report == null)
                {
                    throw new ChillFormatException("Trying to update gearing strategy " + setup.BatchParameters.StratParameters.UpdateReportId + ", but it does not exist.");
                }
                report.Status = initialStatus;
                // Just replace all of the strat settings
                report.RunSetup.Setup.BatchParameters.StratParameters = setup.BatchParameters.StratParameters;
            }
            else
            {
                // Copies the active profile's region, realm and name into the parameters before
                // the run setup is built from them.
                var character = setup.ProfileCollection.ActiveProfile().Character;
                setup.Parameters.Region = character.Region;
                setup.Parameters.Realm = character.Realm;
                setup.Parameters.Name = character.Name;

                var runSetup = await SimRunSetup.CreateAsync(setup, metaRepo, settings);
                if (fakeMove)
                {
                    foreach (var r in runSetup.Rotations.Values)
                    {
                        if (r.MovementSpells == null || r.MovementSpells.Count == 0)
                        {
                            r.MovementSpells = new List<string>();
                        }
                        // The fake movement spell goes to the front of each rotation's movement
                        // list, which is created when missing, so it precedes any spells already
                        // there.
                        r.MovementSpells.Insert(0, "FakeMoveSpell");
                    }
                }

                // Either the fixedLength argument or the setup's own FixedLength flag clears every
                // boss's health modifiers.
                if (fixedLength || setup.Parameters.FixedLength)
                {
                    foreach (var boss in runSetup.Bosses.Values)
                    {
                        boss.HealthModifiers = null;
                    }
                }

                report = new SimReport(runSetup);
                report.Status = initialStatus;
            }
            // A null title keeps the description taken from the setup or from the stored report.
            if (reportTitle != null)
            {
                report.Description = reportTitle;
            }
			// These three flags come from the arguments on both paths, so an updated report takes
			// the new values rather than its stored ones.
			report.IsGlobalNetwork = useGloNet;
            report.DalekId = dalekId;
            report.IsNotIndexed = noIndex;

            // The report is saved before it is returned; exceptions from UpdateReportAsync
            // propagate to the caller.
            await dataRepo.UpdateReportAsync(report);
            return report;
        }

        /// <summary>
        /// Starts a new report that shares the other report's run setup object but gets a new id
        /// and date; the other's description, flags and result are not copied.
        /// </summary>
        public static async Task<SimReport> CreateInitialAsync(SimReport other, ISimDataRepository dataRepo, SimRunStatuses initialStatus = SimRunStatuses.Created)
        {
            var report = new SimReport(other.RunSetup);
            report.Status = initialStatus;

            await dataRepo.UpdateReportAsync(report);
            return report;
        }
    }
}
